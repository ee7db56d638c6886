using System.Collections.Generic;
using Mars.Interfaces.Environments;
using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// The k keys nearest to a position, nearest first.
	/// </summary>
	public interface INearestOperation
	{
		IEnumerable<int> Nearest(Position source, int k);
	}

	/// <summary>
	/// The keys within a radius in metres of a position.
	/// </summary>
	public interface ICircleQueryOperation
	{
		IEnumerable<int> Circle(Position source, double radius);
	}

	/// <summary>
	/// The keys whose geometry lies within a polygon.
	/// </summary>
	public interface IWithinOperation
	{
		IEnumerable<int> Within(Polygon polygon);
	}

	/// <summary>
	/// The keys whose geometry lies within a rectangle.
	/// </summary>
	public interface IWindowQueryOperation
	{
		IEnumerable<int> Window(Position lowerLeft, Position upperRight);
	}

	/// <summary>
	/// The keys whose geometry intersects a geometry.
	/// </summary>
	public interface IIntersectionOperation
	{
		IEnumerable<int> Intersects(Geometry geometry);
	}
}
