/*
 * Shared cases for spatial wrappers: each subclass supplies Create, and Wrapper builds the wrapper
 * on first use once per test instance. Queries run only for the operation interfaces the wrapper
 * implements, checked by type tests, on points 1 to 3 and the square 4. Dispose releases the
 * wrapper only if one was made. KnnGraphWrapperTests adds cases for ranking by metres after
 * polygons leave and for concurrent queries.
 */
using System;
using System.Linq;
using System.Threading;
using Mars.Core.Data.Wrapper;
using Mars.Interfaces.Data;
using NetTopologySuite.Geometries;
using Xunit;
using Position = Mars.Interfaces.Environments.Position;

namespace Mars.Tests.Core.Wrapper
{
	/// <summary>
	/// The cases every spatial wrapper runs, for the operations it declares. Points 1 to 3 lie near
	/// (10, 53): 2 is 56 m north of 1, 3 is 670 m east of 1; 4 is a square further east.
	/// </summary>
	public abstract class SpatialWrapperTests : IDisposable
	{
		private AbstractOperationWrapper _wrapper;

		/// <summary>
		/// Built on first use, so a test that never touches the wrapper creates none, and Dispose
		/// checks for null.
		/// </summary>
		protected AbstractOperationWrapper Wrapper => _wrapper ??= Create();

		protected abstract AbstractOperationWrapper Create();

		protected static Position At(double x, double y) => Position.CreatePosition(x, y);

		/// <summary>
		/// A closed ring of five coordinates whose last repeats the first.
		/// </summary>
		protected static Polygon Box(double x1, double y1, double x2, double y2) => new(new LinearRing(new[]
		{
			new Coordinate(x1, y1), new Coordinate(x2, y1), new Coordinate(x2, y2), new Coordinate(x1, y2),
			new Coordinate(x1, y1)
		}));

		private void InsertPoints()
		{
			Wrapper.Insert(1, new GeometryData(1, new Point(10, 53)));
			Wrapper.Insert(2, new GeometryData(2, new Point(10, 53.0005)));
			Wrapper.Insert(3, new GeometryData(3, new Point(10.01, 53)));
		}

		private void InsertSquare() => Wrapper.Insert(4, new GeometryData(4, Box(10.02, 53, 10.03, 53.01)));

		[Fact]
		public void AnswersTheQueriesItDeclares()
		{
			var nearest = Wrapper as INearestOperation;
			InsertPoints();
			// From (10, 53.0001), point 1 is about 11 m away and point 2 about 44 m.
			if (nearest != null) Assert.Equal(new[] { 1, 2 }, nearest.Nearest(At(10, 53.0001), 2));
			InsertSquare();
			// (10.025, 53.005) is the square's centre, so 4 comes first at distance 0, then 3,
			// about 1.1 km off, ahead of 1 and 2 at about 1.7 km.
			if (nearest != null) Assert.Equal(new[] { 4, 3 }, nearest.Nearest(At(10.025, 53.005), 2));

			if (Wrapper is ICircleQueryOperation circle)
			{
				// A radius of 100 takes 1 and 2, 56 m apart, but not 3 at 670 m; around the
				// square's centre a radius of 10 finds only the square.
				Assert.Equal(new[] { 1, 2 }, circle.Circle(At(10, 53), 100).OrderBy(key => key));
				Assert.Equal(new[] { 4 }, circle.Circle(At(10.025, 53.005), 10));
			}
			if (Wrapper is IWindowQueryOperation window)
				Assert.Equal(new[] { 1, 2, 3 }, window.Window(At(10, 53), At(10.01, 53.0005)).OrderBy(key => key));
			if (Wrapper is IWithinOperation within)
				Assert.Equal(new[] { 1, 2, 3 }, within.Within(Box(9.99, 52.99, 10.015, 53.001)).OrderBy(key => key));
			if (Wrapper is IIntersectionOperation intersection)
				Assert.Equal(new[] { 3, 4 },
					intersection.Intersects(Box(10.005, 52.995, 10.025, 53.005)).OrderBy(key => key));
		}

		[Fact]
		public void UpdatesRemovesScansAndClears()
		{
			InsertPoints();
			InsertSquare();
			Assert.True(Wrapper.Contains(3));
			Wrapper.Update(3, new GeometryData(3, new Point(11, 54)));
			Wrapper.Remove(1);

			Assert.False(Wrapper.Contains(1));
			Assert.Equal(new[] { 2, 3, 4 }, Wrapper.ScanKeys().OrderBy(key => key));
			var stored = Wrapper.ScanGeometries().Cast<GeometryData>().ToDictionary(data => data.Key, data => data.Geometry);
			Assert.True(stored[3].EqualsExact(new Point(11, 54)));
			// The square is compared topologically, so the stored ring may come back with another
			// start or direction.
			Assert.True(stored[4].EqualsTopologically(Box(10.02, 53, 10.03, 53.01)));

			Wrapper.Clear();
			AssertCleared();
		}

