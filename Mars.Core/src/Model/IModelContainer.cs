using System;
using System.Collections.Generic;
using Mars.Core.Model.Entities;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Describes a model, binds a simulation config to it and builds its layers.
    /// </summary>
    public interface IModelContainer : IModelResolver, IDisposable
    {
        IConfigLoader ConfigLoader { get; }

        ModelDescription ModelDescription { get; }

        LayerType AddLayer<TLayer>(string name, IEnumerable<Type> interfaces = null) where TLayer : ILayer;

        LayerType AddLayer<TLayer>(params Type[] interfaces) where TLayer : class, ILayer;

        EntityType AddEntity<TEntity>(string name) where TEntity : class, IEntity, new();

        EntityType AddEntity<TEntity>() where TEntity : class, IEntity, new();

        /// <summary>
        /// Describes an agent type living on the given layer type.
        /// </summary>
        AgentType AddAgent<TAgent, TLayer>() where TAgent : class, IAgent where TLayer : class, ILayer;

        AgentType AddAgent<TAgent, TLayer>(string name) where TAgent : class, IAgent where TLayer : class, ILayer;

        /// <summary>
        /// The layer types in the order they can be built.
        /// </summary>
        IList<LayerType> BuildOrder(ModelDescription description);

        /// <summary>
        /// Reads the config from JSON and binds it to the description.
        /// </summary>
        SimulationConfig CreateModel(ModelDescription description, string config);

        /// <summary>
        /// Binds the config to the description and returns the matched mappings.
        /// </summary>
        IList<TypeMapping> CreateModel(ModelDescription description, SimulationConfig config);

        /// <summary>
        /// Links config mappings and described types both ways.
        /// </summary>
        IList<TypeMapping> Match(ModelDescription description, SimulationConfig config);

        IList<ValidationResult> Validate(ModelDescription description, SimulationConfig config);

        /// <summary>
        /// Builds the layers of the description.
        /// </summary>
        LayerInstanceContainer Resolve(ModelDescription modelDescription);
    }
}
