using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// The default config loader. The config is the one attached to the model description.
    /// </summary>
    public class ConfigLoaderImpl : IConfigLoader
    {
        private ModelDescription _modelDescription = new();
        private string _simulationIdentifier;

        public ModelDescription ModelDescription
        {
            get => _modelDescription;
            set => _modelDescription = value;
        }

        public SimulationConfig SimulationConfig
        {
            get => _modelDescription?.SimulationConfig;
            set => _modelDescription.SimulationConfig = value;
        }

        /// <summary>
        /// The assigned identifier, else the one of the loaded config.
        /// </summary>
        public string SimulationIdentifier
        {
            get => _simulationIdentifier ?? SimulationConfig?.SimulationIdentifier;
            set => _simulationIdentifier = value;
        }

        public void Dispose()
        {
        }
    }
}
