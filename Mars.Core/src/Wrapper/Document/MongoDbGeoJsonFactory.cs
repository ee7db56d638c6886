/*
 * Converts geometries between NetTopologySuite and the MongoDB driver's 2D GeoJSON object model,
 * in both directions. CreateGeoJsonGeometry picks a writer by the runtime type of the geometry,
 * and CreateGeometry picks a reader by the GeoJSON type. Geometry collections recurse back through
 * these two entry points for each member. Only X and Y are copied, so any Z or M values are
 * dropped on the way out. The class is static and keeps no state, so calls can come in any order.
 */
using MongoDB.Driver.GeoJsonObjectModel;
using System;
using System.Linq;
using NetTopologySuite.Geometries;
using Mars.Common;

namespace Mars.Core.Data.Wrapper.Document
{
    /// <summary>
    /// Converter for geometry objects to handle MongoDB spatial data structures.
    /// </summary>
    internal static class MongoDbGeoJsonFactory
	{
		public static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonGeometry(Geometry geometry)
		{
			// Case order matters because the NetTopologySuite multi types derive from
			// GeometryCollection and LinearRing derives from LineString. Each subclass must be
			// tested before its base, or it would be caught by the more general case.
			switch (geometry)
			{
			case MultiLineString multilinestring:
				return CreateGeoJsonMultiLineString(multilinestring);
			case MultiPoint multipoint:
				return CreateGeoJsonMultiPoint(multipoint);
			case MultiPolygon multipolygon:
				return CreateGeoJsonMultiPolygon(multipolygon);
			case GeometryCollection collection:
				// Each member is converted by a recursive call, so nested collections and mixed
				// member types are handled. An unsupported member throws from inside the
				// recursion.
				return GeoJson.GeometryCollection(collection.Geometries.Select(CreateGeoJsonGeometry).ToArray());
			case LinearRing linearring:
				return CreateGeoJsonLinearRing(linearring);
			case LineString linestring:
				return CreateGeoJsonLineString(linestring);
			case Point point:
				return CreateGeoJsonPoint(point);
			case Polygon polygon:
				return CreateGeoJsonPolygon(polygon);
			default:
				throw new ArgumentException($"Geometry of type '{geometry.OgcGeometryType }' is not supported in MongoDB");
			}
		}

        public static Geometry CreateGeometry(GeoJsonGeometry<GeoJson2DCoordinates> geometry)
        {
            // The collection case is tested first, and its members come back through this method.
            switch (geometry)
            {
                case GeoJsonGeometryCollection<GeoJson2DCoordinates> col:
                    return CreateGeometryCollection(col);
                // A line string whose first and last positions are equal is read back as a
                // LinearRing; this restores rings written by CreateGeoJsonLinearRing. An open line
                // string of any length, and a closed one too short for a ring, stays a plain line string.
                case GeoJsonLineString<GeoJson2DCoordinates> ls when ls.Coordinates?.Positions?.Count >= 4:
                    // Compares only the first and last positions. A closed five-position string
                    // such as (0,0),(1,0),(1,1),(0,1),(0,0) becomes a LinearRing.
                    if (ls.Coordinates.Positions.First().Equals(ls.Coordinates.Positions.Last()))
                    {
                        return CreateLinearRing(ls);
                    }
                    else
                    {
                        return CreateLineString(ls);
                    }
                // Catches line strings with fewer than four positions or null coordinates, which
                // cannot be rings.
                case GeoJsonLineString<GeoJson2DCoordinates> shortLineString:
                    return CreateLineString(shortLineString);
                case GeoJsonMultiLineString<GeoJson2DCoordinates> mls:
                    return CreateMultiLineString(mls);
                case GeoJsonMultiPoint<GeoJson2DCoordinates> mp:
                    return CreateMultiPoint(mp);
                case GeoJsonMultiPolygon<GeoJson2DCoordinates> mpoly:
                    return CreateMultiPolygon(mpoly);
                case GeoJsonPoint<GeoJson2DCoordinates> p:
                    return CreatePoint(p);
                case GeoJsonPolygon<GeoJson2DCoordinates> poly:
                    return CreatePolygon(poly);
                default:
                    // Reached for any GeoJSON geometry type not listed above, including a null
                    // argument.
                    throw new ArgumentOutOfRangeException(nameof(geometry));
            }
        }

