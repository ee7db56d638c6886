using System.Collections.Generic;
using Mars.Common;
using Mars.Interfaces.Environments;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace Mars.Components.Environments.Cartesian
{
    /// <summary>
    /// Builds and moves the geometries of the cartesian environment; bearings and angles are in
    /// degrees, clockwise from north.
    /// </summary>
    public static class GeometryFactory
    {
        /// <summary>
        /// The number of segments that approximate the arc of a cone.
        /// </summary>
        private const int ArcSegments = 16;

        public static Geometry TranslateGeometry(Geometry geometry, double bearing, double distanceMeters)
        {
            var dx = PositionHelper.CalculateTargetByBearingAndDistance(0, 0, bearing, distanceMeters, out var dy);
            return AffineTransformation.TranslationInstance(dx, dy).Transform(geometry);
        }

        /// <summary>
        /// Turns the geometry clockwise by <paramref name="angle"/> degrees about the center.
        /// </summary>
        public static Geometry RotateGeometry(double angle, Geometry geometry, Point center)
        {
            return AffineTransformation.RotationInstance(-AngleUtility.ToRadians(angle), center.X, center.Y)
                .Transform(geometry);
        }

        /// <summary>
        /// A circular sector from the source, <see cref="ConeExplorationView.Angle"/> wide around the
        /// bearing and reaching the distance.
        /// </summary>
        public static Polygon CreateCone(ConeExplorationView cone)
        {
            var source = cone.Source.ToCoordinate();
            var coordinates = new List<Coordinate> { source };
            var start = cone.Bearing - cone.Angle / 2;
            for (var i = 0; i <= ArcSegments; i++)
            {
                coordinates.Add(Target(source, start + cone.Angle * i / ArcSegments, cone.Distance));
            }

            coordinates.Add(source);
            return new Polygon(new LinearRing(coordinates.ToArray()));
        }

        /// <summary>
        /// A trapezoid whose near edge (NearWidth) is centred on the source and whose far edge
        /// (FarWidth) lies at the distance along the bearing.
        /// </summary>
        public static Polygon CreateBox(TrapezoidExploration trapezoid)
        {
            var source = trapezoid.Source.ToCoordinate();
            var far = Target(source, trapezoid.Bearing, trapezoid.Distance);
            var left = trapezoid.Bearing - 90;
            var right = trapezoid.Bearing + 90;
            var nearLeft = Target(source, left, trapezoid.NearWidth / 2);
            return new Polygon(new LinearRing(new[]
            {
                nearLeft,
                Target(source, right, trapezoid.NearWidth / 2),
                Target(far, right, trapezoid.FarWidth / 2),
                Target(far, left, trapezoid.FarWidth / 2),
                nearLeft.Copy()
            }));
        }

        public static LineString CreateRay(RayExplorationView ray)
        {
            var source = ray.Source.ToCoordinate();
            return new LineString(new[] { source, Target(source, ray.Bearing, ray.Distance) });
        }

        /// <summary>
        /// The outline of an area, or the geometry itself for points and lines.
        /// </summary>
        public static Geometry GetBoundaryGeometry(Geometry geometry)
        {
            return geometry is IPolygonal ? geometry.Boundary : geometry;
        }

        private static Coordinate Target(Coordinate source, double bearing, double distance)
        {
            var x = PositionHelper.CalculateTargetByBearingAndDistance(source.X, source.Y, bearing, distance, out var y);
            return new Coordinate(x, y);
        }
    }
}
