using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// One band of a raster: a matrix of cell values with its extent and statistics.
	/// </summary>
	public class RasterBandData : IDomainData
	{
		public InputConfiguration InputConfiguration { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public double CellWidth { get; set; }

		public double CellHeight { get; set; }

		public double? NoDataValue { get; set; }

		/// <summary>
		/// Cell values indexed [column, row], row 0 at the bottom.
		/// </summary>
		public double[,] Matrix { get; set; }

		public BoundingBox Box { get; set; }

		public double? Minimum { get; set; }

		public double? Maximum { get; set; }

		public double? Mean { get; set; }

		/// <summary>
		/// The number of cells holding data.
		/// </summary>
		public long Count { get; set; }
	}
}