		/// <summary>
		/// PostGisWrapperTests overrides this because its Clear removes the table.
		/// </summary>
		protected virtual void AssertCleared() => Assert.Empty(Wrapper.ScanKeys());

		[Fact]
		public void ChecksItsArguments()
		{
			Assert.Throws<ArgumentNullException>(() => Wrapper.Insert(1, null));
			if (Wrapper is INearestOperation nearest)
				Assert.Throws<ArgumentException>(() => nearest.Nearest(At(10, 53), -1).ToList());
			if (Wrapper is ICircleQueryOperation circle)
			{
				Assert.Throws<ArgumentException>(() => circle.Circle(At(10, 53), -1).ToList());
				Assert.Throws<ArgumentNullException>(() => circle.Circle(null, 1).ToList());
			}
			if (Wrapper is IWindowQueryOperation window)
				Assert.Throws<ArgumentNullException>(() => window.Window(null, At(10, 53)).ToList());
			if (Wrapper is IIntersectionOperation intersection)
				Assert.Throws<ArgumentNullException>(() => intersection.Intersects(null).ToList());
		}

		public virtual void Dispose() => _wrapper?.Dispose();
	}

	public class KnnGraphWrapperTests : SpatialWrapperTests
	{
		protected override AbstractOperationWrapper Create() => new KnnGraphWrapper();

		/// <summary>From (0, 60), 1 at (1, 60) is 55.6 km away and 2 at (0, 60.7) 77.8 km, but nearer in degrees.</summary>
		[Fact]
		public void RanksPointsByMetresOnceNoPolygonIsLeftAndSurvivesARefusedInsert()
		{
			var wrapper = (KnnGraphWrapper)Wrapper;
			void InsertPair()
			{
				wrapper.Insert(1, new GeometryData(1, new Point(1, 60)));
				wrapper.Insert(2, new GeometryData(2, new Point(0, 60.7)));
			}

			// A polygon inserted and removed again must leave ranking by metres, so point 1 at
			// 55.6 km wins over point 2; after Clear the same must hold.
			InsertPair();
			wrapper.Insert(3, new GeometryData(3, Box(5, 5, 6, 6)));
			wrapper.Remove(3);
			Assert.Equal(new[] { 1 }, wrapper.Nearest(At(0, 60), 1));
			wrapper.Insert(3, new GeometryData(3, Box(5, 5, 6, 6)));
			wrapper.Clear();
			InsertPair();
			Assert.Equal(new[] { 1 }, wrapper.Nearest(At(0, 60), 1));

			// A duplicate key is refused with ArgumentException, and key 1 and the nearest query
			// keep working afterwards.
			Assert.Throws<ArgumentException>(() => wrapper.Insert(1, new GeometryData(1, new Point(1, 60))));
			Assert.True(wrapper.Contains(1));
			Assert.Equal(new[] { 1 }, wrapper.Nearest(At(0, 60), 1));
		}

		[Fact]
		public void ConcurrentQueriesAfterAnInsertAllSearchTheWholeGraph()
		{
			var wrapper = (KnnGraphWrapper)Wrapper;
			// A 50 x 50 grid spaced 0.01 degrees, with key = row * 50 + column; the query point
			// (0.201, 50.201) is nearest (0.20, 50.20), column 20 and row 20, which is key 20 * 50
			// + 20 = 1020.
			for (var key = 0; key < 2500; key++)
				wrapper.Insert(key, new GeometryData(key, new Point(key % 50 * 0.01, 50 + key / 50 * 0.01)));
			// The barrier releases all 8 threads together so their queries run at the same time
			// after the inserts.
			using var start = new Barrier(8);
			var found = new int[8];
			var threads = Enumerable.Range(0, 8).Select(i => new Thread(() =>
			{
				start.SignalAndWait();
				// An exception is recorded as -1 so that it fails the assertion instead of being
				// lost on the worker thread.
				try { found[i] = wrapper.Nearest(At(0.201, 50.201), 1).Single(); }
				catch (Exception) { found[i] = -1; }
			})).ToList();

			threads.ForEach(thread => thread.Start());
			threads.ForEach(thread => thread.Join());

			Assert.All(found, key => Assert.Equal(1020, key));
		}
	}
}
