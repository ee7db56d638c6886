using System;
using System.Collections.Generic;
using Mars.Interfaces.Layers;

namespace Mars.Core.Model
{
    /// <summary>
    /// Gives the resolved layers of a model.
    /// </summary>
    public interface IModelResolver
    {
        /// <summary>
        /// Each resolved layer by its class and by its explicit interfaces.
        /// </summary>
        IDictionary<Type, ILayer> Layers { get; }
    }
}
