// Stand-in for a MongoDB server, for tests only: query filters and projections over in-memory documents,
// with geometries evaluated by NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Distance;

namespace MongoStub
{
	/// <summary>
	/// Equality on (dotted) fields, $geoWithin ($polygon, $geometry), $geoIntersects ($geometry) and
	/// $nearSphere with $maxDistance (radians for [x, y], metres for $geometry), the latter sorting by distance.
	/// </summary>
	internal static class Matcher
	{
		private const double EarthRadiusMetres = 6378100;
		private static readonly GeometryFactory Factory = new GeometryFactory();

		/// <summary>The documents that match the filter, nearest first when it holds a $nearSphere.</summary>
		public static List<BsonDocument> Select(IEnumerable<BsonDocument> documents, BsonDocument filter)
		{
			var hits = new List<(BsonDocument Document, double Distance)>();
			var near = false;
			foreach (var document in documents)
			{
				double? distance = null;
				if (filter.All(e => Matches(document, e, ref distance))) hits.Add((document, distance ?? 0));
				near |= distance.HasValue;
			}

			return (near ? hits.OrderBy(h => h.Distance) : (IEnumerable<(BsonDocument Document, double)>) hits)
				.Select(h => h.Document).ToList();
		}

		private static bool Matches(BsonDocument document, BsonElement condition, ref double? distance)
		{
			// Top-level operators such as $and or $or throw here, unlike MongoDB, which evaluates
			// them.
			if (condition.Name.StartsWith("$")) throw new NotSupportedException($"unknown top level operator: {condition.Name}");
			var value = Lookup(document, condition.Name);
			if (!(condition.Value is BsonDocument operators && operators.ElementCount > 0 &&
			      operators.GetElement(0).Name.StartsWith("$")))
			{
				if (condition.Value.IsBsonNull) return value == null || value.IsBsonNull;
				return value != null && (Equal(value, condition.Value) ||
				                         value is BsonArray array && array.Any(v => Equal(v, condition.Value)));
			}

			var geometry = value is BsonDocument geoJson ? ToGeometry(geoJson) : null;
			foreach (var op in operators)
			{
				switch (op.Name)
				{
					case "$geoWithin":
						var shape = op.Value.AsBsonDocument;
						var area = shape.Contains("$polygon")
							? Factory.CreatePolygon(Ring(shape["$polygon"].AsBsonArray))
							: ToGeometry(shape["$geometry"].AsBsonDocument);
						if (geometry == null || !area.Covers(geometry)) return false;
						break;
					case "$geoIntersects":
						if (geometry == null || !ToGeometry(op.Value["$geometry"].AsBsonDocument).Intersects(geometry)) return false;
						break;
					case "$nearSphere":
						if (geometry == null) return false;
						var inMetres = op.Value.IsBsonDocument;
						var centre = inMetres
							? Coordinate(op.Value["$geometry"]["coordinates"].AsBsonArray)
							: Coordinate(op.Value.AsBsonArray);
						var max = inMetres && op.Value.AsBsonDocument.Contains("$maxDistance")
							? op.Value["$maxDistance"]
							: operators.GetValue("$maxDistance", BsonNull.Value);
						var d = SphereAngle(centre, geometry) * (inMetres ? EarthRadiusMetres : 1);
						if (!max.IsBsonNull && d > max.ToDouble()) return false;
						distance = d;
						break;
					case "$maxDistance":
						break; // read together with $nearSphere
					default:
						// Any operator other than the ones listed, such as $gt or $in, throws
						// here, whereas MongoDB supports them.
						throw new NotSupportedException($"unknown operator: {op.Name}");
				}
			}

			return true;
		}

		private static BsonValue Lookup(BsonDocument document, string path)
		{
			BsonValue value = document;
			foreach (var part in path.Split('.'))
			{
				if (!(value is BsonDocument inner) || !inner.TryGetValue(part, out value)) return null;
			}

			return value;
		}

		private static bool Equal(BsonValue a, BsonValue b) =>
			a.IsNumeric && b.IsNumeric ? a.ToDouble() == b.ToDouble() : a.Equals(b);

