using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Core.Collections;
using Mars.Common.Core.Logging;
using Mars.Core.Model.Entities;
using Mars.Core.Model.Exceptions;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model.Implementation
{
    /// <summary>
    /// <inheritdoc cref="IModelContainer"/>
    /// The default model container
    /// </summary>
    public class ModelContainer : IModelContainer
    {
        /// <summary>
        /// Return the global logger instance
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.GetLogger(typeof(ModelContainer));

        /// <summary>
        /// A layer container instance
        /// </summary>
        private LayerInstanceContainer _layerContainer;

        /// <summary>
        /// once transformed layer types to a dictionary
        /// </summary>
        private IDictionary<Type, ILayer> _layers;

        /// <summary>
        /// private instance of model mapper
        /// </summary>
        private readonly ModelMapper _modelMapper;

        /// <summary>
        /// Construct a new model container with given initialization
        /// </summary>
        /// <param name="configLoader">existing config loader</param>
        public ModelContainer(IConfigLoader configLoader) : this()
        {
            // The default constructor runs first and creates a default loader, which is replaced
            // here.
            ConfigLoader = configLoader;
        }

        /// <summary>
        /// Construct a default model container
        /// </summary>
        public ModelContainer()
        {
            ConfigLoader = new ConfigLoaderImpl();
            _modelMapper = new ModelMapper();
        }

        /// <summary>
        /// INTERNAL: holds reference to the loader instance.
        /// </summary>
        public IConfigLoader ConfigLoader { get; }

        /// <summary>
        /// Aggregated model description
        /// </summary>
        public ModelDescription ModelDescription
        {
            // The description lives on the loader, so assigning it through ConfigLoader changes
            // what this property returns.
            get => ConfigLoader.ModelDescription;
        }
        
        /// <summary>
        /// Automatically add a layer to the model description by
        /// using type inspection and code analysis.
        /// </summary>
        /// <typeparam name="TLayer">type reference</typeparam>
        /// <param name="name">custom name</param>
        /// <param name="interfaces">type interfaces</param>
        public LayerType AddLayer<TLayer>(string name,
            IEnumerable<Type> interfaces = null)
            where TLayer : ILayer
        {
            // A null result means the description did not add the type; this is logged but not
            // treated as an error.
            var type = ModelDescription.AddLayer<TLayer>(name, interfaces);
            if (type is not null)
            {
                Logger.LogInfo($"Add new layer type {type.Name} to description");
            }
            else
            {
                Logger.LogWarning($"No layer type with name {name} were added to the model description");
            }
            return type;
        }

        /// <summary>
        /// Automatically add a layer to the model description by
        /// using type inspection and code analysis.
        /// </summary>
        /// <param name="interfaces">register explicit interface types of the given class</param>
        /// <typeparam name="TLayer">type reference</typeparam>
        public LayerType AddLayer<TLayer>(params Type[] interfaces) where TLayer : class, ILayer
        {
            // Without an explicit name the class name of the layer is used as its type name.
            var type = ModelDescription.AddLayer<TLayer>(typeof(TLayer).Name, interfaces);
            if (type is not null)
            {
                Logger.LogInfo($"Add new layer type {type.Name} to description");
            }
            else
            {
                Logger.LogWarning($"No layer type {typeof(TLayer).Name} were added to the model description");
            }

            return type;
        }

        /// <summary>
        /// Automatically add an entity to the model description by
        /// using type inspection and code analysis.
        /// </summary>
        /// <typeparam name="TEntity">type reference</typeparam>
        /// <param name="name">custom name</param>
        public EntityType AddEntity<TEntity>(string name) where TEntity : class, IEntity, new()
        {
            var type = ModelDescription.AddEntity<TEntity>(name);
            if (type is not null)
            {
                Logger.LogInfo($"Add new entity type {type.Name} to description");
            }
            else
            {
                Logger.LogWarning($"No entity type with name {name} were added to the model description");
            }
            return type;
        }

        /// <summary>
        /// Automatically add an entity to the model description by
        /// using type inspection and code analysis.
        /// </summary>
        /// <typeparam name="TEntity">type reference</typeparam>
        public EntityType AddEntity<TEntity>() where TEntity : class, IEntity, new()
        {
            // Only the log message uses the class name here; the description decides the stored
            // name.
            var type = ModelDescription.AddEntity<TEntity>();
            if (type is not null)
            {
                Logger.LogInfo($"Add new entity type {typeof(TEntity).Name} to description");
            }
            else
            {
                Logger.LogWarning($"No entity type with name {typeof(TEntity).Name} were added to the model description");
            }
            return type;
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.AddAgent{TAgent,TLayer}"/>
        /// </summary>
        /// <typeparam name="TAgent">type parameter of the agent</typeparam>
        /// <typeparam name="TLayer">type reference of the related layer</typeparam>
        public AgentType AddAgent<TAgent, TLayer>() where TAgent : class, IAgent where TLayer : class, ILayer
        {
            // A null result is returned to the caller as is, after a warning.
            var type = ModelDescription.AddAgent<TAgent, TLayer>();
            if (type is not null)
            {
                Logger.LogInfo($"Add new agent type {type.Name} on layer {type.LayerReference.Name} to description");
            }
            else
            {
                Logger.LogWarning($"No new agent type {typeof(TAgent)} for layer type {typeof(TLayer).Name} were added to the model description");
            }
            return type;
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.AddAgent{TAgent,TLayer}"/>
        /// </summary>
        /// <param name="name">custom name</param>
        /// <typeparam name="TAgent">type parameter of the agent</typeparam>
        /// <typeparam name="TLayer">type reference of the related layer</typeparam>
        public AgentType AddAgent<TAgent, TLayer>(string name) where TAgent : class, IAgent where TLayer : class, ILayer
        {
            var type = ModelDescription.AddAgent<TAgent, TLayer>(name);
            if (type is not null)
            {
                Logger.LogInfo($"Added new agent type {type.Name} on layer {type.LayerReference.Name} to description");
            }
            else
            {
                Logger.LogWarning($"No new agent type with name {name} were added to the model description");
            }
            return type;
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.BuildOrder"/>>
        /// </summary>
        /// <param name="description">existing model description</param>
        public IList<LayerType> BuildOrder(ModelDescription description)
        {
            Logger.LogInfo($"Calculate instantiation order for layer types");
            // Layer types are instantiated in this order, so a layer comes after the layers it
            // depends on.
            var order = DependencyBuilder.BuildOrder(description);
            Logger.LogInfo($"Result layer instantiation order [{string.Join(", ", order)}]");
            return order;
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.CreateModel(Mars.Interfaces.Model.ModelDescription,string)"/>
        /// </summary>
        /// <param name="description">the given model declaration</param>
        /// <param name="config">inputConfiguration serialized representation of simulation config</param>
        /// <returns>a new simulation config object</returns>
        /// <exception cref="ArgumentException">in case of missing description or inputConfiguration path argument</exception>
        /// <exception cref="ArgumentNullException">in case of missing description</exception>
        public SimulationConfig CreateModel(ModelDescription description, string config)
        {
            // The check runs before the description is assigned, so an empty config leaves the
            // loader unchanged.
            if (string.IsNullOrEmpty(config))
            {
                throw new ArgumentException("The config string path cannot be null or empty");
            }

            // Assigning to the loader makes ModelDescription below return the same object as
            // description, so the else branch is reached only if the loader returns null.
            ConfigLoader.ModelDescription = description ?? throw new ArgumentNullException(nameof(description));
            if (ModelDescription is not null)
            {
                Logger.LogInfo("Deserialize simulation config from content");
                var simulationConfig = SimulationConfig.Deserialize(config);
                // A config that deserializes to null is rejected, so Match never receives a null
                // config from this path.
                if (simulationConfig == null) throw new ArgumentException("The simulation config is null and therefore invalid");
                ModelDescription.SimulationConfig = simulationConfig;
            }
            else
            {
                Logger.LogWarning("No model description available");
            }
            
            // Match binds config and description both ways and returns the mappings, which are
            // discarded here; the config is returned instead.
            Match(description, description.SimulationConfig);
            return description.SimulationConfig;
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.CreateModel(Mars.Interfaces.Model.ModelDescription,Mars.Interfaces.Model.SimulationConfig)"/>
        /// </summary>
        /// <param name="description">the given model declaration</param>
        /// <param name="config">the simulation config instance</param>
        public IList<TypeMapping> CreateModel(ModelDescription description, SimulationConfig config)
        {
            ConfigLoader.SimulationConfig = config ?? throw new ArgumentNullException(nameof(config));
            ConfigLoader.ModelDescription = description ?? throw new ArgumentNullException(nameof(description));
            // If config and description are already linked both ways, mapping is skipped and the
            // existing mappings are returned, so calling this twice does not match twice.
            if (ModelDescription.SimulationConfig == config &&
                Equals(config.ModelDescription, ModelDescription))
            {
                // A copy is returned, so changes to the list do not affect the config.
                return config.TypeMappings.ToList();
            }
            Logger.LogInfo("Assign simulation config to model description");
            ModelDescription.SimulationConfig = config;
            return Match(description, config);
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.Match"/>
        /// </summary>
        /// <param name="description">existing model description</param>
        /// <param name="config">existing simulation config</param>
        public IList<TypeMapping> Match(ModelDescription description, SimulationConfig config)
        {
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (description is null)
            {
                throw new ArgumentNullException(nameof(description));
            }
            
            Logger.LogInfo("Associated simulation inputConfiguration to model and vice versa");
            // Both references are set so either side can reach the other afterwards.
            description.SimulationConfig = config;
            config.ModelDescription = description;
            // The loader takes the simulation identifier from the config on every match.
            ConfigLoader.SimulationIdentifier = config.SimulationIdentifier; 

            Logger.LogInfo("Match the mapping in the simulation config to the respective type descriptions");
            // Matching also loads CSV data for agent mappings, so file errors can surface from
            // this call.
            return _modelMapper.ScopeFor(description);
        }

        /// <summary>
        /// <inheritdoc cref="IModelContainer.Validate"/>
        /// </summary>
        /// <param name="description">existing model description</param>
        /// <param name="config">existing simulation config</param>
        public IList<ValidationResult> Validate(ModelDescription description, SimulationConfig config)
        {
            if (description is null)
            {
                throw new ArgumentNullException(nameof(description));
            }
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Identity, not equality, is required: the config must be the exact instance attached
            // to the description.
            if (!ReferenceEquals(description.SimulationConfig, config))
            {
                throw new ArgumentException("The config is not part of the model description");
            }

            // After the identity check description.SimulationConfig cannot be null here, so this
            // only re-matches when the config has no back reference to its description.
            if (description.SimulationConfig == null || config.ModelDescription == null)
            {
                Match(description, config);
            }

            Logger.LogInfo($"Execute validation step for simulation config and model" +
                           $" description {description.Name}");

            // Validation problems are returned as results, not thrown.
            return Validator.Validate(description, config);
        }

        /// <summary>
        /// Dispose all resources
        /// </summary>
        public void Dispose()
        {
            // Disposal is handed to the loader; resolved layers are not disposed here.
            ConfigLoader?.Dispose();
        }

        /// <summary>
        /// <inheritdoc cref="IModelResolver.Layers"/>>
        /// </summary>
        public IDictionary<Type, ILayer> Layers
        {
            get
            {
                // The dictionary is built once and cached until the next Resolve.
                if (_layers != null) return _layers;
                // Before Resolve the result is an empty dictionary, which Resolve drops again.
                return _layers = _layerContainer == null ? new Dictionary<Type, ILayer>() : GetLayerDictionary();
            }
        }
        
        /// <summary>
        /// Resolve the constructed layer container object
        /// </summary>
        /// <param name="modelDescription">model description to be resolved</param>
        /// <exception cref="ArgumentNullException">when model description is missing</exception>
        public LayerInstanceContainer Resolve(ModelDescription modelDescription)
        {
            if (modelDescription == null) throw new ArgumentNullException(nameof(modelDescription));

            Logger.LogInfo($"Build the model structure from description for {modelDescription.LayerTypes.Count} layer types");
            // Each call replaces the held container and drops the cached layer dictionary.
            _layerContainer = ModelBuilder.Build(modelDescription);
            _layers = null;

            // The null-conditional comparisons are false when the builder returns null, so no
            // message is logged in that case.
            if (_layerContainer?.Layers.Count == modelDescription.LayerTypes.Count)
            {
                Logger.LogInfo("Successfully create instances of the layer types");
            }
            else if (_layerContainer?.Layers.Count > modelDescription.LayerTypes.Count)
            {
                Logger.LogWarning("The builder has constructed more types than expected");
            }
            else if (_layerContainer?.Layers.Count < modelDescription.LayerTypes.Count)
            {
                Logger.LogWarning("The builder has constructed not all layer types");
            }

            return _layerContainer;
        }

        /// <summary>
        /// Helper to convert layer container into a dictionary mapping
        /// </summary>
        private Dictionary<Type, ILayer> GetLayerDictionary()
        {
            // Each layer is reachable through each of its interfaces and its own class. For two
            // layers sharing interface IX, both produce an IX entry.
            var typePairs = _layerContainer.Layers.SelectMany(pair =>
                pair.Value.Interfaces.Append(pair.Value.MetaType).Select(type => (type, pair.Key)));

            var dict = new Dictionary<Type, ILayer>();
            foreach (var (type, layer) in typePairs)
            {
                // The first layer to claim a type keeps it; for IX above, the second layer is only
                // reachable through its own class.
                if (!dict.ContainsKey(type))
                {
                    dict.Add(type, layer);
                }
            }

            return dict;
        }
    }
}
