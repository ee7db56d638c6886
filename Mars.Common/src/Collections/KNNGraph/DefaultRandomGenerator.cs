using System;

namespace Mars.Common.Collections.KNNGraph {
    /// <summary>
    /// Source of random numbers with which the <see cref="KnnGraph{TItem, TDistance}"/> draws the layer of each new node.
    /// </summary>
    public sealed class DefaultRandomGenerator {
        /// <summary>
        /// Shared, thread-safe instance.
        /// </summary>
        public static DefaultRandomGenerator Instance { get; } = new DefaultRandomGenerator(Random.Shared);

        private readonly Random _random;

        private DefaultRandomGenerator(Random random) {
            _random = random;
        }

        /// <summary>
        /// A number in [0, 1).
        /// </summary>
        public double NextDouble() {
            return _random.NextDouble();
        }
    }
}
