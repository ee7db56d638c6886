/*
 * Exercises CartesianEnvironment using Thing, a minimal entity whose collision answer is fixed
 * when it is constructed. The tests cover inserting against existing geometries according to their
 * collision kind, moving by bearing and distance, stopping at blockers or removing the mover, and
 * rotating about the centroid. They also cover exploring with ray, cone and trapezoid views, and
 * argument checks. xUnit creates a new class instance for each test, so every test starts with an
 * empty environment.
 */
using System;
using System.Linq;
using Mars.Components.Environments.Cartesian;
using Mars.Interfaces.Environments;
using NetTopologySuite.Geometries;
using Xunit;
using Position = Mars.Interfaces.Environments.Position;

namespace Mars.Tests.Components
{
	public class Thing : IVisible, ICollidable
	{
		/// <summary>
		/// A null collision leaves the decision to the environment's DefaultCollision, as the
		/// insert test shows.
		/// </summary>
		public Thing(CollisionKind? collision = null) => Collision = collision;

		public Guid ID { get; set; } = Guid.NewGuid();

		public CollisionKind? Collision { get; set; }

		/// <summary>
		/// The other entity is ignored; the answer is always this thing's own Collision.
		/// </summary>
		public CollisionKind? HandleCollision(ICollidable other) => Collision;
	}

	public class CartesianEnvironmentTests
	{
		private readonly CartesianEnvironment<Thing> _environment = new();

		private static Point At(double x, double y) => new(x, y);

		/// <summary>
		/// The Envelope constructor takes x1, x2, y1, y2, which is why the arguments are reordered
		/// here. ToGeometry turns a non-degenerate envelope into a rectangle polygon.
		/// </summary>
		private static Polygon Box(double minX, double minY, double maxX, double maxY) =>
			(Polygon)NetTopologySuite.Geometries.GeometryFactory.Default.ToGeometry(new Envelope(minX, maxX, minY, maxY));

		private Thing[] Visible(ExplorationView view) => _environment.Explore(view).ToArray();

		[Fact]
		public void InsertDecidesOverlapsByCollision()
		{
			var wall = new Thing(CollisionKind.Block);
			var grass = new Thing(CollisionKind.Pass);
			var undecided = new Thing();
			Assert.True(_environment.Insert(wall, Box(0, 0, 2, 2)));
			Assert.True(_environment.Insert(grass, Box(10, 0, 12, 2)));
			Assert.True(_environment.Insert(undecided, Box(20, 0, 22, 2)));

			// A point inside the Block wall is refused and one inside the Pass grass is accepted.
			// One inside the undecided thing is refused until DefaultCollision becomes Pass, which
			// shows that a null answer falls back to that default.
			Assert.False(_environment.Insert(new Thing(CollisionKind.Pass), At(1, 1)));
			Assert.True(_environment.Insert(new Thing(CollisionKind.Pass), At(11, 1)));
			Assert.False(_environment.Insert(new Thing(CollisionKind.Pass), At(21, 1)));
			_environment.DefaultCollision = CollisionKind.Pass;
			Assert.True(_environment.Insert(new Thing(CollisionKind.Pass), At(21, 1)));

			// Inserting an entity that answers Remove on top of the grass removes the grass, so a
			// 2-unit ray from (10, 1) heading east no longer finds it.
			var eater = new Thing(CollisionKind.Remove);
			Assert.True(_environment.Insert(eater, At(10.5, 0.5)));
			Assert.DoesNotContain(grass, Visible(new RayExplorationView { Source = Position.CreatePosition(10, 1), Bearing = 90, Distance = 2 }));
		}

		[Fact]
		public void MoveContinuesFromTheLastPositionAndStopsAtABlocker()
		{
			var walker = new Thing(CollisionKind.Pass);
			_environment.Insert(walker, At(0, 0));
			_environment.Insert(new Thing(CollisionKind.Block), Box(14, -1, 16, 1));

			// Bearing 90 moves along +x. The first 10-unit step is free. The second step would
			// reach x 20, but it stops at the blocker's face at x 14.
			var first = _environment.Move(walker, 90, 10).Coordinate;
			Assert.Equal(10, first.X, 6);
			Assert.Equal(0, first.Y, 6);
			var second = _environment.Move(walker, 90, 10).Coordinate;

			Assert.Equal(14, second.X, 6);
			Assert.Equal(0, second.Y, 6);
		}

		[Fact]
		public void MoveLeavesABlockerItStoppedAgainst()
		{
			var runner = new Thing(CollisionKind.Pass);
			_environment.Insert(runner, At(0, 0));
			_environment.Insert(new Thing(CollisionKind.Block), Box(10, -1, 12, 1));
			// A 15-unit move stops at the blocker's face at x 10, and a further move into the
			// blocker leaves the runner there.
			Assert.Equal(10, _environment.Move(runner, 90, 15).Coordinate.X, 6);

			Assert.Equal(10, _environment.Move(runner, 90, 3).Coordinate.X, 6);
			// Bearing 0 moves along +y, so the runner slides along the blocker's face; bearing 270
			// moves it freely away to x 7.
			var along = _environment.Move(runner, 0, 0.5).Coordinate;
			Assert.Equal((10, 0.5), (Math.Round(along.X, 6), Math.Round(along.Y, 6)));
			var away = _environment.Move(runner, 270, 3).Coordinate;
			Assert.Equal((7, 0.5), (Math.Round(away.X, 6), Math.Round(away.Y, 6)));
		}

