using System.Collections.Generic;
using Mars.Interfaces.Environments;

namespace Mars.Common.Collections {
    /// <summary>
    /// A 2-d tree of values at positions that finds the value nearest to a point (euclidean in
    /// coordinate units). It is not rebalanced, so insertion order shapes it.
    /// </summary>
    /// <typeparam name="T">Type of the stored values.</typeparam>
    public class K2DTree<T> {
        private Node _root;

        /// <summary>
        /// Stores the value at the position; several values may share a position.
        /// </summary>
        public void Add(Position position, T value) {
            var node = new Node(position, value);
            if (_root == null) {
                _root = node;
                return;
            }

            var current = _root;
            for (var depth = 0;; depth++) {
                var left = depth % 2 == 0 ? position.X < current.Position.X : position.Y < current.Position.Y;
                var next = left ? current.Left : current.Right;
                if (next == null) {
                    if (left) {
                        current.Left = node;
                    } else {
                        current.Right = node;
                    }
                    return;
                }
                current = next;
            }
        }

        /// <summary>
        /// Finds the stored value nearest to (x, y); false when the tree is empty.
        /// </summary>
        public bool TryNearest(double x, double y, out Position position, out T value) {
            Node best = null;
            var bestDistance = double.PositiveInfinity;
            var stack = new Stack<(Node Node, int Depth, double Bound)>();
            if (_root != null) {
                stack.Push((_root, 0, 0));
            }

            while (stack.Count > 0) {
                var (node, depth, bound) = stack.Pop();
                // Bound is the squared distance to the splitting line that separates this subtree.
                if (bound >= bestDistance) {
                    continue;
                }

                var dx = x - node.Position.X;
                var dy = y - node.Position.Y;
                var distance = dx * dx + dy * dy;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = node;
                }

                var diff = depth % 2 == 0 ? dx : dy;
                var near = diff < 0 ? node.Left : node.Right;
                var far = diff < 0 ? node.Right : node.Left;
                if (far != null) {
                    stack.Push((far, depth + 1, diff * diff));
                }
                if (near != null) {
                    stack.Push((near, depth + 1, bound));
                }
            }

            position = best?.Position;
            value = best == null ? default : best.Value;
            return best != null;
        }

        private class Node {
            public Node(Position position, T value) {
                Position = position;
                Value = value;
            }

            public Position Position { get; }
            public T Value { get; }
            public Node Left { get; set; }
            public Node Right { get; set; }
        }
    }
}
