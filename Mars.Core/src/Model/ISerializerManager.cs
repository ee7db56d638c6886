using System.Collections.Generic;
using Mars.Core.Data;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Gives the output loggers of the model's types and layers.
    /// </summary>
    public interface ISerializerManager
    {
        /// <summary>
        /// The logger of each agent or entity type that has one.
        /// </summary>
        IDictionary<TypeElement, IGeneratedTypeLogger> EntityLoggers { get; }

        /// <summary>
        /// The loggers of the resolved layers.
        /// </summary>
        IEnumerable<IGeneratedLayerLogger> LayerLoggers { get; }
    }
}
