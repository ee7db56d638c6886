using System;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Base for classes that work on a given config loader and pass its members through.
    /// </summary>
    public abstract class AbstractConfigLoader : IConfigLoader
    {
        private readonly IConfigLoader _configLoader;

        protected AbstractConfigLoader(IConfigLoader configLoader)
        {
            _configLoader = configLoader ?? throw new ArgumentNullException(nameof(configLoader));
        }

        public ModelDescription ModelDescription
        {
            get => _configLoader.ModelDescription;
            set => _configLoader.ModelDescription = value;
        }

        public SimulationConfig SimulationConfig
        {
            get => _configLoader.SimulationConfig;
            set => _configLoader.SimulationConfig = value;
        }

        public string SimulationIdentifier
        {
            get => _configLoader.SimulationIdentifier;
            set => _configLoader.SimulationIdentifier = value;
        }

        /// <summary>
        /// The wrapped loader belongs to its creator and stays open.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
