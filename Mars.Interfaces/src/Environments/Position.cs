namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// A point in a cartesian or geographic space (X = longitude, Y = latitude) with a bearing.
	/// </summary>
	public class Position
	{
		public Position(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }

		public double Y { get; set; }

		public double Longitude => X;

		public double Latitude => Y;

		/// <summary>
		/// Heading in degrees, clockwise from north.
		/// </summary>
		public double Bearing { get; set; }

		public double[] PositionArray => new[] { X, Y };

		public static Position CreatePosition(double x, double y) => new(x, y);

		public static Position CreateGeoPosition(double longitude, double latitude) => new(longitude, latitude);

		public override string ToString() => $"({X}, {Y})";
	}
}
