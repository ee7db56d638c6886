using System.Globalization;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    /// <summary>
    /// Writes the output of one model object.
    /// </summary>
    public interface IOutputLogger
    {
        /// <summary>
        /// The class name of the logged object.
        /// </summary>
        string TypeName { get; }

        /// <summary>
        /// The key of this logger among the loggers of the run.
        /// </summary>
        int ProxyKey { get; set; }

        IConfigLoader ConfigLoader { get; set; }

        /// <summary>
        /// The culture for formatting output values.
        /// </summary>
        CultureInfo Culture { get; set; }

        /// <summary>
        /// The description of the logged type.
        /// </summary>
        TypeElement Type { get; set; }

        ISimulationContext Context { get; set; }
    }
}
