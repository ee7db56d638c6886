/*
 * Matches import positions to node keys through a K2DTree: Get accepts the tree's nearest node
 * only when it sits exactly at the point or lies within the tolerance, while Nearest returns it
 * regardless of distance.
 */
using Mars.Interfaces.Environments;
using Mars.Numerics;

namespace Mars.Common.Collections.Graph.Helper {
    /// <summary>
    /// An <see cref="INodeFinder"/> on a <see cref="K2DTree{T}"/> of node keys, with an optional
    /// tolerance in metres (haversine, x = longitude).
    /// </summary>
    internal class NodeFinder : INodeFinder {
        private readonly K2DTree<int> _tree = new();
        private readonly double? _toleranceInMeter;

        public NodeFinder(double? toleranceInMeter) {
            _toleranceInMeter = toleranceInMeter;
        }

        public void Add(int key, double x, double y) {
            _tree.Add(Position.CreatePosition(x, y), key);
        }

        public int? Get(double x, double y) {
            if (!_tree.TryNearest(x, y, out var position, out var key)) {
                return null;
            }

            // An exact match counts even when no tolerance is set.
            if (position.X == x && position.Y == y) {
                return key;
            }

            // Only the euclidean-nearest candidate is tested in haversine metres; a null tolerance
            // rejects every non-exact hit.
            return _toleranceInMeter.HasValue &&
                   Distance.Haversine(x, y, position.X, position.Y) <= _toleranceInMeter.Value
                ? key
                : null;
        }

        public int? Nearest(double x, double y) {
            return _tree.TryNearest(x, y, out _, out var key) ? key : null;
        }
    }
}
