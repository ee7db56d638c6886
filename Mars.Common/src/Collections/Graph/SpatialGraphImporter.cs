/*
 * Builds a SpatialGraph from imported vector features and returns those features as a
 * FeatureCollection. Each input gets a fresh processing context holding the graph, the modality
 * ids, the node finder, an id-to-node map and two quadtrees that index node points and edge
 * envelopes. Features are handled in two passes. Point-like features become nodes in the first
 * pass, so that edges naming `_sourceId`/`_targetId` can be resolved in the second. Geometric
 * edges pass through a chain of stages: per-segment splitting, ring splitting, splitting at
 * intersections, then handling of parallel edges. Only after that chain is an edge added and
 * indexed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Collections.Graph.Helper;
using Mars.Common.Data;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Numerics;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.LinearReferencing;

namespace Mars.Common.Collections.Graph {
    internal static class SpatialGraphImporter {
        /// <summary>
        /// Tolerance in raw coordinate units, measured with planar NTS distance. It excludes line
        /// endpoints as split points, decides whether a point lies on a segment, and drops
        /// degenerate loops.
        /// </summary>
        private const double DistanceEpsilon = 1e-5;

        /// <summary>
        /// Throws ArgumentNullException only for a null graph. Each input is processed fully, both
        /// passes, before the next one starts, and all of them share the same graph and node
        /// finder.
        /// </summary>
        public static FeatureCollection Import(SpatialGraph spatialGraph, IEnumerable<Input> inputs,
            INodeFinder nodeFinder) {
            if (spatialGraph == null) {
                throw new ArgumentNullException(nameof(spatialGraph));
            }
            
            var featureCollection = new FeatureCollection();

            foreach (var input in inputs) {

                
                // The modalities are read before the configuration is defaulted, so an input
                // without configured modalities passes null as its modality ids.
                var modalities = input.InputConfiguration?.Modalities?.Select(type => (int)type).ToArray();
                input.InputConfiguration =
                    input.InputConfiguration ?? new InputConfiguration();

                // Replaces any existing context with a new one. The node mapping and both
                // quadtrees are therefore per input: ids and indexed points or edges from one
                // input are not visible to the next.
                input.InputConfiguration.DelegateProcessingContext =
                    new Dictionary<int, object>();
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.Graph, spatialGraph);
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.SpatialModalities,
                    modalities);
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.NodeFinder, nodeFinder);
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.NodeMapping,
                    new Dictionary<string, NodeData>());
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.PointFinder,
                    new QuadTree<Point>());
                input.InputConfiguration.DelegateProcessingContext.Add((int)ContextKeys.EdgeFinder,
                    new QuadTree<KeyValuePair<int, EdgeData>>());
                var edgeFeatures = new List<IStructuredDataGeometry>();
                // First pass. Nodes must exist and be in the id map before any edge that refers to
                // them by id is imported.
                foreach (var feature in DomainDataImporter.Import(input, null)
                                                          .OfType<VectorStructuredData>()) {
                    // The finder is taken from the feature's own configuration context, while the
                    // node mapping is taken from the input's context.
                    var finder    = (INodeFinder)feature.InputConfiguration.DelegateProcessingContext[(int)ContextKeys.NodeFinder];
                    var nodeMapping = (IDictionary<string, NodeData>)input.InputConfiguration.DelegateProcessingContext[(int)ContextKeys.NodeMapping];
                    if (!ImportPoint(feature, input, spatialGraph, finder, nodeMapping)) {
                        edgeFeatures.Add(feature);
                    } else {
                        // Edge features join the collection in the second pass.
                        featureCollection.Add(feature);
                    }
                }

                // Second pass. Features whose ImportPoint call returned false are handled here.
                // Any feature that ImportEdge cannot use is still added to the collection.
                foreach (var feature in edgeFeatures) {
                    var context     = feature.InputConfiguration.DelegateProcessingContext;
                    var graph       = context[(int)ContextKeys.Graph] as SpatialGraph;
                    var finder      = (INodeFinder)context[(int)ContextKeys.NodeFinder];
                    var modalityIds = (int[])context[(int)ContextKeys.SpatialModalities];
                    ImportEdge(graph, input, finder, feature, modalityIds);
                    featureCollection.Add(feature as IFeature);
                }
            }

            return featureCollection;
        }

        /// <summary>
        /// Returns true when the feature was consumed as a node. A feature counts as an explicit
        /// node when it has `_id` and `_kind` equal to "node"; its id is then mapped to the node. A
        /// Point geometry returns true only if GetOrAddNode reused or merged an existing node. A
        /// Point that creates a brand-new node returns false and is later skipped by
        /// ImportGeometryEdge.
        /// </summary>
        private static bool ImportPoint(IStructuredDataGeometry feature, Input input, SpatialGraph graph,
                                        INodeFinder finder, IDictionary<string, NodeData> mapping) {
            if (feature.Data.TryGetValue("_id", out var key) &&
                feature.Data.TryGetValue("_kind", out var kind) &&
                kind.ToString() == "node") {

                NodeData node;
                if (feature.Geometry != null) {
                    // Explicit nodes pass importedNode true, so NoHelperNodes does not make them
                    // snap to an existing node.
                    GetOrAddNode(graph, input, finder, true, feature.Geometry.Coordinate.X,
                        feature.Geometry.Coordinate.Y,
                        feature.InputConfiguration.NodeIntegrationKind, feature.Data, out node);
                } else {
                    // Without geometry the node is added from its attributes alone and is not
                    // registered in the node finder or the point tree.
                    node = graph.AddNode(feature.Data);
                }
                // Dictionary.Add throws on a duplicate key, so two node features with the same
                // `_id` in one input stop the import.
                mapping.Add(key.ToString(), node);
                return true;
            }
            if (feature.Geometry is Point point && GetOrAddNode(
                    graph, input, finder, true, point.X,
                    point.Y,
                    feature.InputConfiguration.NodeIntegrationKind,
                    feature.Data, out var existingNode)) {
                // A Point that lands on an existing node overwrites that node's attributes with
                // its own.
                existingNode.Data = feature.Data;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Edges that carry both endpoint ids are connected by reference and keep no geometry. All
        /// other edges are built from their geometry.
        /// </summary>
        private static void ImportEdge(SpatialGraph graph, Input input, INodeFinder nodeFinder,
                                       IStructuredDataGeometry feature, int[] modalities) {
            if (feature.Data.TryGetValue("_sourceId", out var sourceId)
                && feature.Data.TryGetValue("_targetId", out var targetId)) {
                ImportFullEdge(graph, input, feature, modalities, sourceId, targetId);
            } else {
                ImportGeometryEdge(graph, input, nodeFinder, feature, modalities);
            }
        }

        /// <summary>
        /// Both ids are looked up as strings in the map filled by the first pass, so an edge may
        /// only refer to nodes from the same input. The edge weight argument is -1 here, as for
        /// geometric edges.
        /// </summary>
        private static void ImportFullEdge(SpatialGraph graph, Input input, IStructuredDataGeometry feature,
                                           int[] modalities, object sourceId, object targetId) {
            var nodeMapping =
                (IDictionary<string, NodeData>)
                input.InputConfiguration.DelegateProcessingContext[(int)ContextKeys.NodeMapping];
            if (!nodeMapping.TryGetValue(sourceId.ToString(), out var source)) {
                throw new ArgumentException($"The input is providing a source reference '{sourceId}' for an edge but no object was found");
            }

            if (!nodeMapping.TryGetValue(targetId.ToString(), out var target)) {
                throw new ArgumentException($"The input is providing a target reference '{targetId}' for an edge but no object was found");
            }
            graph.AddEdge(source, target, feature.Data, null, -1, modalities);
            if (input.InputConfiguration.IsBiDirectedImport) {
                // In bidirected imports the reverse direction is stored as a helper edge sharing
                // the same attributes.
                graph.AddEdge(target, source, feature.Data, null, -1, modalities, helperEdge: true);
            }
        }

        /// <summary>
        /// LineString and Polygon are passed on whole. Each part of a MultiLineString is passed on
        /// separately. Every other geometry type, and a MultiLineString with at most one
        /// coordinate, adds nothing.
        /// </summary>
        private static void ImportGeometryEdge(SpatialGraph graph, Input input, INodeFinder nodeFinder,
                                               IStructuredDataGeometry feature, int[] modalities) {
            var geometry = feature.Geometry;
            if (geometry is LineString || geometry is Polygon) {
                ImportGeometryEdgeCheckGeometryAsNodes(graph, input, nodeFinder, modalities, feature.Geometry,
                    feature.Data);
                return;
            }
            if (!(geometry is MultiLineString lines) || lines.Coordinates.Length <= 1)
                return;

            foreach (var part in lines.Geometries) {
                ImportGeometryEdgeCheckGeometryAsNodes(graph, input, nodeFinder, modalities, part,
                    feature.Data);
            }
        }

        /// <summary>
        /// With GeometryAsNodesEnabled every consecutive pair of coordinates becomes its own edge,
        /// so every vertex becomes a node. For example, 4 coordinates give 3 segments.
        /// </summary>
        private static void ImportGeometryEdgeCheckGeometryAsNodes(SpatialGraph graph, Input input,
                                                                   INodeFinder nodeFinder, int[] modalities,
                                                                   Geometry line,
                                                                   IDictionary<string, object> dictionary) {
            if (input.InputConfiguration.GeometryAsNodesEnabled) {
                for (var i = 1; i < line.Coordinates.Length; ++i) {
                    var subLine = new LineString(new[] {line.Coordinates[i - 1], line.Coordinates[i]});
                    ImportGeometryEdgeCheckRing(graph, input, nodeFinder, subLine, dictionary, modalities);
                }
            } else {
                ImportGeometryEdgeCheckRing(graph, input, nodeFinder, line, dictionary, modalities);
            }
        }

        /// <summary>
        /// Ring splitting only applies when both intersection inference and bidirected import are
        /// on. When IsCircularLine gives no explicit split point, the line is cut at one and two
        /// thirds of its coordinates.
        /// </summary>
        private static void ImportGeometryEdgeCheckRing(SpatialGraph graph, Input input, INodeFinder nodeFinder,
                                                        Geometry line,
                                                        IDictionary<string, object> dictionary, int[] modalities) {

            if (input.InputConfiguration.InferNodesOnEdgeIntersections && input.InputConfiguration.IsBiDirectedImport &&
                IsCircularLine(line, out var splitPoints)) {
                var results = SplitLine(line, splitPoints ?? FindReasonableSplitPoints(line));
                foreach (var result in results) {
                    ImportGeometryEdgeCheckInferringNodes(graph, input, nodeFinder, result, dictionary, modalities);
                }
            } else {
                ImportGeometryEdgeCheckInferringNodes(graph, input, nodeFinder, line, dictionary, modalities);
            }
        }

        /// <summary>
        /// Splits the line at existing nodes or at non-helper edges that cross its interior. Each
        /// piece then goes to the parallel-edge check.
        /// </summary>
        private static void ImportGeometryEdgeCheckInferringNodes(SpatialGraph graph, Input input,
                                                                  INodeFinder nodeFinder, Geometry line,
                                                                  IDictionary<string, object> dictionary,
                                                                  int[] modalities) {
            if (input.InputConfiguration.InferNodesOnEdgeIntersections &&
                LineIsIntersecting(input, line, out var splitPoints)) {
                var geometries = SplitLine(line, splitPoints);
                foreach (var geometry in geometries) {
                    ImportGeometryEdgeCheckCircularConnection(graph, input, nodeFinder, geometry, dictionary,
                        modalities);
                }
            } else {
                ImportGeometryEdgeCheckCircularConnection(graph, input, nodeFinder, line, dictionary, modalities);
            }
        }

        /// <summary>
        /// Resolves both endpoints to nodes first; these calls may create nodes, merge points or
        /// edge splits. A line whose ends resolve to the same node and whose length is below the
        /// tolerance adds nothing.
        /// </summary>
        private static void ImportGeometryEdgeCheckCircularConnection(SpatialGraph graph, Input input,
                                                                      INodeFinder nodeFinder, Geometry line,
                                                                      IDictionary<string, object> dictionary,
                                                                      int[] modalities) {
            var mode = input.InputConfiguration.NodeIntegrationKind;
            GetOrAddNode(graph, input, nodeFinder, importedNode: false, line.Coordinates[0].X, line.Coordinates[0].Y, mode, null, out var sourceNode);
            GetOrAddNode(graph, input, nodeFinder, importedNode: false, line.Coordinates[line.Coordinates.Length - 1].X, line.Coordinates[line.Coordinates.Length - 1].Y, mode, null, out var targetNode);

            //Filter circle connections
            if (sourceNode.Equals(targetNode) && line.Length < DistanceEpsilon) {
                return;
            }

            // When the two nodes are already joined by an edge and the line has more than 3
            // coordinates, the line is cut into thirds and each piece goes through this check
            // again. Lines with 3 or fewer coordinates are added even if such an edge exists.
            if (input.InputConfiguration.InferNodesOnEdgeIntersections &&
                sourceNode.OutgoingEdges.Overlaps(targetNode.IncomingEdges) && line.Coordinates.Length > 3) {
                var geometries = SplitLine(line, FindReasonableSplitPoints(line));
                foreach (var geometry in geometries) {
                    ImportGeometryEdgeCheckCircularConnection(graph, input, nodeFinder, geometry, dictionary,
                        modalities);
                }
            } else {
                AddEdgeToGraph(graph, input, line, dictionary, modalities, sourceNode, targetNode);
            }
        }

        /// <summary>
        /// Every edge added here is inserted into the edge quadtree under its envelope. Later
        /// intersection and node-split queries depend on this, and RemoveEdge needs the same
        /// envelope to find the entry.
        /// </summary>
        private static void AddEdgeToGraph(SpatialGraph graph, Input input, Geometry line,
                                           IDictionary<string, object> dictionary, int[] modalities,
                                           NodeData sourceNode, NodeData targetNode) {
            var edge = graph.AddEdge(sourceNode, targetNode, dictionary, line, -1, modalities);

            //update edge finder
            var edgeFinder = (QuadTree<KeyValuePair<int, EdgeData>>)input.InputConfiguration
                                                                          .DelegateProcessingContext[
                (int)ContextKeys.EdgeFinder];
            edgeFinder.Insert(edge.ToEnvelope(), new KeyValuePair<int, EdgeData>(edge.Key, edge));

            if (input.InputConfiguration.IsBiDirectedImport) {
                //add merge edge
                var revEdge = graph.AddEdge(targetNode, sourceNode, dictionary, line.Reverse(), -1, modalities,
                    helperEdge: true);

                //update edge finder
                edgeFinder.Insert(revEdge.ToEnvelope(), new KeyValuePair<int, EdgeData>(revEdge.Key, revEdge));
            }
        }

        /// <summary>
        /// Returns true when an existing node is used, either directly, by nearest lookup or
        /// through a merge point. Returns false only when a new node was added at (x, y).
        /// ImportPoint relies on this distinction.
        /// </summary>
        private static bool GetOrAddNode(SpatialGraph graph, Input input, INodeFinder nodeFinder, bool importedNode,
                                         double x, double y,
                                         NodeIntegrationKind integrationKind, IDictionary<string, object> data, out NodeData resultNode) {
            // Edge endpoints snap to the nearest existing node when helper nodes are disallowed.
            // This throws if the finder has no node at all.
            if (!importedNode && input.InputConfiguration.NoHelperNodes) {
                var nearestKey = nodeFinder.Nearest(x, y);
                if (!nearestKey.HasValue) {
                    throw new ApplicationException("Imported graph has no nodes and input configuration disallows creation of nodes.");
                }
                resultNode = graph.NodesMap[nearestKey.Value];
                return true;
            }
            var nodeKey = nodeFinder.Get(x, y);
            if (nodeKey.HasValue) {
                var node = graph.NodesMap[nodeKey.Value];
                
                // A Haversine distance of zero means exactly the same position, so the existing
                // node is returned whatever the integration kind.
                if (Distance.Haversine(x, y, node.Position.X, node.Position.Y) <= 0) {
                    resultNode = node;
                    return true;
                }

                // The finder returned a node at a different position. UseExisting snaps to it;
                // CreateMergePoint adds a node at the exact position and joins it to the found
                // node with helper edges in both directions.
                switch (integrationKind) {
                    case NodeIntegrationKind.UseExisting:
                        resultNode = node;
                        return true;
                    case NodeIntegrationKind.CreateMergePoint:
                        var newNode = graph.AddNode(x, y, data, false);
                        nodeFinder.Add(newNode.Key, x, y);
                        AddToNodeTree(input, newNode);

                        //create helper edges
                        graph.AddEdge(newNode, node, helperEdge: true);
                        graph.AddEdge(node, newNode, helperEdge: true);

                        resultNode = newNode;
                        return true;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(integrationKind), integrationKind, null);
                }
            }

            // A new node is registered in both the finder and the point tree before the split
            // check, so later lines can be split at it.
            var addedNode = graph.AddNode(x, y, data, true);
            nodeFinder.Add(addedNode.Key, x, y);
            AddToNodeTree(input, addedNode);
            var splitGraphOnIntersectingNodes = input.InputConfiguration.InferNodesOnEdgeIntersections;
            var edgeFinder =
                (QuadTree<KeyValuePair<int, EdgeData>>)input.InputConfiguration
                                                            .DelegateProcessingContext[(int)ContextKeys.EdgeFinder];
            // If the new node lies in the interior of an indexed edge, that edge is replaced by
            // pieces ending at the node. SplitEdge re-enters the ring stage, which may call back
            // into GetOrAddNode.
            if (splitGraphOnIntersectingNodes && NodeSplitsOtherEdge(addedNode, edgeFinder, out var edgeKey)) {
                SplitEdge(graph, input, nodeFinder, addedNode, edgeKey);
            }

            resultNode = addedNode;
            return false;
        }

        private static void AddToNodeTree(Input input, NodeData nodeData) {
            var tree = (QuadTree<Point>)input.InputConfiguration
                                             .DelegateProcessingContext[(int)ContextKeys.PointFinder];
            var point = new Point(nodeData.Position.ToCoordinate());
            tree.Insert(point.EnvelopeInternal, point);
        }

        /// <summary>
        /// With the short-circuit, hits against nodes win. Edge intersections are only searched,
        /// and overwrite splitPoints, when no node lies on the line's interior.
        /// </summary>
        private static bool LineIsIntersecting(Input input, Geometry line, out List<Point> splitPoints) {
            var nodeTree =
                (QuadTree<Point>)input.InputConfiguration.DelegateProcessingContext[(int)ContextKeys.PointFinder];
            var edgeTree =
                (QuadTree<KeyValuePair<int, EdgeData>>)input.InputConfiguration
                                                            .DelegateProcessingContext[(int)ContextKeys.EdgeFinder];

            return LineIntersectsWithNode(nodeTree, line, out splitPoints) ||
                   LineIntersectsWithEdge(edgeTree, line, out splitPoints);
        }

        private static bool LineIntersectsWithNode(QuadTree<Point> nodeTree, Geometry line,
                                                   out
                                                       List<Point> splitPoints) {
            // The envelope query only gives candidates. NearBy keeps points within tolerance of a
            // segment that are not at either endpoint of the line.
            var points = nodeTree.Query(line.EnvelopeInternal);
            splitPoints = points.Where(point => NearBy(point, line)).ToList();
            return splitPoints.Count > 0;
        }

        private static bool LineIntersectsWithEdge(QuadTree<KeyValuePair<int, EdgeData>> edgeTree, Geometry line,
                                                   out List<Point> splitPoints) {
            splitPoints = new List<Point>();

            // Helper edges are skipped, so reverse copies do not yield duplicate split points.
            // Each intersection is reduced to its centroid; an overlap along a stretch therefore
            // yields one point, at its middle.
            foreach (var intersection in edgeTree.Query(line.EnvelopeInternal)
                                                 .Where(pair => !pair.Value.IsHelperEdge).Select(pair =>
                                                     new LineString(pair.Value.Geometry
                                                                        .Select(pos => pos.ToCoordinate())
                                                                        .ToArray()))
                                                 .Where(other => line.Intersects(other))
                                                 .Select(other => line.Intersection(other).Centroid)) {
                if (NearBy(intersection, line)) {
                    splitPoints.Add(intersection);
                }
            }

            return splitPoints.Count > 0;
        }

        /// <summary>
        /// The search box is ±0.001 coordinate units around the node. The first candidate edge
        /// whose interior passes within tolerance is returned; helper edges are not excluded here.
        /// </summary>
        private static bool NodeSplitsOtherEdge(NodeData node, QuadTree<KeyValuePair<int, EdgeData>> edgeTree,
                                                out
                                                    int edgeKey) {
            var location = new Point(node.Position.ToCoordinate());
            var searchEnvelope =
                new Envelope(
                    new Coordinate(node.Position.X - .001, node.Position.Y - .001),
                    new Coordinate(node.Position.X + .001, node.Position.Y + .001)
                );

            foreach (var keyValuePair in edgeTree.Query(searchEnvelope)) {
                if (NearBy(location, keyValuePair)) {
                    edgeKey = keyValuePair.Key;
                    return true;
                }
            }

            edgeKey = 0;
            return false;
        }

        /// <summary>
        /// With more than 3 coordinates, the start and end points are each tested against the line
        /// without its first and last coordinate, and are also checked with NearBy. Otherwise the
        /// line is circular when its endpoints are under 0.001 km apart and it has more than 2
        /// coordinates. In that case splitPoints is null, and the caller falls back to thirds.
        /// </summary>
        private static bool IsCircularLine(Geometry line, out List<Point> splitPoints) {
            var start = line.Coordinates.First();


            var end = line.Coordinates.Last();
            if (line.Coordinates.Length > 3) {
                var lineString = new LineString(line.Coordinates.Skip(1).Take(line.Coordinates.Length - 2).ToArray());

                var intersectingStartPoint = new Point(start.X, start.Y);
                if (lineString.Intersects(intersectingStartPoint) && NearBy(intersectingStartPoint, line)) {
                    splitPoints = new List<Point> {intersectingStartPoint};
                    return true;
                }

                var intersectingEndPoint = new Point(end.X, end.Y);
                if (lineString.Intersects(intersectingEndPoint) && NearBy(intersectingEndPoint, line)) {
                    splitPoints = new List<Point> {intersectingEndPoint};
                    return true;
                }
            }

            var distance = PositionHelper.GetDistanceFromLatLonInKm(start.Y, start.X, end.Y, end.X);
            splitPoints = null;
            return distance < .001 && line.Coordinates.Length > 2;
        }

        /// <summary>
        /// Picks the vertices at one and two thirds of the coordinate list. For 7 coordinates,
        /// third is 2, giving indexes 2 and 4. For 4 coordinates, third is 1, giving indexes 1 and
        /// 2.
        /// </summary>
        private static List<Point> FindReasonableSplitPoints(Geometry line) {
            var coordinates = line.CoordinateEnumerable().ToList();
            var third = coordinates.Count / 3;
            var start = coordinates[third];
            var end = coordinates[third * 2];
            return new List<Point> {
                new(start.X, start.Y),
                new(end.X, end.Y)
            };
        }

        /// <summary>
        /// The old edge and its reverse helpers are removed before the pieces are re-imported with
        /// the old attributes and modalities. The pieces therefore go through ring, intersection
        /// and parallel-edge handling again.
        /// </summary>
        private static void SplitEdge(SpatialGraph graph, Input input, INodeFinder nodeFinder, NodeData node,
                                      int edgeKey) {
            if (!graph.Edges.TryGetValue(edgeKey, out var edge))
                return;

            RemoveEdge(graph, input, edge);

            var line = new LineString(edge.Geometry.Select(position => position.ToCoordinate()).ToArray());
            var splitPoint = new Point(node.Position.X, node.Position.Y);

            foreach (var part in SplitLine(line, new List<Point> {splitPoint})) {
                ImportGeometryEdgeCheckRing(graph, input, nodeFinder, part, edge.Data,
                    edge.AccessibleBy);
            }
        }

        /// <summary>
        /// In bidirected imports, only helper edges running in the opposite direction between the
        /// same pair of nodes are removed as well.
        /// </summary>
        private static void RemoveEdge(SpatialGraph graph, Input input, EdgeData edge) {
            graph.RemoveEdge(edge.Key);

            //update edge finder
            var edgeTree = (QuadTree<KeyValuePair<int, EdgeData>>)input.InputConfiguration
                                                                        .DelegateProcessingContext[
                (int)ContextKeys.EdgeFinder];
            edgeTree.Remove(edge.ToEnvelope(), new KeyValuePair<int, EdgeData>(edge.Key, edge));

            if (input.InputConfiguration.IsBiDirectedImport &&
                graph.EdgesMap.TryGetValue((edge.To, edge.From), out var keys)) {
                foreach (var key in keys) {
                    // A removed key's entry is looked up each time through graph.Edges, which must
                    // still hold it at that moment.
                    var revEdge = graph.Edges[key];
                    if (!revEdge.IsHelperEdge) continue;
                    graph.RemoveEdge(revEdge.Key);
                    edgeTree.Remove(revEdge.ToEnvelope(), new KeyValuePair<int, EdgeData>(key, revEdge));
                }
            }
        }

        /// <summary>
        /// Projects each split point to a length along the line, then adds 0 and the full length.
        /// Union drops exact duplicates, and the lengths are sorted before consecutive pairs are
        /// extracted. For example, a line of length 10 split at 4 gives [0, 4, 10] and two pieces.
        /// With no points the line itself is returned.
        /// </summary>
        private static List<Geometry> SplitLine(Geometry line, List<Point> splitPoints) {
            if (splitPoints.Count == 0) {
                return new List<Geometry> {line};
            }

            var geometries  = new List<Geometry>();
            var locationMap = new LengthLocationMap(line);
            var extractLine = new ExtractLineByLocation(line);
            var indexedLine = new LengthIndexedLine(line);
            
            var splitLengths = new [] {0, line.Length}.Union(splitPoints.Select(point => indexedLine.Project(point.Coordinate))).OrderBy(d => d).ToList();
            for (var i = 0; i < splitLengths.Count - 1; i++) {
                geometries.Add(extractLine.Extract(
                    locationMap.GetLocation(splitLengths[i]),
                    locationMap.GetLocation(splitLengths[i + 1])
                ));
            }
            return geometries;
        }

        /// <summary>
        /// A point within tolerance of either endpoint is deliberately not "near", so endpoints
        /// never become split points. At least two coordinates are needed.
        /// </summary>
        private static bool NearBy(Geometry point, Geometry line) {
            var coordinates = line.Coordinates;
            if (coordinates.Length <= 1) {
                return false;
            }

            if (coordinates.First().Distance(point.Coordinate) < DistanceEpsilon) {
                return false;
            }

            if (coordinates.Last().Distance(point.Coordinate) < DistanceEpsilon) {
                return false;
            }

            // Every segment is tested, the last one included.
            for (var i = 0; i <= coordinates.Length - 2; i++) {
                var onLine = new LineString(new[] {coordinates[i], coordinates[i + 1]});
                if (onLine.Distance(point) < DistanceEpsilon) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as the overload above, but against an indexed edge's stored positions,
        /// converted to coordinates one at a time.
        /// </summary>
        private static bool NearBy(Point point, KeyValuePair<int, EdgeData> edge) {
            var coordinates = edge.Value.Geometry;
            if (coordinates.Length <= 1) {
                return false;
            }

            if (coordinates.First().ToCoordinate().Distance(point.Coordinate) < DistanceEpsilon) {
                return false;
            }

            if (coordinates.Last().ToCoordinate().Distance(point.Coordinate) < DistanceEpsilon) {
                return false;
            }

            for (var i = 0; i <= coordinates.Length - 2; i++) {
                var onLine = new LineString(new[] {coordinates[i].ToCoordinate(), coordinates[i + 1].ToCoordinate()});
                if (onLine.Distance(point) < DistanceEpsilon) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The bounding box of the edge's geometry is the quadtree key. Insert and Remove must
        /// compute it from the same geometry to match.
        /// </summary>
        private static Envelope ToEnvelope(this EdgeData edgeData) {
            var line = new LineString(edgeData.Geometry.Select(position => position.ToCoordinate()).ToArray());
            return line.EnvelopeInternal;
        }
    }
}
