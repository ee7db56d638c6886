namespace Mars.Common.Collections.Graph.Helper {
    /// <summary>
    /// Keys of the entries that the graph import keeps in an input's DelegateProcessingContext.
    /// </summary>
    internal enum ContextKeys {
        /// <summary>The SpatialGraph being built.</summary>
        Graph,

        /// <summary>The input's modalities as int[], or null.</summary>
        SpatialModalities,

        /// <summary>The INodeFinder shared by all inputs.</summary>
        NodeFinder,

        /// <summary>The input's "_id" → NodeData mapping.</summary>
        NodeMapping,

        /// <summary>QuadTree of the input's node points.</summary>
        PointFinder,

        /// <summary>QuadTree of the input's geometry edges.</summary>
        EdgeFinder
    }
}
