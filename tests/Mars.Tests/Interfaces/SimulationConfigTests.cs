/*
 * Tests reading a simulation config from JSON. One sample document sets globals, a layer, an agent
 * and an entity, and the tests check the parsed values, including short strings that become enum
 * values and the fallback for an unknown output kind. Further tests cover an empty document, the
 * two-name rule for point column names, and converters used with explicit settings or through the
 * types' own setup.
 */
using System;
using System.Linq;
using System.Text;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Newtonsoft.Json;
using Xunit;

namespace Mars.Tests.Interfaces
{
	public class SimulationConfigTests
	{
		/// <summary>
		/// endPoint uses a dotted, day-first format unlike startPoint's ISO form, and the entity's
		/// outputKind is deliberately not a known kind.
		/// </summary>
		private const string Json = @"{
  ""id"": ""sim-1"",
  ""globals"": {
    ""startPoint"": ""2020-01-01T08:00:00"", ""endPoint"": ""02.01.2020 10:30"", ""deltaTUnit"": ""h"",
    ""mongoOptions"": { ""host"": ""127.0.0.1"", ""port"": 27018, ""databaseName"": ""db"" },
    ""webSocketOptions"": { ""sendingIntervalInMilliseconds"": 20 },
    ""inputOutputOptions"": { ""culture"": ""de-DE"" }
  },
  ""layers"": [ {
    ""name"": ""Streets"", ""file"": ""streets.geojson"",
    ""inputConfiguration"": { ""encoding"": ""utf-16"", ""modalities"": [""Walking"", ""CarDriving""], ""isBidirectedGraph"": true },
    ""processing"": [ { ""kind"": ""knn"" } ],
    ""mapping"": [ { ""parameter"": ""Speed"", ""value"": 3 } ]
  } ],
  ""agents"": [ {
    ""name"": ""Walker"", ""count"": 4, ""output"": ""csv-output"", ""outputKind"": ""delta"",
    ""individuals"": [ { ""name"": ""Age"", ""field"": ""age"" } ],
    ""outputFilter"": [ { ""name"": ""Color"", ""values"": [""red""], ""operator"": ""exclude"" } ]
  } ],
  ""entities"": [ { ""name"": ""Car"", ""outputs"": [ { ""kind"": ""redis"" } ], ""outputKind"": ""unknown-kind"" } ]
}";

		[Fact]
		public void DeserializeReadsGlobalsAndEveryMappingKind()
		{
			var config = SimulationConfig.Deserialize(Json);

			Assert.Equal("sim-1", config.SimulationIdentifier);
			var globals = config.Globals;
			Assert.Equal(new DateTime(2020, 1, 1, 8, 0, 0), globals.StartPoint);
			Assert.Equal(new DateTime(2020, 1, 2, 10, 30, 0), globals.EndPoint);
			// The short unit "h" is expected to read as hours.
			Assert.Equal(TimeSpanUnit.Hours, globals.DeltaTUnit);
			Assert.Equal(27018, globals.MongoOptions.Port);
			Assert.Equal("db", globals.MongoOptions.DatabaseName);
			Assert.Equal(20, globals.WebSocketOptions.SendingIntervalInMilliseconds);
			Assert.Equal("de-DE", globals.InputOutputOptions.CultureInfo.Name);
			Assert.Equal(3, globals.OptionSet.Count(option => option == null));

			var layer = Assert.Single(config.LayerMappings);
			Assert.Equal("streets.geojson", layer.File);
			// "utf-16" is compared against Encoding.Unicode, whose web name is "utf-16".
			Assert.Equal(Encoding.Unicode.WebName, layer.InputConfiguration.Encoding.WebName);
			// The JSON key isBidirectedGraph fills the IsBiDirectedImport property.
			Assert.True(layer.InputConfiguration.IsBiDirectedImport);
			Assert.Equal(new[] { SpatialModalityType.Walking, SpatialModalityType.CarDriving },
				layer.InputConfiguration.Modalities.OrderBy(m => m));
			Assert.Equal(ProcessingTargetType.KnnGraph, Assert.Single(layer.Processing).Kind);
			// Json.NET reads untyped JSON integers as Int64, so the mapped value 3 compares equal
			// to 3L, not to int 3.
			Assert.Equal(3L, layer.ParameterMapping["Speed"].Value);

			var agent = Assert.Single(config.AgentMappings);
			Assert.Equal(4, agent.InstanceCount);
			// "csv-output" maps to the Csv target and "delta" to the Delta kind.
			Assert.Equal(OutputTargetType.Csv, agent.OutputTarget);
			Assert.Equal(OutputKind.Delta, agent.OutputKind);
			Assert.Equal("age", agent.ParameterMapping["Age"].FieldName);
			var filter = Assert.Single(agent.OutputFilter);
			Assert.Equal(ContainsOperator.Exclude, filter.Operator);
			Assert.Equal("red", Assert.Single(filter.Values));

			var entity = Assert.Single(config.EntityMappings);
			// The output target comes from the kind of the first entry in the outputs array.
			Assert.Equal(OutputTargetType.Redis, entity.OutputTarget);
			// An unrecognised outputKind string is expected to fall back to Full instead of
			// failing.
			Assert.Equal(OutputKind.Full, entity.OutputKind);
			// TypeMappings joins layer, agent and entity mappings, so the count is 1 + 1 + 1 = 3.
			Assert.Equal(3, config.TypeMappings.Count());
		}

		[Fact]
		public void DeserializeWithoutIdCreatesOne()
		{
			// With no id in an empty object, a fresh GUID string becomes the identifier, and no
			// mappings exist.
			var config = SimulationConfig.Deserialize("{}");
			Assert.True(Guid.TryParse(config.SimulationIdentifier, out _));
			Assert.Empty(config.TypeMappings);
		}

		[Fact]
		public void PointColumnNamesNeedTwoNamesOrNone()
		{
			// A single column name is rejected by the setter, while a default instance round-trips
			// with the names left null.
			Assert.Throws<ArgumentException>(() => new InputConfiguration { PointColumnNames = new[] { "x" } });
			var copy = JsonConvert.DeserializeObject<InputConfiguration>(JsonConvert.SerializeObject(new InputConfiguration()));
			Assert.Null(copy.PointColumnNames);
		}

		[Fact]
		public void ConvertersReadWhatTheyClaimUnderDefaultSettings()
		{
			// Both converters are registered explicitly here; the last two checks use no settings
			// and rely only on what the types declare themselves.
			var settings = new JsonSerializerSettings
				{ Converters = { new Mars.Interfaces.Model.Converters.ProcessingTargetConverter(), new Mars.Interfaces.Model.Converters.TimeSpanUnitConverter() } };

			// "postgres" is an alias for PostGis and the capital "M" maps to months.
			Assert.Equal(ProcessingTargetType.PostGis, JsonConvert.DeserializeObject<ProcessingTargetType>("\"postgres\"", settings));
			Assert.Equal(TimeSpanUnit.Months, JsonConvert.DeserializeObject<TimeSpanUnit>("\"M\"", settings));
			var processing = JsonConvert.SerializeObject(new Processing { Kind = ProcessingTargetType.KnnGraph });
			Assert.Equal(ProcessingTargetType.KnnGraph, JsonConvert.DeserializeObject<Processing>(processing).Kind);
			var globals = JsonConvert.DeserializeObject<Globals>("{ \"startPoint\": \"2020-01-01T08:00:00\" }");
			Assert.Equal(new DateTime(2020, 1, 1, 8, 0, 0), globals.StartPoint);
		}
	}
}
