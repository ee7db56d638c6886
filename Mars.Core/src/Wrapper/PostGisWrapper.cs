/*
 * Stores keyed geometries of one simulation source in a PostGIS table and answers spatial queries
 * on them. Every operation reaches the database through the Connection property. When the
 * connection is closed or broken, that property opens it. On first use it also creates the PostGIS
 * extension, the schema named after the simulation, and a fresh table with an SP-GiST index.
 * Insert and Update write rows holding a key, a ring flag and a geography value; when a type
 * element is given, Insert also fills one column per mapped attribute. The scans, ReadKeys and the
 * spatial queries are lazy iterators that run their SQL only when enumerated, Clear drops the
 * table so the next use rebuilds it, and Dispose releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Mars.Common;
using Mars.Common.Core;
using Mars.Core.Data.Entities;
using Mars.Core.Data.Wrapper.Relational;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Interfaces.Model.Options;
using Npgsql;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace Mars.Core.Data.Wrapper
{
    [SuppressMessage("ReSharper", "ConvertClosureToMethodGroup")]
    public class PostGisWrapper : AbstractOperationWrapper, INearestOperation, ICircleQueryOperation, IWindowQueryOperation, IIntersectionOperation
    {
        static PostGisWrapper()
        {
            // Registers the NetTopologySuite plugin on Npgsql's global type mapper once, before
            // any wrapper is built. This lets Geometry values be bound as parameters and geom
            // columns be read back as Geometry objects, which Insert, Update and the queries rely
            // on.
            NpgsqlConnection.GlobalTypeMapper.UseNetTopologySuite();
        }

        /// <summary>
        /// Set only by the constructor that takes a TypeElement. When it is null, the table has
        /// just the key, is_ring and geom columns, and Insert writes no attributes.
        /// </summary>
        private readonly TypeElement _typeElement;
        /// <summary>
        /// Set by a constructor and cleared by Dispose. All SQL goes through Connection rather than
        /// this field, except the setup helpers, which run only from inside Connection.
        /// </summary>
        private NpgsqlConnection _connection;
        private NpgsqlConnection Connection
        {
            get
            {
                // A connection that was never opened, was closed or broke is opened here. The
                // database setup helper is called on each such reopening, not only the first.
                if (_connection.FullState == System.Data.ConnectionState.Closed ||
                    _connection.FullState == System.Data.ConnectionState.Broken)
                {
                    _connection.Open();
                    PostgresMigrationHelper.SetupDatabase(_connection, "mars");
                }
                // Schema setup runs after opening because it needs a live connection. It stays
                // done until Clear or Dispose resets the flag, and since setup drops the table, a
                // reset means the next call starts with an empty table.
                if (!_schemaSetupFinished)
                {
                    SetupDatamodel();
                }
                return _connection;
            }
        }

        /// <summary>
        /// The run identifier prefix for the PG schema
        /// </summary>
        private readonly string _simulationIdentifier;

        /// <summary>
        /// The target table used for retrieving the geometry data.
        /// </summary>
        private readonly string _sourceTable;
        /// <summary>
        /// Set only by SetupDatamodel after the extension check and the table creation both
        /// succeed, so a failed setup is tried again on the next Connection access.
        /// </summary>
        private bool _schemaSetupFinished;

        /// <summary>
        /// Chains to the options constructor, which validates the arguments and builds the
        /// connection from the element's name. It then keeps the element so its mapped properties
        /// become table columns.
        /// </summary>
        public PostGisWrapper(AbstractEndpointOptions connectionOptions, string simulationIdentifier, TypeElement typeElement) :
            this(connectionOptions, simulationIdentifier, typeElement.Name)
        {
            _typeElement = typeElement;
        }
        
        /// <summary>
        /// Uses a connection supplied by the caller and does none of the checks of the options
        /// constructor. Connection opens it later if it is not open yet.
        /// </summary>
        public PostGisWrapper(NpgsqlConnection connection, string simulationIdentifier, string sourceIdentifier)
        {
            this._connection = connection;
            // Hyphens become underscores because both names are pasted unquoted into SQL as
            // identifiers. For example, "run-1" and "roads-a" give the table run_1.roads_a.
            _simulationIdentifier = simulationIdentifier.Replace("-", "_");
            _sourceTable = $"{_simulationIdentifier}.{sourceIdentifier.Replace("-", "_")}";
        }

        public PostGisWrapper(AbstractEndpointOptions connectionOptions, string simulationIdentifier, string sourceIdentifier)
        {
            if (string.IsNullOrEmpty(simulationIdentifier))
            {
                throw new ArgumentException("The run identifier cannot be null or empty", nameof(simulationIdentifier));
            }
            if (string.IsNullOrEmpty(sourceIdentifier))
            {
                throw new ArgumentException("The identifier source identifier cannot be null or empty", nameof(sourceIdentifier));
            }

            if (connectionOptions == null)
            {
                throw new ArgumentNullException(nameof(connectionOptions));
            }

            _simulationIdentifier = simulationIdentifier.Replace("-", "_");
            _sourceTable = $"{_simulationIdentifier}.{sourceIdentifier.Replace("-", "_")}";

            // SearchPath puts the simulation schema first for unqualified names on this
            // connection. The connection is not opened here but on the first use of Connection.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = connectionOptions.Host,
                Port = connectionOptions.Port,
                Username = connectionOptions.HostUserName,
                Password = connectionOptions.HostPassword,
                SearchPath = _simulationIdentifier,
            };
            this._connection = new NpgsqlConnection(builder.ConnectionString);
        }

        private void SetupDatamodel()
        {
            // Runs inside Connection right after the connection opens, so it works on the field
            // directly rather than calling Connection again.
            if (!HasGisExtension())
            {
                throw new ArgumentException($"The connected postgres '{_connection.Host}:{_connection.Port}' " +
                                            "does not support spatial operations. Please deploy the latest PostGIS or enabling the PostGIS plugin, described here: https://postgis.net/install/ ");
            }
            // The flag is set only after the table exists, so an exception from either step leaves
            // it false.
            SetupTableSchema(_simulationIdentifier, _sourceTable);
            _schemaSetupFinished = true;
        }

        private bool HasGisExtension()
        {
            using (var checkCommand = _connection.CreateCommand())
            {
                // pg_available_extensions lists extensions the server could install, not ones
                // already created in this database. The CREATE below is what makes PostGIS usable
                // here.
                checkCommand.CommandText = "SELECT EXISTS (SELECT name FROM pg_available_extensions where name = 'postgis')";
                // The extension is created when the server offers it, and when it does not setup
                // stops with an exception.
                if (checkCommand.ExecuteScalar().Value<bool>())
                {
                    checkCommand.CommandText = "CREATE EXTENSION IF NOT EXISTS postgis;";
                    try
                    {
                        checkCommand.ExecuteNonQuery();
                    }
                    catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedFile)
                    {
                        throw new ArgumentException(
                            $"The PostgreSQL database has the 'postgis' plugin, but it could not be activated. " +
                            $"Execute #CREATE EXTENSION postgis' manually.");
                    }
                    // The connection learns the geometry types of an extension created just now.
                    _connection.ReloadTypes();
                    return true;
                }
                // A false result makes SetupDatamodel stop with an exception that names the host
                // and port.
                return false;
            }
        }

        private bool HasGisRasterExtension()
        {
            using (var checkCommand = _connection.CreateCommand())
            {
                // Unlike HasGisExtension, this looks in pg_extension, which lists extensions
                // already created. It therefore returns true only when postgis_raster is
                // installed, and the CREATE below then changes nothing.
                checkCommand.CommandText = "SELECT EXISTS (SELECT extname FROM pg_extension where extname = 'postgis_raster')";
                if (checkCommand.ExecuteScalar().Value<bool>())
                {
                    checkCommand.CommandText = "CREATE EXTENSION IF NOT EXISTS postgis_raster;";
                    try
                    {
                        checkCommand.ExecuteNonQuery();
                    }
                    catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedFile)
                    {
                        throw new ArgumentException(
                            $"The PostgreSQL database has the 'postgis' plugin, but it could not be activated. " +
                            $"Execute #CREATE EXTENSION postgis' manually.");
                    }
                    return true;
                }
                return false;
            }
        }

        private void SetupTableSchema(string schema, string fullQualifiedTableSource)
        {
            using (var command = _connection.CreateCommand())
            {
                // Creates the schema if needed and puts it first in this session's search path,
                // with public after it, before the table statements run.
                command.CommandText += $"CREATE SCHEMA IF NOT EXISTS {schema};";
                command.CommandText += $"SET search_path to {schema},public;";
                command.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                // Dropping first means every setup, including the one after Clear, starts with an
                // empty table. Rows stored under the same identifiers by an earlier wrapper are
                // removed.
                command.CommandText = $"DROP TABLE IF EXISTS {fullQualifiedTableSource};";
                // The index name is the qualified table name with its dot replaced; for example,
                // run_1.roads_a gives run_1_roads_a_index.
                string targetIndexIdentifier = fullQualifiedTableSource.Replace(".", "_") + "_index";
                if (_typeElement != null)
                {
                    // Mapped properties become extra columns (quoted, lower case as unquoted names
                    // are folded, with the SQL type of their values).
                    var extraProperties = ExtraProperties;
                    // For a property Speed of type double, the extra column is "speed" double
                    // precision. With no extra properties, the column list ends after geom.
                    command.CommandText += $@"CREATE TABLE {fullQualifiedTableSource} (
                key integer PRIMARY KEY, 
                is_ring boolean, 
                geom geography
                {(extraProperties.Count > 0 ? "," + string.Join(", ", extraProperties.Select(property => $"\"{property.Key.ToLowerInvariant()}\" {SqlType(property.Value.TypeReference)}")) : "")}
            );";
                }
                else
                {
                    command.CommandText += $@"CREATE TABLE {fullQualifiedTableSource} (
            key integer PRIMARY KEY, 
            is_ring boolean, 
            geom geography
        );";
                }
                // Adds an SP-GiST index on the geom column, which the spatial queries filter and
                // order by.
                command.CommandText += $"CREATE INDEX IF NOT EXISTS {targetIndexIdentifier} ON {fullQualifiedTableSource} USING spgist (geom);";
                // The drop, create and index statements are sent together and run in this one
                // call.
                command.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// The mapped properties of the type, except the fixed key, is_ring and geom columns and any
        /// geometry or position properties, which are held in geom.
        /// </summary>
        private List<KeyValuePair<string, PropertyType>> ExtraProperties =>
            _typeElement?.Properties.Where(property =>
                property.Value.IsMappingProperty && property.Key != "key" && property.Key != "is_ring" && property.Key != "geom" &&
                !property.Value.IsGeometry && !property.Value.IsPosition).ToList() ?? new List<KeyValuePair<string, PropertyType>>();

        /// <summary>
        /// Unwraps Nullable first, so int? maps like int. TypeCode order puts the integer codes
        /// from SByte to UInt64 in one range and Single, Double and Decimal in the next. Char,
        /// DateTime, String and anything else fall to text; for example, string gives text and
        /// float gives double precision.
        /// </summary>
        private static string SqlType(Type type) => Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) switch
        {
            TypeCode.Boolean => "boolean",
            >= TypeCode.SByte and <= TypeCode.UInt64 => "integer",
            >= TypeCode.Single and <= TypeCode.Decimal => "double precision",
            _ => "text"
        };

        public override void Insert(int key, IDomainData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            
            // Data that is not IGeometryData is accepted but writes nothing.
            if (data is IGeometryData geometryData)
            {
                // A LinearRing is stored as a LineString with is_ring set to TRUE, while other
                // geometries leave is_ring NULL. ScanGeometries and Update use that flag to tell
                // rings apart.
                var insertingLinearRing = geometryData.Geometry is LinearRing;
                using (var command = insertingLinearRing
                    ? new NpgsqlCommand($"INSERT INTO {_sourceTable} (key, is_ring, geom) VALUES (@k, TRUE, @p)", Connection)
                    : new NpgsqlCommand($"INSERT INTO {_sourceTable} (key, geom) VALUES (@k, @p)", Connection))
                {
                    command.Parameters.AddWithValue("k", key);
                    command.Parameters.AddWithValue("p", insertingLinearRing? new LineString(geometryData.Geometry.Coordinates) : geometryData.Geometry);
                    // The primary key turns a repeated key into a unique violation, reported as
                    // ArgumentException. Because the row insert comes first, no attribute update
                    // happens in that case.
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
                    {
                        throw new ArgumentException($"The key '{key}' was already inserted");
                    }
                }

                // The record's attribute values, found by property name, fill the property columns.
                var record = (data as IStructuredData)?.Data ?? new Dictionary<string, object>();
                // Each extra property is matched against the record by name, ignoring case, and
                // converted to the property's type through Value. It is dropped when missing or
                // null, so its column keeps NULL.
                var attributes = ExtraProperties.Select(property => (Column: property.Key.ToLowerInvariant(),
                        Value: record.FirstOrDefault(pair => string.Equals(pair.Key, property.Key, StringComparison.OrdinalIgnoreCase))
                            .Value?.Value(property.Value.TypeReference)))
                    .Where(attribute => attribute.Value != null).ToList();
                // For example, values for Speed and Name give UPDATE ... SET "speed" = @a0, "name"
                // = @a1 WHERE key = @k. With no values, this second statement is skipped.
                if (attributes.Count > 0)
                {
                    using var update = new NpgsqlCommand($"UPDATE {_sourceTable} SET " +
                        string.Join(", ", attributes.Select((attribute, index) => $"\"{attribute.Column}\" = @a{index}")) +
                        " WHERE key = @k", Connection);
                    update.Parameters.AddWithValue("k", key);
                    for (var index = 0; index < attributes.Count; index++)
                        update.Parameters.AddWithValue("a" + index, attributes[index].Value);
                    update.ExecuteNonQuery();
                }
            }
        }
        
        public override void Remove(int key)
        {
            // Deleting an unknown key affects no row and raises nothing.
            using (var command = new NpgsqlCommand($"DELETE FROM {_sourceTable} WHERE key = @k", Connection))
            {
                command.Parameters.AddWithValue("k", key);
                command.ExecuteNonQuery();
            }
        }

        public override bool Contains(int key)
        {
            // LIMIT 1 stops the scan at the first match. The result is whether any row came back,
            // not the row's value.
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable} WHERE key = @k LIMIT 1", Connection))
            {
                command.Parameters.AddWithValue("k", key);
                using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                return reader.HasRows;
            }
        }

        public override void Clear()
        {
            // After Dispose there is no connection and nothing to drop, and Connection would fail
            // on the null field.
            if (_connection == null)
            {
                return;
            }
            // Going through Connection may first run the setup, which creates the table that is
            // then dropped here.
            using var command = Connection.CreateCommand();
            // CASCADE also drops objects that depend on the table.
            command.CommandText = $"DROP TABLE IF EXISTS {_sourceTable} CASCADE;";
            command.ExecuteNonQuery();
            // The next use sets the table up again.
            _schemaSetupFinished = false;
        }

        public override IEnumerable<IDomainData> ScanGeometries()
        {
            // As an iterator, this runs the query only when enumeration starts. The reader stays
            // open until enumeration ends or the enumerator is disposed.
            using (var command  = new NpgsqlCommand($"SELECT key, geom, is_ring FROM {_sourceTable}", Connection))
            using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                while(reader.Read())
                {
                    // A line stored with the ring flag is given back as the ring it was.
                    var geometry = (Geometry)reader.GetValue(1);
                    // A NULL is_ring marks a non-ring geometry, returned as stored. A non-NULL
                    // flag rebuilds a LinearRing from the stored line's coordinates.
                    yield return new GeometryData(reader.GetInt32(0), reader.IsDBNull(2) ? geometry : new LinearRing(geometry.Coordinates));
                } 
        }

        public override IEnumerable<int> ScanKeys()
        {
            // Keys come in the order the database returns them, since no ORDER BY is given.
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable}", Connection))
            using(var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                while(reader.Read())
                {
                    yield return reader.GetInt32(0);
                }
        }

        public override ProcessingTargetType PlatformDescriptor { get; }

        /// <summary>
        /// This opens the connection and prepares the schema through Connection, as the other
        /// queries do.
        /// </summary>
        public IEnumerable<int> ReadKeys(Query query)
        {
            using (var command  = new NpgsqlCommand { Connection = Connection })
            {
                // Parameters are added to this command while the conditions compile, so the SQL
                // text is set afterwards. For example, a conjunction of speed = 3 and lane != 2
                // gives "speed = @v0 AND lane != @v1".
                var conditions = CompileConditions(query.SelectionClause, command);
                // An empty or null condition string, such as one from a clause type
                // CompileConditions does not handle, selects every key.
                command.CommandText = !string.IsNullOrEmpty(conditions)
                    ? $"SELECT key FROM {_sourceTable} WHERE {conditions}"
                    : $"SELECT key FROM {_sourceTable}";
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                    while(reader.Read())
                    {
                        yield return reader.GetInt32(0);
                    }
            }
        }
        
        /// <summary>
        /// Walks the selection tree recursively. Nested groups are joined without parentheses, so
        /// SQL's precedence of AND over OR decides the grouping. Attribute names are inserted as
        /// written, while values are bound as parameters.
        /// </summary>
        private static string CompileConditions(ISelection selectionClause, NpgsqlCommand command)
        {
            switch (selectionClause)
            {
                case ConjunctiveWhere conWhere:
                    return string.Join(" AND ", conWhere.Conditions.Select(condition => CompileConditions(condition, command)));
                case DisjunctiveWhere disWhere:
                    return string.Join(" OR ", disWhere.Conditions.Select(condition => CompileConditions(condition, command)));
                case EqualityCondition eqCondition:
                    // Naming by the current parameter count keeps names unique across the whole
                    // tree (v0, v1 and so on) in the order the conditions are visited.
                    var parameterName = "v" + command.Parameters.Count;
                    command.Parameters.AddWithValue(parameterName, eqCondition.Value ?? DBNull.Value);
                    return eqCondition.IsNegated
                        ? $"{eqCondition.Attribute} != @{parameterName}"
                        : $"{eqCondition.Attribute} = @{parameterName}";
            }
            return null;
        }

        public override void Update(int key, IDomainData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Only geom and is_ring are written, so the attribute columns filled by Insert keep
            // their values.
            using var command = new NpgsqlCommand($"UPDATE {_sourceTable} SET geom = @p, is_ring = @r WHERE key = @k", Connection);
            command.Parameters.AddWithValue("k", key);
            // Data without a geometry sets geom to NULL for that key, and an unknown key updates
            // no row. A ring is written as Insert writes it, as a line with the ring flag.
            var geometry = (data as IGeometryData)?.Geometry;
            // is_ring becomes NULL for a non-ring, so a key that held a ring is read back as its
            // new geometry type.
            command.Parameters.AddWithValue("r", geometry is LinearRing ? true : DBNull.Value);
            command.Parameters.AddWithValue("p", geometry is LinearRing ? new LineString(geometry.Coordinates) : (object)geometry ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        public IEnumerable<int> Intersects(Geometry geometry)
        {
            if (geometry == null)
            {
                throw new ArgumentNullException(nameof(geometry));
            }
            // Arguments are checked in the public method because the iterator methods run nothing
            // until enumerated; a check inside them would be delayed until the first MoveNext.
            return IntersectInternal(geometry);
        }

        public IEnumerable<int> Window(Position lowerLeft, Position upperRight)
        {
            if (lowerLeft == null)
            {
                throw new ArgumentNullException(nameof(lowerLeft));
            }
            if (upperRight == null)
            {
                throw new ArgumentNullException(nameof(upperRight));
            }
            // Uses the same eager null check as Intersects before handing off to the lazy query.
            return WindowInternal(lowerLeft, upperRight);
        }

        public IEnumerable<int> Circle(Position source, double radius)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            // A radius of zero is allowed and is passed on as a distance of zero.
            if (radius < .0)
            {
                throw new ArgumentException("The radius of a circle query cannot be negative", nameof(radius));
            }
            return CircleInternal(source, radius);
        }
        
        public IEnumerable<int> Nearest(Position source, int k)
        {
            // A k of zero is allowed and yields no keys, since LIMIT 0 returns no rows.
            if (k < 0)
            {
                throw new ArgumentException("The k neighbour count cannot be negative", nameof(k));
            }
            return NearestInternal(source, k);
        }

        /// <summary>
        /// Dispose closes the connection and drops the reference and the setup flag, and later
        /// calls through Connection will then fail on the null connection.
        /// </summary>
        public override void Dispose()
        {
            _schemaSetupFinished = false;
            _connection?.Dispose();
            _connection = null;
        }
        
        private IEnumerable<int> NearestInternal(Position source, int k)
        {
            // The <-> operator orders rows by distance from the point built from source's X and Y,
            // and LIMIT @k keeps the k closest. Fewer keys come back when the table has fewer
            // rows.
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable} ORDER BY geom <-> ST_MakePoint( @x, @y ) LIMIT @k", Connection))
            {
                command.Parameters.AddWithValue("x", source.X);
                command.Parameters.AddWithValue("y", source.Y);
                command.Parameters.AddWithValue("k", k);
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        yield return reader.GetInt32(0);
                    }
                }
            }
        }
        
        private IEnumerable<int> IntersectInternal(NetTopologySuite.Geometries.Geometry geometry)
        {
            // An empty geometry intersects nothing, so the query is skipped.
            if (geometry.IsEmpty)
            {
                yield break;
            }
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable} WHERE ST_Intersects(geom, @p)", Connection))
            {
                command.Parameters.AddWithValue("p", geometry);
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        yield return reader.GetInt32(0);
                    }
                }
            }
        }

        private IEnumerable<int> WindowInternal(Position lowerLeft, Position upperRight)
        {
            // increase the window bounds to perform inclusive queries instead of exclusive ST_CoveredBy,
            // on copies, so the caller's positions stay as they are
            lowerLeft = Position.CreatePosition(lowerLeft.X - 1e-10, lowerLeft.Y - 1e-10);
            upperRight = Position.CreatePosition(upperRight.X + 1e-10, upperRight.Y + 1e-10);
            // Corners go bottom left, top left, top right, bottom right and back to the first,
            // closing the ring. For example, (0,0) and (10,5) widen to about (-1e-10,-1e-10) and
            // (10+1e-10, 5+1e-10).
            var box = new Polygon(
                new LinearRing(
                    new[]
                    {
                        lowerLeft.ToCoordinate(), // bottom left
                        new Coordinate(lowerLeft.X, upperRight.Y), // top left
                        upperRight.ToCoordinate(), // top right 
                        new Coordinate(upperRight.X, lowerLeft.Y), // bottom right
                        lowerLeft.ToCoordinate() // bottom left - close the polygon
                    }));
            // ST_Covers(box, geom) keeps rows whose geometry lies wholly inside the box, boundary
            // included. A geometry that is only partly inside is left out.
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable} WHERE ST_Covers(@p, geom)", Connection))
            {
                command.Parameters.AddWithValue("p", box);
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        yield return reader.GetInt32(0);
                    }
                }
            }
        }

        private IEnumerable<int> CircleInternal(Position source, double radius)
        {
            // The point is given SRID 4326 before the comparison, and radius is passed unchanged
            // as the ST_DWithin distance.
            using (var command  = new NpgsqlCommand($"SELECT key FROM {_sourceTable} WHERE ST_DWithin(ST_SetSRID(@p, 4326), geom, @r)", Connection))
            {
                command.Parameters.AddWithValue("p", new Point(source.X, source.Y));
                command.Parameters.AddWithValue("r", radius);
                using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                while (reader.Read())
                {
                    yield return reader.GetInt32(0);
                }
            }
        }
    }
}
