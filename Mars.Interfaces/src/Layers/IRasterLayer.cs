using System.Collections.Generic;
using Mars.Interfaces.Environments;

namespace Mars.Interfaces.Layers
{
	/// <summary>
	/// A layer of grid cells with one value each.
	/// </summary>
	public interface IRasterLayer : ILayer
	{
		BoundingBox Extent { get; }

		double CellWidth { get; }

		double CellHeight { get; }

		/// <summary>
		/// The cell values row by row.
		/// </summary>
		IEnumerable<double> SerializeValueCells();
	}
}
