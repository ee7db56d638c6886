using System;

namespace Mars.Numerics.Distances
{
	/// <summary>
	/// Straight-line distance in the plane.
	/// </summary>
	public class Euclidean
	{
		public double Distance(double x1, double y1, double x2, double y2)
		{
			var dx = x2 - x1;
			var dy = y2 - y1;
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}
}