        private static GeometryCollection CreateGeometryCollection(
            GeoJsonGeometryCollection<GeoJson2DCoordinates> geoJsonGeometryCollection)
        {
            return new GeometryCollection(geoJsonGeometryCollection.Geometries.Select(CreateGeometry).ToArray());
        }

        /// <summary>
        /// GeoJSON has no ring type, so the ring is written as a line string. The ring coordinates
        /// type can be passed to GeoJsonLineString because it is a line string coordinates type.
        /// </summary>
        private static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonLinearRing(LinearRing linearRing)
		{
			var positions = linearRing.CoordinateEnumerable()
				.Select(coordinate => new GeoJson2DCoordinates(coordinate.X, coordinate.Y)).ToArray();
			var coordinates = GeoJson.LinearRingCoordinates(positions);
			return new GeoJsonLineString<GeoJson2DCoordinates>(coordinates);
		}

		private static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonLineString(
            LineString lineString)
		{
			var positions = lineString.CoordinateEnumerable()
				.Select(coordinate => new GeoJson2DCoordinates(coordinate.X, coordinate.Y)).ToArray();
			// Open and closed line strings alike are stored as plain GeoJSON line strings here.
			// Only CreateGeometry's position check can tell a closed one apart when reading back.
			return GeoJson.LineString(positions);
		}

        public static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonPolygon(Polygon polygon)
        {
            // The shell becomes the exterior ring and each interior ring a hole.
            var positions = polygon.ExteriorRing.CoordinateEnumerable()
                .Select(coordinate => new GeoJson2DCoordinates(coordinate.X, coordinate.Y)).ToArray();

            var coordinates = GeoJson.LinearRingCoordinates(positions);

            // The hole sequence is passed lazily and holds one entry per interior ring. A polygon
            // without interior rings yields an empty hole list.
            return new GeoJsonPolygon<GeoJson2DCoordinates>(
                new GeoJsonPolygonCoordinates<GeoJson2DCoordinates>(
                    exterior: coordinates, holes: polygon.InteriorRings.Select(ring => GeoJson.LinearRingCoordinates(
                        ring.Coordinates.Select(coordinate => new GeoJson2DCoordinates(coordinate.X, coordinate.Y)).ToArray()))));
        }

        /// <summary>
        /// Member polygons go through CreateGeoJsonPolygon, so shells and holes are converted the
        /// same way as standalone polygons.
        /// </summary>
        private static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonMultiPolygon(
            MultiPolygon multiPolygon)
        {
            // Each member polygon becomes one GeoJSON polygon with its shell and holes.
            var polygons = multiPolygon.OfType<Polygon>().Select(geometry =>
                ((GeoJsonPolygon<GeoJson2DCoordinates>)CreateGeoJsonPolygon(geometry)).Coordinates);

            return GeoJson.MultiPolygon(polygons.ToArray());
        }

        private static GeoJsonPoint<GeoJson2DCoordinates> CreateGeoJsonPoint(
			Point point)
		{
			return GeoJson.Point(new GeoJson2DCoordinates(point.X, point.Y));
		}

        private static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonMultiPoint(
            MultiPoint multiPoint)
        {
            // Each member point gives one position.
            var positions = multiPoint.Geometries.OfType<Point>()
                .Select(p => new GeoJson2DCoordinates(p.X, p.Y));
            return new GeoJsonMultiPoint<GeoJson2DCoordinates>(new GeoJsonMultiPointCoordinates<GeoJson2DCoordinates>(positions));
        }

        private static GeoJsonGeometry<GeoJson2DCoordinates> CreateGeoJsonMultiLineString(
            MultiLineString multiLineString)
        {
            // LinearRing members pass the LineString filter as subclasses, but they are written as
            // plain line string coordinates. Reading back gives ordinary LineStrings through
            // CreateMultiLineString.
            var lineStrings = multiLineString.Geometries.OfType<LineString>().Select(lineString =>
            {
                var positions = lineString.CoordinateEnumerable().Select(coordinate => new GeoJson2DCoordinates(coordinate.X, coordinate.Y));
                return new GeoJsonLineStringCoordinates<GeoJson2DCoordinates>(positions);
            });
            
            return new GeoJsonMultiLineString<GeoJson2DCoordinates>(
                new GeoJsonMultiLineStringCoordinates<GeoJson2DCoordinates>(lineStrings));
        }

