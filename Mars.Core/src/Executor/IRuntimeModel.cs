using System;
using System.Collections.Generic;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;

namespace Mars.Core.Executor
{
    /// <summary>
    /// Keeps the tick clients that take part in the simulation.
    /// </summary>
    public interface IRuntimeModel
    {
        /// <summary>
        /// Adds a tick client to the group of its type.
        /// </summary>
        RegisterAgent RegisterAgent { get; }

        /// <summary>
        /// Removes a tick client from the group of its type.
        /// </summary>
        UnregisterAgent UnregisterAgent { get; }

        /// <summary>
        /// The registered tick clients by their type.
        /// </summary>
        IDictionary<Type, ISet<ITickClient>> ExecutionAgentTypeGroups { get; }
    }
}
