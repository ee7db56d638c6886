namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// An axis-aligned rectangle given by its lower-left and upper-right corners.
	/// </summary>
	public class BoundingBox
	{
		public BoundingBox(Position lowerLeft, Position upperRight)
		{
			LowerLeft = lowerLeft;
			UpperRight = upperRight;
		}

		public Position LowerLeft { get; }

		public Position UpperRight { get; }

		public double MinX => LowerLeft.X;

		public double MinY => LowerLeft.Y;

		public double MaxX => UpperRight.X;

		public double MaxY => UpperRight.Y;

		/// <summary>
		/// True when the point lies inside or on the border.
		/// </summary>
		public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
	}
}
