using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using MessagePack;

namespace Mars.Core.Data.Compiler
{
    /// <summary>
    ///     A wrapper for an layer object used to allow runtime generation of type specific serializers and simulation
    ///     compatible property injection.
    /// </summary>
    public abstract class AbstractLayerMapper : AbstractMapper<ILayer>, IGeneratedLayerLogger
    {
        /// <inheritdoc />
        [IgnoreMember]
        public override ILayer Entity { get; set; }

        /// <summary>
        /// The cast throws if the assigned TypeElement is not a LayerType.
        /// </summary>
        [IgnoreMember]
        public LayerType LayerType => (LayerType) Type;
    }
}
