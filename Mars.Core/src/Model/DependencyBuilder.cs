using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Orders layer types by the layers they take.
    /// </summary>
    internal static class DependencyBuilder
    {
        /// <summary>
        /// The described layer types, each after the layers that its active constructor or its
        /// properties take; otherwise in description order. A cycle is cut where it closes.
        /// </summary>
        public static IList<LayerType> BuildOrder(ModelDescription description)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));

            var layerTypes = description.LayerTypes;
            var order = new List<LayerType>();
            var visited = new HashSet<LayerType>();

            void Visit(LayerType type)
            {
                if (!visited.Add(type)) return;
                foreach (var dependency in Dependencies(type, layerTypes))
                {
                    Visit(dependency);
                }

                order.Add(type);
            }

            foreach (var type in layerTypes)
            {
                Visit(type);
            }

            return order;
        }

        private static IEnumerable<LayerType> Dependencies(LayerType type, IEnumerable<LayerType> layerTypes)
        {
            var taken = (type.ActiveConstructor?.Parameters.Select(parameter => parameter.ParameterType) ??
                         Enumerable.Empty<Type>())
                .Concat(type.Properties.Values.Select(property => property.TypeReference))
                .Where(LayerType.IsLayerType)
                .ToList();

            return layerTypes.Where(other => other != type &&
                                             taken.Any(t => t.IsAssignableFrom(other.MetaType)));
        }
    }
}