		[Fact]
		public void MoveIntoARemovingObstacleRemovesTheEntity()
		{
			var walker = new Thing(CollisionKind.Pass);
			_environment.Insert(walker, At(0, 0));
			_environment.Insert(new Thing(CollisionKind.Remove), Box(4, -1, 6, 1));

			// The walker reaches the Remove obstacle at x 4 and is removed, so removing it
			// afterwards returns false.
			_environment.Move(walker, 90, 10);

			Assert.False(_environment.Remove(walker));
		}

		[Fact]
		public void RotateTurnsClockwiseAboutTheCentroid()
		{
			var bar = new Thing(CollisionKind.Pass);
			_environment.Insert(bar, Box(0, 0, 4, 2));

			// The 4×2 bar has its centroid at (2, 1). A 90° turn keeps that centre and makes the
			// bar 2 wide and 4 tall, so x runs from 1 to 3 and y from -1 to 3. Rounding to six
			// places absorbs floating-point error from the rotation.
			var envelope = _environment.Rotate(bar, 90).EnvelopeInternal;

			Assert.Equal(new Envelope(1, 3, -1, 3), new Envelope(Math.Round(envelope.MinX, 6), Math.Round(envelope.MaxX, 6),
				Math.Round(envelope.MinY, 6), Math.Round(envelope.MaxY, 6)));
			// Before the turn the bar ended at y 2, so a hit at y 2.5 shows the stored geometry
			// was rotated.
			Assert.Single(Visible(new RayExplorationView { Source = Position.CreatePosition(2, 2.5), Bearing = 90, Distance = 0.1 }));
		}

		[Fact]
		public void ExploreReturnsExactlyTheTouchedEntities()
		{
			var ahead = new Thing(CollisionKind.Pass);
			var aside = new Thing(CollisionKind.Pass);
			var behind = new Thing(CollisionKind.Pass);
			var far = new Thing(CollisionKind.Pass);
			_environment.Insert(ahead, At(0, 5));
			_environment.Insert(aside, At(3, 5));
			_environment.Insert(behind, Box(-0.5, -5.5, 0.5, -4.5));
			_environment.Insert(far, At(0, 20));
			var source = Position.CreatePosition(0, 0);

			// The thing at (3, 5) lies about 31° off bearing 0, so a cone of angle 20 misses it
			// and a cone of angle 90 catches it. The thing at (0, 20) is beyond the distance of
			// 10.
			Assert.Equal(new[] { ahead }, Visible(new ConeExplorationView { Source = source, Bearing = 0, Distance = 10, Angle = 20 }));
			Assert.Equal(new[] { ahead, aside }, Visible(new ConeExplorationView { Source = source, Bearing = 0, Distance = 10, Angle = 90 }));
			// The trapezoid widens from NearWidth to FarWidth over the distance. At y 5 its
			// half-width is 3.25 for a far width of 12, which covers x 3, but only 0.75 for a far
			// width of 2, which does not.
			Assert.Equal(new[] { ahead, aside }, Visible(new TrapezoidExploration { Source = source, Bearing = 0, Distance = 10, NearWidth = 1, FarWidth = 12 }));
			Assert.Equal(new[] { ahead }, Visible(new TrapezoidExploration { Source = source, Bearing = 0, Distance = 10, NearWidth = 1, FarWidth = 2 }));
			Assert.Equal(new[] { behind }, Visible(new RayExplorationView { Source = source, Bearing = 180, Distance = 10 }));
			// A view type the environment does not handle is rejected.
			Assert.Throws<ArgumentException>(() => Visible(new OtherView()));
		}

		private class OtherView : ExplorationView
		{
		}

		[Fact]
		public void RejectsNullEntitiesBadBearingsAndUnknownEntities()
		{
			var known = new Thing();
			_environment.Insert(known, At(0, 0));

			Assert.Throws<ArgumentNullException>(() => _environment.Insert(null, At(1, 1)));
			Assert.Throws<ArgumentNullException>(() => _environment.Move(null, 0, 1));
			// Bearings of 361 and -1 are rejected for both Move and Rotate.
			Assert.Throws<ArgumentException>(() => _environment.Move(known, 361, 1));
			Assert.Throws<ArgumentException>(() => _environment.Rotate(known, -1));
			// Moving a thing that was never inserted throws. Removing a known thing succeeds once
			// and then returns false.
			Assert.Throws<ArgumentException>(() => _environment.Move(new Thing(), 0, 1));
			Assert.True(_environment.Remove(known));
			Assert.False(_environment.Remove(known));
		}
	}
}
