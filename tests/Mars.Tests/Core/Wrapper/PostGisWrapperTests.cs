/*
 * Runs the shared spatial cases against PostGisWrapper in a schema of its own per test instance,
 * plus tests for selecting keys by conditions, turning entity properties into columns and creating
 * the spatial extension in a bare database. Sql opens a new connection for each statement, calls
 * PostgresMigrationHelper.SetupDatabase on it, then runs one scalar query with positional
 * parameters. Columns reads information_schema to see which tables and columns exist. Dispose
 * drops the whole schema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mars.Core.Data.Entities;
using Mars.Core.Data.Wrapper;
using Mars.Core.Data.Wrapper.Relational;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using Mars.Interfaces.Model.Options;
using NetTopologySuite.Geometries;
using Npgsql;
using Xunit;
using Position = Mars.Interfaces.Environments.Position;

namespace Mars.Tests.Core.Wrapper
{
	/// <summary>
	/// Needs PostgreSQL with PostGIS on this machine (user and password postgres).
	/// </summary>
	public class PostGisWrapperTests : SpatialWrapperTests
	{
		private class PostgresOptions : AbstractEndpointOptions
		{
		}

		/// <summary>
		/// Position and ID are left out of the columns the entity-type test expects; only name,
		/// age, weight and alive appear.
		/// </summary>
		private class Cow
		{
			public string Name { get; set; }
			public int Age { get; set; }
			public double Weight { get; set; }
			public bool Alive { get; set; }
			public Position Position { get; set; }
			public Guid ID { get; set; }
		}

		private class Tree
		{
			public string Kind { get; set; }
			public int Height { get; set; }
		}

		private static readonly PostgresOptions Options = new()
			{ Host = "127.0.0.1", Port = 5432, HostUserName = "postgres", HostPassword = "postgres" };

		// A schema of its own for each test, so that runs never share tables.
		private readonly string _run = "run_" + Guid.NewGuid().ToString("N");

		/// <summary>
		/// The shared cases store their shapes in a table named shapes inside this test's schema.
		/// </summary>
		protected override AbstractOperationWrapper Create() => new PostGisWrapper(Options, _run, "shapes");

		/// <summary>
		/// Without a database name the connection uses the server's default; the bare-database test
		/// passes its own.
		/// </summary>
		private static NpgsqlConnection Connect(string database = null) => new(new NpgsqlConnectionStringBuilder
			{ Host = Options.Host, Port = Options.Port, Username = Options.HostUserName, Password = Options.HostPassword, Database = database }
			.ConnectionString);

		/// <summary>
		/// Parameters are added without names, so the SQL refers to them as $1, $2 and so on in
		/// order; the result is the first column of the first row.
		/// </summary>
		private object Sql(string sql, params object[] values)
		{
			using var connection = Connect();
			connection.Open();
			PostgresMigrationHelper.SetupDatabase(connection, "mars");
			using var command = new NpgsqlCommand(sql, connection);
			foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
			return command.ExecuteScalar();
		}

		/// <summary>
		/// Lists "name type" pairs in column order; when the table does not exist, string_agg over
		/// no rows gives NULL, which arrives as DBNull.Value.
		/// </summary>
		private object Columns(string table) => Sql(
			"SELECT string_agg(column_name || ' ' || data_type, ', ' ORDER BY ordinal_position) " +
			"FROM information_schema.columns WHERE table_schema = $1 AND table_name = $2", _run, table);

		/// <summary>
		/// After Clear the shapes table must be gone from the schema, not just emptied.
		/// </summary>
		protected override void AssertCleared() => Assert.Equal(DBNull.Value, Columns("shapes"));

		[Fact]
		public void ReadKeysJoinsTheConditions()
		{
			var wrapper = (PostGisWrapper)Wrapper;
			Assert.Empty(wrapper.ReadKeys(new Query()));
			// Keys 1 to 3 are points at (10, 51), (10, 52) and (10, 53).
			foreach (var key in new[] { 1, 2, 3 }) wrapper.Insert(key, new GeometryData(key, new Point(10, 50 + key)));
			Condition Key(int value, bool negated = false) =>
				new EqualityCondition { Attribute = "key", Value = value, IsNegated = negated };
			IEnumerable<int> Read(ISelection where) =>
				wrapper.ReadKeys(new Query { SelectionClause = where }).OrderBy(key => key);

			// No key is both 1 and 2, so the conjunction is empty; the disjunction gives 1 and 2;
			// the negated key 1 gives 2 and 3.
			Assert.Empty(Read(new ConjunctiveWhere { Conditions = new[] { Key(1), Key(2) } }));
			Assert.Equal(new[] { 1, 2 }, Read(new DisjunctiveWhere { Conditions = new[] { Key(1), Key(2) } }));
			Assert.Equal(new[] { 2, 3 }, Read(new ConjunctiveWhere { Conditions = new[] { Key(1, true) } }));
		}

		[Fact]
		public void TypeElementPropertiesBecomeColumns()
		{
			// Built from an entity type, the table gets key, is_ring and geom first, then one
			// lower-cased column per stored property; information_schema reports the PostGIS
			// geometry type as USER-DEFINED.
			using var wrapper = new PostGisWrapper(Options, _run, new EntityType(typeof(Cow)));
			Assert.Empty(wrapper.ScanKeys());
			Assert.Equal("key integer, is_ring boolean, geom USER-DEFINED, " +
			             "name text, age integer, weight double precision, alive boolean", Columns("cow"));
		}

		[Fact]
		public void ReadKeysSelectsByStoredAttributesAndClearLeavesAUsableTable()
		{
			using var wrapper = new PostGisWrapper(Options, _run, new EntityType(typeof(Tree)));
			// Keys 0 and 4 both hold oak 20, so the first selection returns two keys.
			var trees = new[] { ("oak", 20), ("oak", 15), ("pine", 20), ("lake", 0), ("oak", 20), ("birch", 20), ("pine", 12) }
				.Select((tree, index) => new VectorStructuredData
				{
					Geometry = new Point(10, 50 + index),
					Data = new Dictionary<string, object> { ["kind"] = tree.Item1, ["height"] = tree.Item2 }
				}).ToList();
			for (var key = 0; key < trees.Count; key++) wrapper.Insert(key, trees[key]);
			var selections = new ISelection[]
			{
				new ConjunctiveWhere { Conditions = new Condition[]
					{ new EqualityCondition { Attribute = "kind", Value = "oak" }, new EqualityCondition { Attribute = "height", Value = 20 } } },
				new DisjunctiveWhere { Conditions = new Condition[]
					{ new EqualityCondition { Attribute = "kind", Value = "pine" }, new EqualityCondition { Attribute = "kind", Value = "lake" } } }
			};

			Assert.Equal(new[] { 0, 4 }, wrapper.ReadKeys(new Query { SelectionClause = selections[0] }).OrderBy(key => key));
			// Each selection run in SQL must give the keys that evaluating it in memory on the
			// inserted data gives, for example pine or lake gives 2, 3 and 6.
			foreach (var selection in selections)
				Assert.Equal(Enumerable.Range(0, trees.Count).Where(key => selection.Evaluate(trees[key].Data)),
					wrapper.ReadKeys(new Query { SelectionClause = selection }).OrderBy(key => key));

			// After Clear the wrapper still accepts an insert, and only key 9 remains.
			wrapper.Clear();
			wrapper.Insert(9, trees[0]);
			Assert.Equal(new[] { 9 }, wrapper.ScanKeys());
		}

		[Fact]
		public void CreatesTheSpatialExtensionInADatabaseWithoutItAndClosesTheConnection()
		{
			var database = "bare_" + Guid.NewGuid().ToString("N");
			Sql($"CREATE DATABASE {database}");
			try
			{
				var connection = Connect(database);
				connection.Open();
				// This constructor takes an already open connection to a database without the
				// spatial extension.
				var wrapper = new PostGisWrapper(connection, _run, "shapes");
				wrapper.Insert(1, new GeometryData(1, new Point(10, 53)));
				Assert.Equal(new[] { 1 }, wrapper.ScanKeys());
				wrapper.Dispose();
				// Disposing the wrapper closes the connection it was given.
				Assert.Equal(ConnectionState.Closed, connection.State);
			}
			finally
			{
				// FORCE drops the database even if connections to it remain.
				Sql($"DROP DATABASE {database} WITH (FORCE)");
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			// CASCADE removes every table the test created in its schema.
			Sql($"DROP SCHEMA IF EXISTS \"{_run}\" CASCADE");
		}
	}
}
