/*
 * Builds a SpatialGraph from a test file under Data/graph in the build output and checks the nodes
 * and edges it yields. It covers GeoJSON lines, CSV records and GraphML records under several
 * import options: bidirected import, joining or linking line ends within a tolerance, and
 * splitting lines where they cross or where a node lies on them. Nodes are found by exact
 * coordinates or by their name attribute. Edges are found through EdgesMap, which maps a (from,
 * to) node-key pair to edge keys in Edges.
 */
using System;
using System.IO;
using System.Linq;
using Mars.Common.Collections.Graph;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Numerics;
using Xunit;

namespace Mars.Tests.Common
{
	public class SpatialGraphTests
	{
		/// <summary>
		/// A null config becomes a default InputConfiguration, so tests that pass no options
		/// exercise the default import behavior.
		/// </summary>
		private static SpatialGraph Build(string file, InputConfiguration config = null) =>
			new SpatialGraph(new[]
			{
				new Input
				{
					File = Path.Combine(AppContext.BaseDirectory, "Data", "graph", file),
					InputConfiguration = config ?? new InputConfiguration()
				}
			});

		/// <summary>
		/// Single throws on zero or several matches, so each lookup also asserts that exactly one
		/// node sits at those coordinates.
		/// </summary>
		private static NodeData NodeAt(SpatialGraph graph, double x, double y) =>
			graph.NodesMap.Values.Single(node => node.Position.X == x && node.Position.Y == y);

		private static NodeData NodeNamed(SpatialGraph graph, string name) =>
			graph.NodesMap.Values.Single(node => node.Data["name"].ToString() == name);

		[Fact]
		public void OneWayLinesGiveOneEdgePerLineBetweenTheirEnds()
		{
			var graph = Build("lines.geojson");

			Assert.Equal(3, graph.NodesMap.Count);
			// Two lines meeting at one shared point give three nodes and one edge per line.
			Assert.Equal(2, graph.Edges.Count);
			var start = NodeAt(graph, 10.0, 53.5);
			var join = NodeAt(graph, 10.002, 53.5);
			var end = NodeAt(graph, 10.002, 53.501);
			var first = graph.Edges[graph.EdgesMap[(start.Key, join.Key)].Single()];
			Assert.Equal("a", first.Data["name"]);
			// The edge keeps all three coordinates of its line. Its expected length is the
			// haversine distance between its two ends, compared to six decimal places.
			Assert.Equal(3, first.Geometry.Length);
			Assert.Equal(Distance.Haversine(10.0, 53.5, 10.002, 53.5), first.Length, 6);
			Assert.Single(graph.EdgesMap[(join.Key, end.Key)]);
			Assert.DoesNotContain(graph.Edges.Values, edge => edge.IsHelperEdge);
		}

		[Fact]
		public void BidirectedLinesAddAReverseHelperEdge()
		{
			// With bidirected import, each line also gets a reverse edge marked as a helper. That
			// doubles the edges to four without adding nodes, and the reverse geometry starts at
			// the old end point, 10.002.
			var graph = Build("lines.geojson", new InputConfiguration { IsBiDirectedImport = true });

			Assert.Equal(3, graph.NodesMap.Count);
			Assert.Equal(4, graph.Edges.Count);
			var start = NodeAt(graph, 10.0, 53.5);
			var join = NodeAt(graph, 10.002, 53.5);
			var reverse = graph.Edges[graph.EdgesMap[(join.Key, start.Key)].Single()];
			Assert.True(reverse.IsHelperEdge);
			Assert.Equal(10.002, reverse.Geometry.First().X);
			Assert.Equal(2, graph.Edges.Values.Count(edge => edge.IsHelperEdge));
		}

		[Fact]
		public void UseExistingJoinsEndsWithinTheTolerance()
		{
			// UseExisting with a 1 m tolerance snaps a nearby line end onto the existing node. The
			// result is three nodes, with the join node having one incoming and one outgoing edge.
			var graph = Build("near_ends.geojson", new InputConfiguration
			{
				NodeToleranceInMeter = 1, NodeIntegrationKind = NodeIntegrationKind.UseExisting
			});

			Assert.Equal(3, graph.NodesMap.Count);
			Assert.Equal(2, graph.Edges.Count);
			var join = NodeAt(graph, 10.001, 53.5);
			Assert.Single(join.IncomingEdges);
			Assert.Single(join.OutgoingEdges);
		}

