using System.Collections.Generic;
using Mars.Interfaces.Environments;

namespace Mars.Common.Collections.Graph {
    /// <summary>
    /// A directed edge of a <see cref="SpatialGraph"/>.
    /// </summary>
    public class EdgeData {
        internal EdgeData(int key, int from, int to, IDictionary<string, object> data, Position[] geometry,
                          double length, int[] accessibleBy, bool isHelperEdge) {
            Key = key;
            From = from;
            To = to;
            Data = data;
            Geometry = geometry;
            Length = length;
            AccessibleBy = accessibleBy;
            IsHelperEdge = isHelperEdge;
        }

        /// <summary>Key of the edge in <see cref="SpatialGraph.Edges"/>.</summary>
        public int Key { get; }

        /// <summary>Key of the source node.</summary>
        public int From { get; }

        /// <summary>Key of the target node.</summary>
        public int To { get; }

        /// <summary>Attributes of the edge; may be null.</summary>
        public IDictionary<string, object> Data { get; }

        /// <summary>The vertices from source to target (empty when a node has no position).</summary>
        public Position[] Geometry { get; }

        /// <summary>Length in metres.</summary>
        public double Length { get; }

        /// <summary>
        /// True for an edge the import adds beside the data: the reverse of a bidirected edge or the
        /// link to a merge point.
        /// </summary>
        public bool IsHelperEdge { get; }

        /// <summary>The modalities (as int of SpatialModalityType) allowed here; null when none are set.</summary>
        public int[] AccessibleBy { get; }
    }
}
