using System.Collections.Generic;
using Mars.Interfaces.Model;
using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// Marker of one imported record.
	/// </summary>
	public interface IDomainData
	{
	}

	/// <summary>
	/// A record with a geometry.
	/// </summary>
	public interface IGeometryData : IDomainData
	{
		Geometry Geometry { get; }
	}

	/// <summary>
	/// A record of named attributes.
	/// </summary>
	public interface IStructuredData : IDomainData
	{
		IDictionary<string, object> Data { get; }
	}

	/// <summary>
	/// A record of plain text.
	/// </summary>
	public interface IStringData : IDomainData
	{
		string Content { get; }
	}

	/// <summary>
	/// A record of one value.
	/// </summary>
	public interface IValueData : IDomainData
	{
		object Data { get; }
	}

	/// <summary>
	/// A record of attributes with a geometry and the input configuration it was read with.
	/// </summary>
	public interface IStructuredDataGeometry : IStructuredData, IGeometryData
	{
		InputConfiguration InputConfiguration { get; }
	}

	/// <summary>
	/// A feature of the model's data.
	/// </summary>
	public interface IMarsFeature : IStructuredDataGeometry
	{
	}
}
