using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// An environment of entities with real geometries in a cartesian plane.
	/// </summary>
	public interface ICartesianEnvironment<TEntity> : IEnvironment where TEntity : IVisible, ICollidable
	{
		CollisionKind DefaultCollision { get; set; }

		VisibilityKind DefaultVisibility { get; set; }

		bool Insert(TEntity entity, Geometry geometry);

		bool Remove(TEntity entity);

		Geometry Move(TEntity entity, double bearing, double distance);

		Geometry Rotate(TEntity entity, double angle);

		IEnumerable<TEntity> Explore(ExplorationView explorationArea);
	}
}
