using System.Collections.Generic;
using Mars.Interfaces.Layers;

namespace Mars.Core.Model.Entities
{
    /// <summary>
    /// The layers built from a model description.
    /// </summary>
    public class LayerInstanceContainer
    {
        /// <summary>
        /// Each layer instance with the type it was built from.
        /// </summary>
        public IDictionary<ILayer, LayerType> Layers { get; } = new Dictionary<ILayer, LayerType>();
    }
}
