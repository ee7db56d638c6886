using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// A geometry stored under an integer key.
	/// </summary>
	public class GeometryData : IGeometryData
	{
		public GeometryData(int key, Geometry geometry)
		{
			Key = key;
			Geometry = geometry;
		}

		public int Key { get; }

		public Geometry Geometry { get; }
	}
}