		/// <summary>Central angle in radians between the point and the nearest point of the geometry (0 inside it).</summary>
		private static double SphereAngle(Coordinate centre, Geometry geometry)
		{
			var point = Factory.CreatePoint(centre);
			var nearest = geometry is Point p ? p.Coordinate
				: geometry.Covers(point) ? centre
				: DistanceOp.NearestPoints(geometry, point)[0];
			double Rad(double degrees) => degrees * Math.PI / 180;
			var dLat = Rad(nearest.Y - centre.Y);
			var dLon = Rad(nearest.X - centre.X);
			var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
			        Math.Cos(Rad(centre.Y)) * Math.Cos(Rad(nearest.Y)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			return 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
		}

		/// <summary>GeoJSON (Point, LineString, Polygon, their Multi forms, GeometryCollection) to an NTS geometry.</summary>
		private static Geometry ToGeometry(BsonDocument geoJson)
		{
			var type = geoJson.GetValue("type", BsonNull.Value);
			if (!type.IsString) return null;
			if (type.AsString == "GeometryCollection")
				return Factory.CreateGeometryCollection(geoJson["geometries"].AsBsonArray
					.Select(g => ToGeometry(g.AsBsonDocument)).ToArray());

			var c = geoJson["coordinates"].AsBsonArray;
			switch (type.AsString)
			{
				case "Point": return Factory.CreatePoint(Coordinate(c));
				case "LineString": return Factory.CreateLineString(Coordinates(c));
				case "Polygon": return Polygon(c);
				case "MultiPoint": return Factory.CreateMultiPointFromCoords(Coordinates(c));
				case "MultiLineString":
					return Factory.CreateMultiLineString(c.Select(l => Factory.CreateLineString(Coordinates(l.AsBsonArray))).ToArray());
				case "MultiPolygon": return Factory.CreateMultiPolygon(c.Select(p => Polygon(p.AsBsonArray)).ToArray());
				default: throw new NotSupportedException($"unknown GeoJSON type: {type}");
			}
		}

		private static Polygon Polygon(BsonArray rings) =>
			Factory.CreatePolygon(Ring(rings[0].AsBsonArray), rings.Skip(1).Select(r => Ring(r.AsBsonArray)).ToArray());

		private static LinearRing Ring(BsonArray positions)
		{
			var coordinates = Coordinates(positions).ToList();
			if (!coordinates[0].Equals2D(coordinates[^1])) coordinates.Add(coordinates[0].Copy());
			return Factory.CreateLinearRing(coordinates.ToArray());
		}

		private static Coordinate[] Coordinates(BsonArray positions) =>
			positions.Select(p => Coordinate(p.AsBsonArray)).ToArray();

		private static Coordinate Coordinate(BsonArray position) =>
			new Coordinate(position[0].ToDouble(), position[1].ToDouble());

		/// <summary>Inclusion ({a: 1}) or exclusion ({a: 0}) of top-level fields; _id stays unless excluded.</summary>
		public static BsonDocument Project(BsonDocument document, BsonDocument projection)
		{
			// Dotted paths are only looked up as whole top-level names here, unlike MongoDB, which
			// projects nested fields. If a projection mixes 1 and 0 values it is applied as an
			// inclusion, where MongoDB rejects it.
			if (projection == null || projection.ElementCount == 0) return document;
			var keepId = projection.GetValue("_id", true).ToBoolean();
			var fields = projection.Where(e => e.Name != "_id").ToList();
			BsonDocument result;
			if (fields.Any(e => e.Value.ToBoolean()))
			{
				result = new BsonDocument();
				if (keepId && document.Contains("_id")) result.Add("_id", document["_id"]);
				foreach (var field in fields.Where(f => document.Contains(f.Name))) result.Add(field.Name, document[field.Name]);
				return result;
			}

			result = document.DeepClone().AsBsonDocument;
			foreach (var field in fields) result.Remove(field.Name);
			if (!keepId) result.Remove("_id");
			return result;
		}
	}
}
