using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    /// <summary>
    /// The loggers of all objects of one agent or entity type.
    /// </summary>
    public interface IGeneratedTypeLogger
    {
        /// <summary>
        /// One logger per logged object.
        /// </summary>
        IEnumerable<IGeneratedEntityLogger> EntityProxies { get; }

        /// <summary>
        /// The config mapping of the type.
        /// </summary>
        TypeMapping Mapping { get; }

        /// <summary>
        /// An instance of the type from its parameterless constructor when that is its active
        /// constructor, else null.
        /// </summary>
        object CreateInstance()
        {
            var constructor = Mapping?.ModelType?.ActiveConstructor;
            return constructor != null && !constructor.Parameters.Any()
                ? constructor.ConstructorInfo.Invoke(null)
                : null;
        }
    }
}
