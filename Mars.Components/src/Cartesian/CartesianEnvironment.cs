using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Core;
using Mars.Numerics.Distances;
using NetTopologySuite.Geometries;
using NetTopologySuite.Utilities;
using Mars.Interfaces.Environments;
using Mars.Common;
using Mars.Interfaces.Agents;

namespace Mars.Components.Environments.Cartesian
{
    /// <summary>
    /// Simple cartesian environment for movement entities
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <inheritdoc cref="ICartesianEnvironment{TAgent}" />
    public class CartesianEnvironment<TEntity> : ICartesianEnvironment<TEntity> where TEntity : IVisible, ICollidable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CartesianEnvironment{TEntity}"/> class.
        /// </summary>
        public CartesianEnvironment()
        {
            _entities = new Dictionary<Guid, (TEntity, Geometry)>();
            _distance = new Euclidean();
            DefaultCollision = CollisionKind.Block;
            DefaultVisibility = VisibilityKind.Opaque;
        }

        public CollisionKind DefaultCollision { get; set; }
        public VisibilityKind DefaultVisibility { get; set; }

        /// <summary>
        /// Inserts an entity with a real world geometry in an cartesian environment 
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <param name="geometry">The entity's geometry</param>
        /// <returns>Insertion success</returns>
        public bool Insert(TEntity entity, Geometry geometry)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var entityGeometry = geometry ?? throw new ArgumentNullException(nameof(geometry));

            foreach (var keyValuePair in _entities)
            {
                (var existingEntity, Geometry existingGeometry) = keyValuePair.Value;

                if (!entityGeometry.Intersects(existingGeometry))
                    continue;

                // The existing entity decides first; a null answer falls back to DefaultCollision,
                // so with the default Block any overlap rejects the insert.
                var existingCollision = existingEntity.HandleCollision(entity) ?? DefaultCollision;
                if (existingCollision is CollisionKind.Remove or CollisionKind.Block)
                {
                    // abort insertion
                    return false;
                }

                // passed case: CollisionKind.Pass

                var newCollision = entity.HandleCollision(existingEntity);
                if (newCollision == CollisionKind.Block)
                {
                    // abort insertion
                    return false;
                }

                if (newCollision is CollisionKind.Remove)
                {
                    // Removes from _entities while the foreach over it is still running.
                    Remove(existingEntity);
                }
            }