		[Fact]
		public void CreateMergePointLinksNearEndsWithHelperEdges()
		{
			// CreateMergePoint keeps both nearby ends as separate nodes and links them with helper
			// edges in both directions. The gap is 0.00001° of longitude, about 0.66 m at latitude
			// 53.5, which is within 1 m. That gives four nodes and four edges: two line edges plus
			// two helpers.
			var graph = Build("near_ends.geojson", new InputConfiguration
			{
				NodeToleranceInMeter = 1, NodeIntegrationKind = NodeIntegrationKind.CreateMergePoint
			});

			Assert.Equal(4, graph.NodesMap.Count);
			Assert.Equal(4, graph.Edges.Count);
			var end = NodeAt(graph, 10.001, 53.5);
			var merge = NodeAt(graph, 10.00101, 53.5);
			Assert.True(graph.Edges[graph.EdgesMap[(end.Key, merge.Key)].Single()].IsHelperEdge);
			Assert.True(graph.Edges[graph.EdgesMap[(merge.Key, end.Key)].Single()].IsHelperEdge);
			// The second line's own edge now starts at the merge node rather than at the first
			// line's end.
			Assert.Single(graph.Edges.Values, edge => !edge.IsHelperEdge && edge.From == merge.Key);
		}

		[Fact]
		public void IntersectionInferenceSplitsCrossingLines()
		{
			// Two crossing lines are split at their crossing point. That gives five nodes (four
			// ends plus the crossing) and four edges, with two edges entering and two leaving the
			// crossing.
			var graph = Build("crossing.geojson", new InputConfiguration { InferNodesOnEdgeIntersections = true });

			Assert.Equal(5, graph.NodesMap.Count);
			Assert.Equal(4, graph.Edges.Count);
			var crossing = NodeAt(graph, 10.001, 53.5);
			Assert.Equal(2, crossing.IncomingEdges.Count);
			Assert.Equal(2, crossing.OutgoingEdges.Count);
		}

		[Fact]
		public void NodeOnTheLastSegmentSplitsTheLine()
		{
			// A node named "stop" that lies on the line's last segment splits that line into two
			// edges meeting at the stop.
			var graph = Build("last_segment.geojson", new InputConfiguration { InferNodesOnEdgeIntersections = true });

			Assert.Equal(3, graph.NodesMap.Count);
			Assert.Equal(2, graph.Edges.Count);
			var stop = NodeAt(graph, 10.001, 53.5);
			Assert.Equal("stop", stop.Data["name"].ToString());
			Assert.Single(stop.IncomingEdges);
			Assert.Single(stop.OutgoingEdges);
		}

		[Fact]
		public void CsvRecordsGiveNodesAndEdgesById()
		{
			// CSV records give nodes without a position and edges that name their end nodes.
			var graph = Build("records.csv");

			Assert.Equal(3, graph.NodesMap.Count);
			Assert.Equal(3, graph.Edges.Count);
			var a = NodeNamed(graph, "a");
			var b = NodeNamed(graph, "b");
			Assert.Null(a.Position);
			Assert.Equal("ab", graph.Edges[graph.EdgesMap[(a.Key, b.Key)].Single()].Data["name"].ToString());
		}

		[Fact]
		public void GraphMlRecordsGiveNodesAtTheirPositions()
		{
			// GraphML nodes carry positions, and the edge length is the haversine distance between
			// the positions of its two nodes.
			var graph = Build("records.graphml");

			Assert.Equal(3, graph.NodesMap.Count);
			Assert.Equal(2, graph.Edges.Count);
			var b = NodeAt(graph, 10.001, 53.5);
			var c = NodeAt(graph, 10.001, 53.501);
			var edge = graph.Edges[graph.EdgesMap[(b.Key, c.Key)].Single()];
			Assert.Equal("bc", edge.Data["name"].ToString());
			Assert.Equal(Distance.Haversine(10.001, 53.5, 10.001, 53.501), edge.Length, 6);
		}

		[Fact]
		public void EdgeNamingAMissingNodeThrows()
		{
			// An edge that refers to node id 9, which is absent, makes the build throw, and the
			// message quotes that id.
			var error = Assert.Throws<ArgumentException>(() => Build("missing_node.csv"));
			Assert.Contains("'9'", error.Message);
		}
	}
}
