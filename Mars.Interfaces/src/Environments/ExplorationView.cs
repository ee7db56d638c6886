namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// An area that an entity looks into, from a source along a bearing up to a distance.
	/// </summary>
	public abstract class ExplorationView
	{
		public Position Source { get; set; }

		public double Bearing { get; set; }

		public double Distance { get; set; }
	}

	/// <summary>
	/// A circular sector opening by <see cref="Angle"/> degrees around the bearing.
	/// </summary>
	public class ConeExplorationView : ExplorationView
	{
		public double Angle { get; set; }
	}

	/// <summary>
	/// A trapezoid with its near edge at the source and its far edge at the distance.
	/// </summary>
	public class TrapezoidExploration : ExplorationView
	{
		public double NearWidth { get; set; }

		public double FarWidth { get; set; }
	}

	/// <summary>
	/// A straight line from the source.
	/// </summary>
	public class RayExplorationView : ExplorationView
	{
	}
}