            // Add throws on a duplicate ID, so inserting the same entity twice fails even when
            // nothing overlaps.
            _entities.Add(entity.ID, (entity, entityGeometry));
            return true;
        }

        /// <summary>
        /// Removes an entity from an cartesian environment 
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <returns>Removal success (false if the entity is unknown)</returns>
        public bool Remove(TEntity entity)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Only the ID is used; any entity with a matching ID removes the stored entry.
            return _entities.Remove(entity.ID);
        }

        /// <summary>
        /// Moves an entity (actually the geometry) in a cartesian environment
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <param name="bearing">The cardinal bearing (degrees)</param>
        /// <param name="distance">The meters to move</param>
        /// <returns>The new geometry after translation</returns>
        public Geometry Move(TEntity entity, double bearing, double distance)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Accepts 360 as well as 0, so a full-turn bearing passes despite the message's
            // half-open range.
            if (bearing is < 0 or > 360)
                throw new ArgumentException("The bearing is out of value range [0,360)");

            if (!_entities.TryGetValue(entity.ID, out var values))
            {
                throw new ArgumentException($"The entity with id '{entity.ID}' is not part of the environment");
            }

            var geometry = values.Item2;

            // Casts a movement ray from every vertex of the geometry, so the nearest hit from any
            // vertex governs the whole shape; ordering by distance makes the closest obstacle
            // decide first.
            var hits = geometry.Coordinates
                .SelectMany(coordinate => IntersectionsWithLineString(entity, coordinate, distance, bearing))
                .OrderBy(tuple => tuple.Item2);

            var meters = distance;
            // The sequence is lazy: the intersection scan runs here, and Remove inside the loop
            // changes _entities while it is still being enumerated.
            foreach (var (obstacle, obstacleDistance) in hits)
            {
                var collision = obstacle.HandleCollision(entity) ?? DefaultCollision;
                if (collision == CollisionKind.Remove)
                {
                    Remove(entity);
                    break;
                }

                if (collision == CollisionKind.Block)
                {
                    // Stops the move at the first blocking hit, e.g. distance 10 with a blocker 4
                    // away from a vertex translates by 4.
                    meters = obstacleDistance;
                    break;
                }

                // else pass -> ignore
            }

            // The translated geometry is stored, unless the move removed the entity, so a second
            // move continues from where this one ended.
            var moved = GeometryFactory.TranslateGeometry(geometry, bearing: bearing, distanceMeters: meters);
            if (_entities.ContainsKey(entity.ID))
                _entities[entity.ID] = (values.Item1, moved);
            return moved;
        }

        /// <summary>
        /// Rotates an entity (actually the geometry) in a cartesian environment
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <param name="angle">The angle to rotate</param>
        /// <returns>The new geometry after translation</returns>
        public Geometry Rotate(TEntity entity, double angle)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Same inclusive check as Move, so an angle of 360 is accepted.
            if (angle is < 0 or > 360)
                throw new ArgumentException("The bearing is out of value range [0,360)");

            if (!_entities.TryGetValue(entity.ID, out var values))
            {
                throw new ArgumentException($"The entity with id '{entity.ID}' is not part of the environment");
            }

            var geometry = values.Item2;
            // Rotates about the centroid, so the shape turns in place; like Move, the rotated
            // geometry is stored.
            var rotated = GeometryFactory.RotateGeometry(angle, geometry, geometry.Centroid);
            _entities[entity.ID] = (values.Item1, rotated);
            return rotated;
        }

        /// <summary>
        /// Explore an exploration view with a cartesian environment
        /// </summary>
        /// <param name="explorationArea">The exploration view</param>
        /// <returns>A list of entities caused by your exploration view</returns>
        public IEnumerable<TEntity> Explore(ExplorationView explorationArea)
        {
            if (explorationArea is null)
            {
                throw new ArgumentNullException(nameof(explorationArea));
            }

            // Only cone, trapezoid and ray views map to geometry; any other view type throws
            // before any entity is checked.
            Geometry intersectionGeometry = explorationArea switch
            {
                ConeExplorationView cone => GeometryFactory.CreateCone(cone),
                TrapezoidExploration trapezoid => GeometryFactory.CreateBox(trapezoid),
                RayExplorationView ray => GeometryFactory.CreateRay(ray),
                _ => throw new ArgumentException($"Exploration view '{explorationArea.GetType().Name}' is not supported")
            };

            foreach (var (entity, geometry) in _entities.Values)
            {
                // Any touch or overlap counts, so an entity only partly inside the view is still
                // returned.
                if (geometry.Intersects(intersectionGeometry))
                    yield return entity;
            }
        }

        private IEnumerable<(TEntity, double)> IntersectionsWithLineString(TEntity entity, 
            Coordinate coordinate, 
            double distance,
            double bearing)
        {
            // create line based on distance and bearing 
            var targetX = PositionHelper.CalculateTargetByBearingAndDistance(coordinate.X, coordinate.Y, bearing, distance,
                out var targetY);

            var movementVector = new LineString(new[]
            {
                coordinate,
                new Coordinate(targetX, targetY)
            });

            var sourceX = coordinate.X;
            var sourceY = coordinate.Y;

            foreach (var keyValuePair in _entities)
            {
                // Skips the moving entity so its own boundary never counts as an obstacle.
                if (keyValuePair.Key == entity.ID)
                    continue;

                (var existingEntity, var geo) = keyValuePair.Value;
                // A ray that only touches the obstacle at its own start point moves away from it.
                if (geo.Intersection(movementVector).EqualsExact(movementVector.StartPoint))
                    continue;

                // Tests against the boundary, so a ray that starts and ends inside a polygon
                // crosses nothing and yields no hit from this step.
                var existingGeometry = GeometryFactory.GetBoundaryGeometry(geo);
                
                // narrow down to boundary intersections
                var intersection = existingGeometry.Intersection(movementVector);
                
                // do they have a point at all?
                if (!intersection.IsEmpty)
                {
                    if (intersection is Point point)
                    {
                        // calculate the distance
                        var intersectionDistance = _distance.Distance(sourceX, sourceY, point.X, point.Y);
                        yield return (existingEntity, intersectionDistance);
                    }
                    else if (intersection is MultiPoint multiPoint)
                    {
                        // iterate each point
                        foreach (var crossing in multiPoint.Geometries.OfType<Point>())
                        {
                            // calculate the distance
                            var intersectionDistance = _distance.Distance(sourceX, sourceY, crossing.X, crossing.Y);
                            yield return (existingEntity, intersectionDistance);
                        }
                    }

                    // can jump over the entire polygon (only possible with geometries (e.g. Polygon)
                    if (geo is Polygon && geo.Contains(movementVector.EndPoint))
                    {
                        yield return (existingEntity, distance);
                    }
                }
            }
        }

        private readonly IDictionary<Guid, (TEntity, Geometry)> _entities;
        /// <summary>
        /// Straight-line distance between points, used as the move length for each hit.
        /// </summary>
        private readonly Euclidean _distance;
    }
}
