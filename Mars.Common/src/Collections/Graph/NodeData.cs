using System.Collections.Generic;
using Mars.Interfaces.Environments;

namespace Mars.Common.Collections.Graph {
    /// <summary>
    /// A node of a <see cref="SpatialGraph"/>.
    /// </summary>
    public class NodeData {
        internal NodeData(int key, Position position, IDictionary<string, object> data) {
            Key = key;
            Position = position;
            Data = data;
        }

        /// <summary>Key of the node in <see cref="SpatialGraph.NodesMap"/>.</summary>
        public int Key { get; }

        /// <summary>Position of the node; null for a node imported without geometry.</summary>
        public Position Position { get; }

        /// <summary>Attributes of the node; may be null.</summary>
        public IDictionary<string, object> Data { get; set; }

        /// <summary>Keys of the edges that start here.</summary>
        public ISet<int> OutgoingEdges { get; } = new HashSet<int>();

        /// <summary>Keys of the edges that end here.</summary>
        public ISet<int> IncomingEdges { get; } = new HashSet<int>();
    }
}
