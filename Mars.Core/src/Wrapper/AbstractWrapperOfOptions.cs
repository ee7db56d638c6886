using System.Linq;
using Mars.Core.Model;
using Mars.Interfaces.Model.Options;

namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// An output target with options of its own.
    /// </summary>
    public abstract class AbstractWrapper<TOptions> : AbstractWrapper where TOptions : AbstractOptions, new()
    {
        private TOptions _options;

        protected AbstractWrapper(IConfigLoader configLoader, ISerializerManager serializerManager)
            : base(configLoader, serializerManager)
        {
        }

        protected AbstractWrapper(IConfigLoader configLoader, ISerializerManager serializerManager, TOptions options)
            : base(configLoader, serializerManager)
        {
            _options = options;
        }

        /// <summary>
        /// The given options, else those of this type in the config's globals, else new ones.
        /// </summary>
        public TOptions Options => _options ??=
            ConfigLoader?.SimulationConfig?.Globals?.OptionSet.OfType<TOptions>().FirstOrDefault() ?? new TOptions();
    }
}
