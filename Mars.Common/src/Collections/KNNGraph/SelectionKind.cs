namespace Mars.Common.Collections.KNNGraph {
    /// <summary>
    /// How a node of the <see cref="KnnGraph{TItem, TDistance}"/> chooses its neighbours among the candidates.
    /// </summary>
    public enum SelectionKind {
        /// <summary>The nearest candidates.</summary>
        Simple,

        /// <summary>
        /// Candidates that are nearer to the node than to any neighbour chosen before, which spreads
        /// the links in all directions.
        /// </summary>
        Heuristic
    }
}
