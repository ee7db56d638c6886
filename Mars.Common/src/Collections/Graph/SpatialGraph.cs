using System.Collections.Generic;
using System.Linq;
using Mars.Common.Collections.Graph.Helper;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Numerics;
using NetTopologySuite.Geometries;

namespace Mars.Common.Collections.Graph {
    /// <summary>
    /// A directed graph whose nodes have positions (x = longitude, y = latitude) and whose edges
    /// have geometries and lengths in metres.
    /// </summary>
    public class SpatialGraph {
        private int _nextNodeKey;
        private int _nextEdgeKey;

        /// <summary>
        /// Builds the graph from the inputs (GeoJSON and other line data, or node and edge records
        /// with "_id", "_kind" = "node", "_sourceId" and "_targetId"). Nodes of all inputs are
        /// matched by position within the largest NodeToleranceInMeter the inputs give, exactly
        /// when none gives one.
        /// </summary>
        public SpatialGraph(IEnumerable<Input> inputs) {
            var inputList = inputs.ToList();
            var tolerance = inputList.Max(input => input.InputConfiguration?.NodeToleranceInMeter);
            SpatialGraphImporter.Import(this, inputList, new NodeFinder(tolerance));
        }

        /// <summary>Nodes by key.</summary>
        public IDictionary<int, NodeData> NodesMap { get; } = new Dictionary<int, NodeData>();

        /// <summary>Edges by key.</summary>
        public IDictionary<int, EdgeData> Edges { get; } = new Dictionary<int, EdgeData>();

        /// <summary>
        /// Keys of the edges from one node to another, by (from, to). A removal replaces the set,
        /// so a set read before stays unchanged while edges are removed.
        /// </summary>
        public IDictionary<(int, int), ISet<int>> EdgesMap { get; } = new Dictionary<(int, int), ISet<int>>();

        /// <summary>
        /// Adds a node without position.
        /// </summary>
        public NodeData AddNode(IDictionary<string, object> data) {
            return AddNode(new NodeData(_nextNodeKey++, null, data));
        }

        /// <summary>
        /// Adds a node at (x, y).
        /// </summary>
        /// <param name="isMainNode">
        /// False for a merge point, the node the import joins to a nearby node with helper edges;
        /// the graph treats both kinds alike.
        /// </param>
        public NodeData AddNode(double x, double y, IDictionary<string, object> data, bool isMainNode) {
            return AddNode(new NodeData(_nextNodeKey++, Position.CreatePosition(x, y), data));
        }

        private NodeData AddNode(NodeData node) {
            NodesMap.Add(node.Key, node);
            return node;
        }

        /// <summary>
        /// Adds a directed edge. Without geometry it runs straight between the node positions; a
        /// negative length is computed along the geometry (haversine, in metres).
        /// </summary>
        public EdgeData AddEdge(NodeData from, NodeData to, IDictionary<string, object> data = null,
                                Geometry geometry = null, double length = -1, int[] modalities = null,
                                bool helperEdge = false) {
            var positions = geometry != null
                ? geometry.Coordinates.Select(coordinate => Position.CreatePosition(coordinate.X, coordinate.Y))
                          .ToArray()
                : new[] {from.Position, to.Position}.Where(position => position != null).ToArray();
            if (length < 0) {
                length = 0;
                for (var i = 1; i < positions.Length; i++) {
                    length += Distance.Haversine(positions[i - 1].X, positions[i - 1].Y, positions[i].X,
                        positions[i].Y);
                }
            }

            var edge = new EdgeData(_nextEdgeKey++, from.Key, to.Key, data, positions, length, modalities,
                helperEdge);
            Edges.Add(edge.Key, edge);
            from.OutgoingEdges.Add(edge.Key);
            to.IncomingEdges.Add(edge.Key);
            var pair = (from.Key, to.Key);
            if (!EdgesMap.TryGetValue(pair, out var keys)) {
                EdgesMap[pair] = keys = new HashSet<int>();
            }
            keys.Add(edge.Key);
            return edge;
        }

        /// <summary>
        /// Removes the edge with the key, if present.
        /// </summary>
        public void RemoveEdge(int key) {
            if (!Edges.TryGetValue(key, out var edge)) {
                return;
            }

            Edges.Remove(key);
            NodesMap[edge.From].OutgoingEdges.Remove(key);
            NodesMap[edge.To].IncomingEdges.Remove(key);
            var pair = (edge.From, edge.To);
            var rest = new HashSet<int>(EdgesMap[pair]);
            rest.Remove(key);
            if (rest.Count > 0) {
                EdgesMap[pair] = rest;
            } else {
                EdgesMap.Remove(pair);
            }
        }
    }
}
