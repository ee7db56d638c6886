using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Model;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// One imported record: its attributes and, where it has one, its geometry.
	/// </summary>
	public class VectorStructuredData : IMarsFeature, IFeature
	{
		public VectorStructuredData()
		{
			Data = new Dictionary<string, object>();
		}

		public InputConfiguration InputConfiguration { get; set; }

		public Geometry Geometry { get; set; }

		public IDictionary<string, object> Data { get; set; }

		/// <summary>
		/// The attributes as a table; reading and writing go to <see cref="Data"/>.
		/// </summary>
		public IAttributesTable Attributes
		{
			get => new AttributesTable(Data);
			set => Data = value?.GetNames().ToDictionary(name => name, name => value[name])
			              ?? new Dictionary<string, object>();
		}

		public Envelope BoundingBox { get; set; }
	}
}
