/*
 * Checks that DomainDataImporter reads the same two named points from every supported source:
 * files by path (csv, json, xml, geojson, shapefile, gml, GeoPackage, zip, gzip), raw text,
 * streams with and without a name, DataTables, features and geometries, Input objects and HTTP
 * URLs. Formats that cannot be checked in as plain files are generated into a per-test temporary
 * folder by Prepare, and AssertPoints compares every result against points a (1 2) and b (3 4).
 * Further tests cover graph records from a DataTable and GraphML, the errors for bad input, and
 * the values and statistics read from an ASCII raster.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Mars.Common.Collections.Graph;
using Mars.Common.Data;
using Mars.Common.IO.Exceptions;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using Microsoft.Data.Sqlite;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace Mars.Tests.Common
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own temporary folder, and
	/// Dispose deletes it with its contents.
	/// </summary>
	public class DataImportTests : IDisposable
	{
		private readonly string _temp = Directory.CreateTempSubdirectory().FullName;

		/// <summary>
		/// Names the columns that tabular sources such as csv or a DataTable use as the point
		/// coordinates.
		/// </summary>
		private static InputConfiguration Config => new InputConfiguration { PointColumnNames = new[] { "x", "y" } };

		private static string Data(string file) => Path.Combine(AppContext.BaseDirectory, "Data", "import", file);

		/// <summary>
		/// Builds new features on every access, so no test can change the ones that another test
		/// sees.
		/// </summary>
		private static IFeature[] Features => new IFeature[]
		{
			new Feature(new Point(1, 2), new AttributesTable { { "name", "a" } }),
			new Feature(new Point(3, 4), new AttributesTable { { "name", "b" } })
		};

		public void Dispose() => Directory.Delete(_temp, true);

		/// <summary>Two records, a at (1 2) and b at (3 4); without names for WKT and bare geometries.</summary>
		private static void AssertPoints(IEnumerable<IDomainData> records, bool named = true)
		{
			// Cast throws if any record is not vector data, and the order of the list has to be a
			// then b.
			var list = records.Cast<VectorStructuredData>().ToList();
			Assert.Equal(new[] { "POINT (1 2)", "POINT (3 4)" }, list.Select(record => record.Geometry.AsText()));
			if (named)
				Assert.Equal(new[] { "a", "b" }, list.Select(record => record.Data["name"].ToString()));
		}

		/// <summary>The data file, or for shapefile, GeoPackage and zip one written into the temporary folder.</summary>
		private string Prepare(string file)
		{
			// The temporary path is only used for the formats generated below; every other format
			// comes from the Data folder.
			var path = Path.Combine(_temp, file);
			switch (Path.GetExtension(file))
			{
				case ".shp":
					// A shapefile is a set of files, so the writer also puts the companion files
					// beside the .shp path.
					Shapefile.WriteAllFeatures(Features, path);
					return path;
				case ".gpkg":
					// Pooling=False closes the database file when the connection is disposed, so
					// the importer can open it and Dispose can later delete the folder.
					using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
					{
						connection.Open();
						var command = connection.CreateCommand();
						// Builds a minimal database: one gpkg_geometry_columns row that names
						// places.geom as the geometry column, and a places table with the two
						// names and their points as GeoPackage blobs.
						command.CommandText =
							"CREATE TABLE gpkg_geometry_columns (table_name TEXT, column_name TEXT);" +
							"INSERT INTO gpkg_geometry_columns VALUES ('places', 'geom');" +
							"CREATE TABLE places (fid INTEGER PRIMARY KEY, name TEXT, geom BLOB);" +
							"INSERT INTO places (name, geom) VALUES ('a', $a), ('b', $b);";
						command.Parameters.AddWithValue("$a", new GeoPackageGeoWriter().Write(Features[0].Geometry));
						command.Parameters.AddWithValue("$b", new GeoPackageGeoWriter().Write(Features[1].Geometry));
						command.ExecuteNonQuery();
					}

					return path;
				case ".zip":
					// The geojson is put in a subfolder of the archive, so the importer must find
					// entries that are not at the root.
					using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
						archive.CreateEntryFromFile(Data("points.geojson"), "inner/points.geojson");
					return path;
				default:
					return Data(file);
			}
		}

		[Theory]
		[InlineData("points.csv")]
		[InlineData("points.json")]
		[InlineData("points.xml")]
		[InlineData("points.geojson")]
		[InlineData("points.shp")]
		[InlineData("points.gml")]
		[InlineData("points.gpkg")]
		[InlineData("points.zip")]
		public void ImportsFile(string file)
		{
			AssertPoints(DomainDataImporter.Import(Prepare(file), Config));
		}

		[Theory]
		[InlineData("points.json", true)]
		[InlineData("points.geojson", true)]
		[InlineData("points.xml", true)]
		[InlineData("points.wkt", false)]
		[InlineData("points.csv", true)]
		public void ImportsText(string file, bool named)
		{
			// Passes the file content rather than its path; WKT holds only geometries, so its
			// records are checked without names.
			AssertPoints(DomainDataImporter.Import(File.ReadAllText(Data(file)), Config), named);
		}

		[Theory]
		[InlineData("points.csv", "points.csv", false)]
		[InlineData("points.geojson", "points.geojson", false)]
		[InlineData("points.xml", "points.xml", false)]
		[InlineData("points.gml", "points.gml", false)]
		[InlineData("points.csv", null, false)]
		[InlineData("points.geojson", null, false)]
		[InlineData("points.xml", null, false)]
		[InlineData("points.csv", null, true)]
		[InlineData("points.geojson", null, true)]
		public void ImportsStream(string file, string name, bool gzip)
		{
			// The bytes are copied into a MemoryStream so the test can compress them and reset the
			// position before reading.
			var stream = new MemoryStream(File.ReadAllBytes(Data(file)));
			if (gzip)
			{
				var packed = new MemoryStream();
				// leaveOpen keeps packed usable after the GZipStream is disposed, and disposing it
				// flushes the compressed data; the position is then reset to 0 for the importer.
				using (var zip = new GZipStream(packed, CompressionMode.Compress, true))
					stream.CopyTo(zip);
				stream = packed;
				stream.Position = 0;
			}

			// A tuple adds a file name, whose extension can select the format; a bare stream
			// leaves the importer to work out the format from the content alone, and the gzip
			// cases are all of that kind.
			object source = name == null ? stream : Tuple.Create(name, (Stream) stream);
			AssertPoints(DomainDataImporter.Import(source, Config));
		}

		[Fact]
		public void RejectsUnnamedJunkStream()
		{
			// Fills 64 deterministic bytes, each i * 37 + 5 cut to a byte (for i = 7, 264 gives
			// 8), giving content without a name or any recognisable format.
			var junk = new MemoryStream(Enumerable.Range(0, 64).Select(i => (byte) (i * 37 + 5)).ToArray());
			// ToList enumerates the result, so an exception raised during enumeration is still
			// caught by Assert.Throws.
			var error = Assert.Throws<ArgumentException>(() => DomainDataImporter.Import(junk).ToList());
			Assert.Contains("valid file extension", error.Message);
		}

		[Fact]
		public void ImportsGzipFileByPath()
		{
			// The .csv.gz name carries both the compression and the inner format.
			var path = Path.Combine(_temp, "points.csv.gz");
			using (var file = File.Create(path))
			using (var zip = new GZipStream(file, CompressionMode.Compress))
				zip.Write(File.ReadAllBytes(Data("points.csv")));

			AssertPoints(DomainDataImporter.Import(path, Config));
		}

		[Fact]
		public void ImportsDataTableWithItsConfiguration()
		{
			var table = new DataTable();
			table.Columns.Add("name");
			table.Columns.Add("x", typeof(double));
			table.Columns.Add("y", typeof(double));
			table.Rows.Add("a", 1, 2);
			table.Rows.Add("b", 3, 4);

			AssertPoints(DomainDataImporter.Import(table, Config));

			// Records with _id, _kind, _sourceId and _targetId columns describe a graph: rows 1
			// and 2 are nodes, and e1 is an edge from 1 to 2, so SpatialGraph is expected to give
			// 2 nodes and 1 edge.
			var records = new DataTable();
			foreach (var column in new[] { "_id", "_kind", "_sourceId", "_targetId" })
				records.Columns.Add(column);
			records.Rows.Add("1", "node", null, null);
			records.Rows.Add("2", "node", null, null);
			records.Rows.Add("e1", "edge", "1", "2");
			var graph = new SpatialGraph(new[] { new Input { Value = records, InputConfiguration = new InputConfiguration() } });
			Assert.Equal((2, 1), (graph.NodesMap.Count, graph.Edges.Count));
		}

		[Fact]
		public void ImportsDataTableWithItsColumns()
		{
			var table = new DataTable();
			table.Columns.Add("name");
			table.Columns.Add("size", typeof(int));
			table.Rows.Add("a", 1);
			// DBNull.Value in the table is expected to come out as null in the record's Data.
			table.Rows.Add("b", DBNull.Value);

			var records = DomainDataImporter.Import(table).Cast<VectorStructuredData>().ToList();

			// Data keeps the column order and the column types, so size stays the int 1.
			Assert.Equal(new object[] { "a", 1 }, records[0].Data.Values);
			Assert.Null(records[1].Data["size"]);
		}

		[Fact]
		public void ImportsInputsByFileOrValue()
		{
			// The first Input sets both File and Value, and the expected records show that the
			// file is read and the value is not.
			var inputs = new object[]
			{
				new Input { File = Data("points.csv"), Value = "ignored", InputConfiguration = Config },
				new Input { Value = File.ReadAllText(Data("points.json")), InputConfiguration = Config }
			};

			// The results are concatenated in input order: the first two records come from the
			// csv, the next two from the json.
			var records = inputs.Import().Cast<VectorStructuredData>().ToList();

			AssertPoints(records.Take(2));
			AssertPoints(records.Skip(2));
			Assert.All(records, record => Assert.NotNull(record.InputConfiguration));
		}

		/// <summary>
		/// A FeatureCollection, an array of features, and an array of bare geometries, which have
		/// no attributes and so are checked without names.
		/// </summary>
		public static IEnumerable<object[]> FeatureSources => new[]
		{
			new object[] { new FeatureCollection { Features[0], Features[1] }, true },
			new object[] { Features, true },
			new object[] { Features.Select(feature => feature.Geometry).ToArray(), false }
		};

		[Theory]
		[MemberData(nameof(FeatureSources))]
		public void ImportsFeaturesAndGeometries(object source, bool named)
		{
			AssertPoints(DomainDataImporter.Import(source), named);
		}

		[Fact]
		public void ImportsSingleFeatureAndGeometry()
		{
			var feature = (VectorStructuredData) DomainDataImporter.Import(Features[1]).Single();
			var geometry = (VectorStructuredData) DomainDataImporter.Import(new Point(5, 6)).Single();

			Assert.Equal("b", feature.Data["name"]);
			Assert.Equal("POINT (5 6)", geometry.Geometry.AsText());
		}

		[Theory]
		[InlineData("uri")]
		[InlineData("string")]
		[InlineData("input")]
		public async Task ImportsHttpResourceByItsName(string form)
		{
			// Binding port 0 makes the system choose a free port, which is then released so the
			// HttpListener can listen on it.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			var port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			using var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			// Serves a single request and answers with the Data file named by the last URL
			// segment, so /data/points.csv returns points.csv.
			var serve = Task.Run(() =>
			{
				var context = listener.GetContext();
				context.Response.OutputStream.Write(File.ReadAllBytes(Data(context.Request.Url.Segments.Last())));
				context.Response.Close();
			});

			var url = $"http://127.0.0.1:{port}/data/points.csv";
			// The same URL is given as a Uri, as a string, and as the File of an Input.
			var source = form switch
			{
				"uri" => new Uri(url),
				"string" => url,
				_ => (object) new Input { File = url, InputConfiguration = Config }
			};
			var records = DomainDataImporter.Import(source, Config);

			AssertPoints(records);
			// Waiting for the server task raises any error it hit, and the 10 second limit stops
			// the test from hanging if no request came.
			await serve.WaitAsync(TimeSpan.FromSeconds(10));
		}

		[Fact]
		public void ImportsGraphMlNodesAndEdges()
		{
			// The GraphML nodes come first, then the edge, whose attributes keep their types, so
			// lanes is the int 2.
			var records = DomainDataImporter.Import(Data("graph.graphml")).Cast<VectorStructuredData>().ToList();

			Assert.Equal(new[] { "n1", "n2" }, records.Take(2).Select(record => record.Data["_id"]));
			Assert.All(records.Take(2), record => Assert.Equal("node", record.Data["_kind"]));
			Assert.Equal("POINT (3 4)", records[1].Geometry.AsText());
			Assert.Equal(("n1", "n2", 2), (records[2].Data["_sourceId"], records[2].Data["_targetId"], records[2].Data["lanes"]));
		}

		/// <summary>
		/// points.wkt is rejected when imported by path, although the same content is accepted as
		/// text in ImportsText.
		/// </summary>
		[Theory]
		[InlineData("missing.csv", typeof(FileNotFoundException))]
		[InlineData("malformed.csv", typeof(MalformedCsvException))]
		[InlineData("points.wkt", typeof(ArgumentException))]
		public void RejectsBadFile(string file, Type exception)
		{
			Assert.Throws(exception, () => DomainDataImporter.Import(Data(file)).ToList());
		}

		[Fact]
		public void ReadsAscRaster()
		{
			var raster = (RasterBandData) DomainDataImporter.Import(Data("grid.asc")).Single();

			// Three columns and two rows of 2 unit cells from the corner (10, 20) give a box from
			// x 10 to 10 + 3 * 2 = 16 and from y 20 to 20 + 2 * 2 = 24.
			Assert.Equal((3, 2, 2.0, -9999.0), (raster.Width, raster.Height, raster.CellWidth, raster.NoDataValue.Value));
			Assert.Equal((10.0, 20.0, 16.0, 24.0), (raster.Box.MinX, raster.Box.MinY, raster.Box.MaxX, raster.Box.MaxY));
			// the first row of the file is the top one, stored at the highest row index
			Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { raster.Matrix[0, 1], raster.Matrix[1, 1], raster.Matrix[2, 1] });
			Assert.Equal(new[] { 4.0, -9999.0, 6.0 }, new[] { raster.Matrix[0, 0], raster.Matrix[1, 0], raster.Matrix[2, 0] });
			// The statistics skip the no-data cell: the five valid values 1, 2, 3, 4 and 6 sum to
			// 16, so the mean is 16 / 5 = 3.2, the count is 5 and the range is 1 to 6.
			Assert.Equal((1.0, 6.0, 3.2, 5L), (raster.Minimum.Value, raster.Maximum.Value, raster.Mean.Value, raster.Count));
		}
	}
}
