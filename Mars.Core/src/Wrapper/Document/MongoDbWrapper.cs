/*
 * Keeps one GeoJSON geometry per integer key in a MongoDB collection named after the source
 * identifier plus "_runtime", and answers spatial queries with the matching keys. The constructor
 * drops that collection and builds a 2dsphere index, so every instance starts empty; Clear repeats
 * both steps. Insert and Update write documents, and Remove, Contains and the scans work by key.
 * The collection is fetched from the connection on every access. Within, Window, Circle and the
 * scans return finished lists, while Intersects streams keys as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.GeoJsonObjectModel;
using NetTopologySuite.Geometries;
using Mars.Common;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;

namespace Mars.Core.Data.Wrapper.Document
{
	/// <summary>
	/// A mongoDB adaptor for an ISpatialIndex containing GeoData. This class saves all data in it's origin WGS84 coodinate-system geometries
	/// and indices to do queries inside a MongoDB. The thrown exception are ArgumentException
	/// </summary>
	public class MongoDbWrapper : AbstractOperationWrapper, ICircleQueryOperation, IWithinOperation, IWindowQueryOperation, IIntersectionOperation
	{
		/// <summary>
		/// The driver fills the empty ObjectId Id on insert, and the 2dsphere index covers the
		/// "geometry" field.
		/// </summary>
		private class MongoSpatialObject
		{
			[BsonId]
			public ObjectId Id { get; set; }

			[BsonElement("key")]
			public int Key { get; set; }

			[BsonElement("geometry")]
			public GeoJsonGeometry<GeoJson2DCoordinates> Geometry { get; set; }
		}
		
		private IMongoConnection _mongoConnection;

		/// <summary>
		/// Runtime name of the spatial collection containing all spatial data
		/// </summary>
		private readonly string _runtimeSource;

		public MongoDbWrapper(IMongoConnection mongoConnection, string sourceIdentifier)
		{
			if (string.IsNullOrEmpty(sourceIdentifier))
				throw new ArgumentException("The source identifier cannot be null or empty");
			
			_mongoConnection = mongoConnection ?? throw new ArgumentNullException(nameof(mongoConnection));
			_runtimeSource = sourceIdentifier + "_runtime";
			
			// Anything left in a collection of this name is discarded before the index is created
			// on the now empty collection.
			_mongoConnection.DropCollection(_runtimeSource);

			//Creating indexes
			IndexKeysDefinitionBuilder<MongoSpatialObject> indexBuilder = Builders<MongoSpatialObject>.IndexKeys;
			var locationIndex = indexBuilder.Geo2DSphere(o => o.Geometry);
			SpatialCollection.Indexes.CreateOne(new CreateIndexModel<MongoSpatialObject>(locationIndex));
		}

		private IMongoCollection<MongoSpatialObject> SpatialCollection => _mongoConnection.GetCollection<MongoSpatialObject>(_runtimeSource);

		/// <summary>
		/// The base class sees every insert, but only IGeometryData gets a document. Keys are not
		/// checked, so inserting a key twice stores two documents.
		/// </summary>
		public override void Insert(int key, IDomainData data)
		{
			base.Insert(key, data);
            if (data is IGeometryData geometryData)
            {
                MongoSpatialObject spatialObject = new MongoSpatialObject
                {
                    Key = key,
                    Geometry = MongoDbGeoJsonFactory.CreateGeoJsonGeometry(geometryData.Geometry)
                };

                SpatialCollection.InsertOne(spatialObject);
            }
		}

		public override void Remove(int key)
		{
			// DeleteMany removes every document with the key, including duplicates from repeated
			// inserts.
			SpatialCollection.DeleteMany(o => o.Key == key);
		}

		public override bool Contains(int key)
		{
			return SpatialCollection.Find(o => o.Key == key).Any();
		}

		public override void Update(int key, IDomainData data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// This check runs before Remove, so a rejected update leaves the stored geometry in
			// place.
			if (!(data is IGeometryData geometryData))
			{
				throw new ArgumentException("data has to be of type IGeometryData right now.");
			}			
			
			
			// The update is a delete followed by an insert, not a single replace.
			Remove(key);
			MongoSpatialObject spatialObject = new MongoSpatialObject
			{
				Key = key,
				Geometry = MongoDbGeoJsonFactory.CreateGeoJsonGeometry(geometryData.Geometry)
			};
			SpatialCollection.InsertOne(spatialObject);
		}

		public IEnumerable<int> Within(Polygon polygon)
		{
			// Coordinates are copied into an n×2 array, with X in the first column and Y in the
			// second, in the order the helper enumerates them.
			var coordinateArrayPoly = new double[polygon.NumPoints, 2];
			var pointCounter = 0;
			foreach (var coordinate in PositionHelper.CoordinateEnumerable(polygon))
			{
				coordinateArrayPoly[pointCounter, 0] = coordinate.X;
				coordinateArrayPoly[pointCounter, 1] = coordinate.Y;
				pointCounter++;
			}

			FilterDefinition<MongoSpatialObject> filter = Builders<MongoSpatialObject>.Filter.GeoWithinPolygon(o => o.Geometry, coordinateArrayPoly);
			return SpatialCollection.Find(filter)
			                        .Project(o => o.Key).ToList();
		}

		/// <summary>
		/// Because this is an iterator, none of the body runs until the caller starts enumerating.
		/// That includes the null check.
		/// </summary>
		public IEnumerable<int> Intersects(Geometry geometry)
		{
			if (geometry == null)
				throw new ArgumentNullException(nameof(geometry));

			// An empty geometry yields no keys and sends no query.
			if (geometry.IsEmpty)
				yield break;

			GeoJsonGeometry<GeoJson2DCoordinates> mongoJsonGeometry = MongoDbGeoJsonFactory.CreateGeoJsonGeometry(geometry);
			FilterDefinition<MongoSpatialObject> filter = Builders<MongoSpatialObject>.Filter.GeoIntersects(o => o.Geometry, mongoJsonGeometry);
			using IAsyncCursor<int> cursor = SpatialCollection.Find(filter)
				.Project(o => o.Key).ToCursor();

			// Results are streamed batch by batch; the caller's enumeration drives the cursor, and
			// ending or leaving it disposes the cursor.
			while (cursor.MoveNext())
			{
				foreach (int key in cursor.Current)
					yield return key;
			}
		}

		public IEnumerable<int> Window(Position lowerLeft, Position upperRight)
		{
			if (lowerLeft == null)
				throw new ArgumentNullException(nameof(lowerLeft));

			if (upperRight == null)
				throw new ArgumentNullException(nameof(upperRight));

			// Widens the box by 1E-10 on each side so geometries lying exactly on the edge still
			// count as within. The caller's Position objects are left as they are.
			lowerLeft = Position.CreatePosition(lowerLeft.X - 1E-10, lowerLeft.Y - 1E-10);
			upperRight = Position.CreatePosition(upperRight.X + 1E-10, upperRight.Y + 1E-10);
			// The ring runs lower-left, upper-left, upper-right, lower-right and back to
			// lower-left to close it. With corners (10, 50) and (11, 51), the box spans 10 − 1E-10
			// to 11 + 1E-10 in X.
			var boundingBox = new Polygon(new LinearRing(new []
			{
				 PositionHelper.ToCoordinate(lowerLeft),
				 new Coordinate(lowerLeft.X, upperRight.Y),
				 PositionHelper.ToCoordinate(upperRight),
				 new Coordinate(upperRight.X, lowerLeft.Y),
				 PositionHelper.ToCoordinate(lowerLeft)
			}));
			
			FilterDefinition<MongoSpatialObject> filter = Builders<MongoSpatialObject>.Filter.GeoWithin(o => o.Geometry, MongoDbGeoJsonFactory.CreateGeoJsonPolygon(boundingBox));
			return SpatialCollection.Find(filter)
			                        .Project(o => o.Key).ToList();
		}

		public IEnumerable<int> Circle(Position source, double radius)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			if (radius < 0)
				throw new ArgumentException("The radius cannot be negative", nameof(radius));

			// Meters to radians on the earth's sphere
			double dRadius = 1.5678502891116e-07 * radius;
			// For 1000 m, dRadius is about 1.568e-4 radians. NearSphere also returns the keys
			// sorted from nearest to farthest.
			FilterDefinition<MongoSpatialObject> filter = Builders<MongoSpatialObject>.Filter.NearSphere(o => o.Geometry, source.X, source.Y, dRadius);
			return SpatialCollection.Find(filter)
			                        .Project(o => o.Key).ToList();
		}

		/// <summary>
		/// Drops the whole collection, including its index, and creates the index again.
		/// </summary>
		public override void Clear()
		{
			// The index is rebuilt because dropping the collection removes it, and MongoDB's
			// NearSphere queries need a geospatial index.
			_mongoConnection.DropCollection(_runtimeSource);
			SpatialCollection.Indexes.CreateOne(new CreateIndexModel<MongoSpatialObject>(
				Builders<MongoSpatialObject>.IndexKeys.Geo2DSphere(o => o.Geometry)));
		}

		public override IEnumerable<IDomainData> ScanGeometries()
		{
			FilterDefinition<MongoSpatialObject>  filter = Builders<MongoSpatialObject>.Filter.Empty;
			// All documents are loaded into memory here. The conversion back to geometries runs
			// lazily when the result is enumerated.
			List<MongoSpatialObject> documents = SpatialCollection.Find(filter).ToList();
			return documents.Select(o =>
			{
					var mongoGeometry = MongoDbGeoJsonFactory.CreateGeometry(o.Geometry);
					return new GeometryData(o.Key, mongoGeometry);
				});
		}

		public override IEnumerable<int> ScanKeys()
		{
			FilterDefinition<MongoSpatialObject> filter = Builders<MongoSpatialObject>.Filter.Empty;
			return SpatialCollection.Find(filter)
			                        .Project(o => o.Key).ToList();
		}

		public override ProcessingTargetType PlatformDescriptor =>
			ProcessingTargetType.DataStorage;

		/// <summary>
		/// Only the reference is cleared and the connection itself is not disposed. Any later call
		/// that touches the collection has no connection to use.
		/// </summary>
		public override void Dispose()
		{
			_mongoConnection = null;
		}
	}
}
