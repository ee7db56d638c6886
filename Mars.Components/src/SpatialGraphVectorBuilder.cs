using Mars.Common.Collections;
using System;
using System.Collections.Generic;
using Mars.Interfaces.Environments;

namespace Mars.Components.Environments
{
    internal static class SpatialGraphVectorBuilder
    {
        /// <summary>
        /// Builds a fresh 2D tree holding one entry per node, keyed by its Position and carrying
        /// its Index, so positional lookups return graph node indices.
        /// </summary>
        public static K2DTree<int> Fill<TElement>(IEnumerable<TElement> nodes) where TElement : IPositionable, IGraphEntity
        {
            var tree = new K2DTree<int>();
            foreach (var node in nodes)
            {
                // Stores the integer Index rather than the node itself, so the tree stays
                // K2DTree<int> whatever TElement is.
                tree.Add(node.Position, node.Index);
            }
            return tree;
        }
    }
}
