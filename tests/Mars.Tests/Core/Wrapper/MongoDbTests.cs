/*
 * Runs the shared spatial cases against MongoDbWrapper, each test instance using one connection to
 * the wrapper_tests database and a new shapes collection. MongoDbHelperTests checks that
 * MongoDbGeoJsonFactory converts every geometry kind to GeoJSON and back, including polygons with
 * holes, and that MongoDbIteratorHelper yields every item of a cursor read in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mars.Core.Data.Wrapper;
using Mars.Core.Data.Wrapper.Document;
using Mars.Interfaces.Model.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GeoJsonObjectModel;
using NetTopologySuite.Geometries;
using Xunit;

namespace Mars.Tests.Core.Wrapper
{
	/// <summary>
	/// Needs a MongoDB server (or the stand-in of stubs/MongoStub) on this machine.
	/// </summary>
	public class MongoDbWrapperTests : SpatialWrapperTests
	{
		internal static readonly MongoOptions Options = new() { Host = "127.0.0.1", DatabaseName = "wrapper_tests" };

		/// <summary>
		/// xUnit creates a new class instance per test, so each test opens its own connection.
		/// </summary>
		private readonly MongoConnection _connection = new(Options);

		/// <summary>
		/// A GUID in the collection name gives each wrapper an empty collection.
		/// </summary>
		protected override AbstractOperationWrapper Create() =>
			new MongoDbWrapper(_connection, "shapes_" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// The base disposes the wrapper first, then the connection it uses is closed.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			_connection.Dispose();
		}
	}

	public class MongoDbHelperTests
	{
		/// <summary>
		/// Pairs a flat list of x, y values into coordinates, for example (0, 0, 4, 0) into (0, 0)
		/// and (4, 0); an odd last value is dropped by the integer division.
		/// </summary>
		private static Coordinate[] Ring(params double[] xy) =>
			Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray();

		[Fact]
		public void GeoJsonFactoryConvertsEveryKindBothWays()
		{
			var square = new Polygon(new LinearRing(Ring(0, 0, 4, 0, 4, 4, 0, 4, 0, 0)));
			var line = new LineString(Ring(0, 0, 1, 1, 2, 0));
			var geometries = new Geometry[]
			{
				new Point(1, 2), line, new LinearRing(Ring(0, 0, 1, 0, 1, 1, 0, 0)), square,
				new MultiPoint(new[] { new Point(1, 2), new Point(3, 4) }),
				new MultiLineString(new[] { line, new LineString(Ring(5, 5, 6, 6)) }),
				new MultiPolygon(new[] { square, new Polygon(new LinearRing(Ring(5, 5, 6, 5, 6, 6, 5, 5))) }),
				new GeometryCollection(new Geometry[] { new Point(1, 2), line })
			};

			// Each kind must survive the round trip with its runtime type and exactly the same
			// coordinates.
			foreach (var geometry in geometries)
			{
				var back = MongoDbGeoJsonFactory.CreateGeometry(MongoDbGeoJsonFactory.CreateGeoJsonGeometry(geometry));
				Assert.IsType(geometry.GetType(), back);
				Assert.True(geometry.EqualsExact(back), geometry.GeometryType);
			}

			GeoJson2DCoordinates At(double x, double y) => new(x, y);
			// A 10 x 10 outer ring with a 2 x 2 hole gives one interior ring and an area of 100 -
			// 4 = 96.
			var withHole = GeoJson.Polygon(GeoJson.PolygonCoordinates(
				GeoJson.LinearRingCoordinates(At(0, 0), At(10, 0), At(10, 10), At(0, 10), At(0, 0)),
				GeoJson.LinearRingCoordinates(At(2, 2), At(4, 2), At(4, 4), At(2, 4), At(2, 2))));
			var cut = (Polygon)MongoDbGeoJsonFactory.CreateGeometry(withHole);
			Assert.Equal(1, cut.NumInteriorRings);
			Assert.Equal(96, cut.Area);

			// A 10 x 10 square starting at x with a 2 x 2 hole; Framed(0) and Framed(20) cover
			// 0..10 and 20..30, so they do not overlap.
			Polygon Framed(double x) => new(new LinearRing(Ring(x, 0, x + 10, 0, x + 10, 10, x, 10, x, 0)),
				new[] { new LinearRing(Ring(x + 2, 2, x + 4, 2, x + 4, 4, x + 2, 4, x + 2, 2)) });
			foreach (var holed in new Geometry[] { Framed(0), new MultiPolygon(new[] { Framed(0), Framed(20) }) })
			{
				var back = MongoDbGeoJsonFactory.CreateGeometry(MongoDbGeoJsonFactory.CreateGeoJsonGeometry(holed));
				Assert.IsType(holed.GetType(), back);
				// Holed shapes are compared topologically, so the round trip need only keep the
				// covered area, not the exact coordinate sequence.
				Assert.True(holed.EqualsTopologically(back), holed.GeometryType);
			}
		}

		[Fact]
		public async Task IteratorHelperYieldsTheCursorItems()
		{
			using var connection = new MongoConnection(MongoDbWrapperTests.Options);
			var collection = connection.GetCollection<BsonDocument>("items_" + Guid.NewGuid().ToString("N"));
			collection.InsertMany(Enumerable.Range(0, 5).Select(i => new BsonDocument("i", i)));
			// A batch size of 2 splits the 5 documents into batches of 2, 2 and 1, so the helper
			// must move across batches.
			var cursor = collection.Find(FilterDefinition<BsonDocument>.Empty, new FindOptions { BatchSize = 2 }).ToCursor();

			var items = new List<int>();
			await foreach (var item in MongoDbIteratorHelper.ToAsyncEnumerable(cursor)) items.Add(item["i"].AsInt32);

			Assert.Equal(new[] { 0, 1, 2, 3, 4 }, items);
		}
	}
}