        /// <summary>
        /// Used only when CreateGeometry has found at least four positions with equal ends, so the
        /// ring being built is closed.
        /// </summary>
        private static LinearRing CreateLinearRing(GeoJsonLineString<GeoJson2DCoordinates> linearRing)
        {
            return new LinearRing(linearRing.Coordinates.Positions
                .Select(externalCoordinate => new Coordinate(externalCoordinate.X, externalCoordinate.Y)).ToArray());
        }

        private static LineString CreateLineString(GeoJsonLineString<GeoJson2DCoordinates> lineString)
        {
            return CreateLineString(lineString.Coordinates);
        }

        /// <summary>
        /// This overload lets CreateMultiLineString pass each member's coordinates directly as a
        /// method group.
        /// </summary>
        private static LineString CreateLineString(GeoJsonLineStringCoordinates<GeoJson2DCoordinates> lineString)
        {
            return new LineString(lineString.Positions.Select(externalCoordinate =>
                    new Coordinate(externalCoordinate.X, externalCoordinate.Y))
                .ToArray());
        }

        /// <summary>
        /// Also used by CreateMultiPolygon, whose members are polygon coordinates rather than
        /// GeoJsonPolygon objects.
        /// </summary>
        private static Polygon CreatePolygon(GeoJsonPolygon<GeoJson2DCoordinates> geoJsonPolygon)
        {
            return CreatePolygon(geoJsonPolygon.Coordinates);
        }

        private static Polygon CreatePolygon(GeoJsonPolygonCoordinates<GeoJson2DCoordinates> geoJsonPolygon)
        {
            // The closing position of the exterior ring is kept, so the LinearRing stays closed.
            var polygon = new Polygon(
                new LinearRing(
                    geoJsonPolygon.Exterior.Positions
                    .Select(externalCoordinate => new Coordinate(externalCoordinate.X, externalCoordinate.Y))
                        .ToArray()));

            // Each hole is built as a separate polygon rather than as an interior ring of the
            // shell. The holes are then cut out below.
            var holes = geoJsonPolygon.Holes
                .Select(holeRing => new Polygon(
                    new LinearRing(
                        holeRing
                        .Positions.Select(externalCoordinate =>
                            new Coordinate(externalCoordinate.X, externalCoordinate.Y))
                            .ToArray())));

            // With no holes, Aggregate returns the shell polygon unchanged. Otherwise each hole is
            // removed by a geometric difference. For example, a shell from (0,0) to (10,10) minus
            // a hole from (2,2) to (4,4) gives one polygon with one interior ring. Each difference
            // result must be a single Polygon for the cast to succeed.
            return holes.Aggregate(polygon,
                (current, hole) => (Polygon)current.Difference(hole));
        }

        private static MultiPolygon CreateMultiPolygon(
            GeoJsonMultiPolygon<GeoJson2DCoordinates> geoJsonMultiPolygon)
        {
            // Each member polygon is read through CreatePolygon, so its holes are cut out in the
            // same way.
            var polygons = geoJsonMultiPolygon.Coordinates.Polygons.Select(CreatePolygon);
            return new MultiPolygon(polygons.ToArray());
        }

        private static MultiPoint CreateMultiPoint(
            GeoJsonMultiPoint<GeoJson2DCoordinates> geoJsonMultiPoint)
        {
            // Positions map one to one onto points, keeping their order.
            var geometries = geoJsonMultiPoint.Coordinates.Positions.Select(externalCoordinates =>
                new Point(externalCoordinates.X, externalCoordinates.Y));
            return new MultiPoint(geometries.ToArray());
        }

        private static Point CreatePoint(
            GeoJsonPoint<GeoJson2DCoordinates> geoJsonPoint)
        {
            return new Point(geoJsonPoint.Coordinates.X, geoJsonPoint.Coordinates.Y);
        }

        private static MultiLineString CreateMultiLineString(
            GeoJsonMultiLineString<GeoJson2DCoordinates> geoJsonMultiLineString)
        {
            // Each line string's coordinates become a LineString. Closed members are not turned
            // back into rings here, unlike in CreateGeometry.
            var geometries = geoJsonMultiLineString.Coordinates.LineStrings.Select(CreateLineString);

            return new MultiLineString(geometries.ToArray());
        }
    }
}
