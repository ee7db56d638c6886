using System;
using System.Collections.Generic;
using Mars.Numerics;
using NetTopologySuite.Geometries;

namespace Mars.Common
{
	/// <summary>
	/// Conversions and calculations between positions, coordinates and geometries.
	/// </summary>
	public static class PositionHelper
	{
		/// <summary>
		/// The cartesian target reached from (x, y) along a bearing (degrees clockwise from north);
		/// returns the target's x and gives its y in <paramref name="targetY"/>.
		/// </summary>
		public static double CalculateTargetByBearingAndDistance(double x, double y, double bearing, double distance,
			out double targetY)
		{
			var radians = bearing * Math.PI / 180;
			targetY = y + distance * Math.Cos(radians);
			return x + distance * Math.Sin(radians);
		}

		/// <summary>
		/// Every coordinate of the geometry in order.
		/// </summary>
		public static IEnumerable<Coordinate> CoordinateEnumerable(this Geometry geometry)
		{
			return geometry.Coordinates;
		}

		public static Coordinate ToCoordinate(this Position position) => new(position.X, position.Y);

		/// <summary>
		/// Great-circle distance in kilometres between two points in degrees.
		/// </summary>
		public static double GetDistanceFromLatLonInKm(double lat1, double lon1, double lat2, double lon2)
		{
			return Distance.Haversine(lon1, lat1, lon2, lat2) / 1000;
		}
	}
}
