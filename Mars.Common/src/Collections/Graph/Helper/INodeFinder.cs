namespace Mars.Common.Collections.Graph.Helper {
    /// <summary>
    /// Finds graph nodes by position during the import.
    /// </summary>
    internal interface INodeFinder {
        /// <summary>
        /// Registers the node with the key at (x, y).
        /// </summary>
        void Add(int key, double x, double y);

        /// <summary>
        /// The key of the nearest node when it lies within the node tolerance, or exactly at
        /// (x, y) when there is no tolerance; otherwise null.
        /// </summary>
        int? Get(double x, double y);

        /// <summary>
        /// The key of the nearest node, or null when none is registered.
        /// </summary>
        int? Nearest(double x, double y);
    }
}
