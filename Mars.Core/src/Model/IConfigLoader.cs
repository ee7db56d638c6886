using System;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Holds the model description and the simulation config loaded for it.
    /// </summary>
    public interface IConfigLoader : IDisposable
    {
        /// <summary>
        /// The described model; a new, empty one until one is assigned.
        /// </summary>
        ModelDescription ModelDescription { get; set; }

        /// <summary>
        /// The loaded simulation config.
        /// </summary>
        SimulationConfig SimulationConfig { get; set; }

        /// <summary>
        /// The identifier of the current simulation run.
        /// </summary>
        string SimulationIdentifier { get; set; }
    }
}
