namespace Mars.Common.Collections {
    /// <summary>
    /// The quadtree of NetTopologySuite under this name.
    /// </summary>
    /// <typeparam name="T">Type of the stored items.</typeparam>
    public class QuadTree<T> : NetTopologySuite.Index.Quadtree.Quadtree<T> {
    }
}
