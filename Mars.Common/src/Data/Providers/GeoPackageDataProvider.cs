/*
 * Opens a GeoPackage as a read-only SQLite database and first lists each feature table and its
 * geometry column from gpkg_geometry_columns. It then reads every row of each listed table into a
 * record. The stream overload writes the content to a temporary file, imports that path and
 * deletes the file even when the import throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads the feature tables of a GeoPackage (those in gpkg_geometry_columns) into a record per
    /// row: the geometry column as geometry, the other columns as attributes.
    /// </summary>
    public class GeoPackageDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // With pooling off, disposing the connection closes the database file instead of
            // keeping it in a pool, so the stream overload's temporary file can be deleted.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            var tables = new List<(string table, string column)>();
            using (var command = new SqliteCommand("SELECT table_name, column_name FROM gpkg_geometry_columns", connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    tables.Add((reader.GetString(0), reader.GetString(1)));

            var geometryReader = new GeoPackageGeoReader();
            var records = new List<IDomainData>();
            foreach (var (table, column) in tables)
            {
                // A table name cannot be a SQL parameter, so it is put in double quotes with inner
                // quotes doubled; a"b becomes "a""b".
                using var command = new SqliteCommand($"SELECT * FROM \"{table.Replace("\"", "\"\"")}\"", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var record = new VectorStructuredData { InputConfiguration = inputConfiguration };
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        // The geometry column is matched ignoring case and its blob is decoded as
                        // a GeoPackage geometry; every other column, with NULL kept as null, goes
                        // into the data.
                        if (string.Equals(reader.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                            record.Geometry = value == null ? null : geometryReader.Read((byte[]) value);
                        else
                            record.Data[reader.GetName(i)] = value;
                    }

                    records.Add(record);
                }
            }

            return records;
        }

        /// <summary>
        /// SQLite reads files only, so the stream is written to a temporary file first.
        /// </summary>
        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, ProviderUtils.ReadAll(source));
                // The record list is complete before this returns, so deleting the file in finally
                // cannot cut the reading short.
                return Import(path, inputConfiguration);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
