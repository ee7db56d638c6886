using Mars.Core.Model;


namespace Mars.Core.Data.Wrapper
{
    /// <inheritdoc />
    internal class WideColumnWrapper : AbstractWrapper
    {
        /// <inheritdoc />
        public WideColumnWrapper(IConfigLoader config, ISerializerManager serializer) : base(config, serializer)
        {
        }
    }
}
