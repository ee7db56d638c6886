using System;
using System.Collections.Generic;
using Mars.Interfaces;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Data;
using Mars.Interfaces.Layers;

namespace Mars.Core.Data
{
    /// <summary>
    /// Creates agents from the data of their config mapping.
    /// </summary>
    public interface IAgentManager
    {
        /// <summary>
        /// Creates the agents, initialises each with its layer and registers it for ticks.
        /// </summary>
        IEnumerable<TAgent> Spawn<TAgent, TLayer>(List<IModelObject> dependencies = null, Action<TAgent> assignment = null)
            where TAgent : IAgent<TLayer>, new() where TLayer : ILayer;

        /// <summary>
        /// Creates the agents and registers each for ticks.
        /// </summary>
        IEnumerable<TAgent> Spawn<TAgent>(List<IModelObject> dependencies = null) where TAgent : IAgent;

        /// <summary>
        /// Creates one agent per given record, each initialised with its layer.
        /// </summary>
        IEnumerable<TAgent> Create<TAgent, TLayer>(IEnumerable<IDomainData> data,
            List<IModelObject> dependencies, Action<TAgent> assignment)
            where TAgent : IAgent<TLayer>, new() where TLayer : ILayer;

        /// <summary>
        /// Creates the agents from the mapped data, each initialised with its layer.
        /// </summary>
        IEnumerable<TAgent> Create<TAgent, TLayer>(List<IModelObject> dependencies = null, Action<TAgent> assignment = null)
            where TAgent : IAgent<TLayer>, new() where TLayer : ILayer;

        /// <summary>
        /// Creates the agents from the mapped data.
        /// </summary>
        IEnumerable<TAgent> Create<TAgent>(List<IModelObject> dependencies = null) where TAgent : IAgent;
    }
}
