/*
 * The test model shared by the core tests. A weather layer and a field layer depend on each other
 * through IWeatherLayer, and several agent types take their values in different ways: properties,
 * constructor parameters, constants, dependencies and defaults. CoreModel registers the layers and
 * three of the agents in a ModelContainer and writes the JSON config. The config takes its layer
 * mappings as strings, so tests can drop or change them.
 */
using System;
using System.IO;
using Mars.Core.Model;
using Mars.Core.Model.Implementation;
using Mars.Interfaces;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Layers;

namespace Mars.Tests.Core
{
	public interface IWeatherLayer : ILayer
	{
	}

	public class WeatherLayer : IWeatherLayer
	{
		/// <summary>
		/// Temperature is mapped by the constructor parameter name. The region has no mapping, so
		/// resolution uses its default "north".
		/// </summary>
		public WeatherLayer(double temperature, string region = "north")
		{
			Temperature = temperature;
			Region = region;
		}

		public double Temperature { get; }

		public string Region { get; }

		/// <summary>
		/// Set from the "rain" mapping, which is 3 in the default config.
		/// </summary>
		[PropertyDescription(Name = "rain")]
		public int Rain { get; set; }
	}

	/// <summary>Takes the weather layer in its constructor.</summary>
	public class FieldLayer : ILayer
	{
		/// <summary>
		/// Resolves because the container also registers WeatherLayer under IWeatherLayer, and that
		/// registration is why the weather layer is built first.
		/// </summary>
		public FieldLayer(IWeatherLayer weather)
		{
			Weather = weather;
		}

		public IWeatherLayer Weather { get; }

		/// <summary>
		/// Required: an empty field mapping makes Resolve throw InvalidMappingException.
		/// </summary>
		[PropertyDescription(Name = "size", Required = true)]
		public int Size { get; set; }
	}

	public class Cow : IAgent<FieldLayer>
	{
		private FieldLayer _layer;

		public Guid ID { get; set; }

		[PropertyDescription(Name = "name")]
		public string Name { get; set; }

		[PropertyDescription(Name = "weight", Required = true)]
		public double Weight { get; set; }

		[PropertyDescription(Name = "herd")]
		public string Herd { get; set; }

		public FieldLayer Layer => _layer;

		/// <summary>
		/// Init keeps the layer so that Layer returns it after spawning.
		/// </summary>
		public void Init(FieldLayer layer) => _layer = layer;

		public void Tick()
		{
		}
	}

	public class Calf : IAgent
	{
		/// <summary>
		/// Has only this constructor, so the name and age can only come from the parameters.
		/// </summary>
		public Calf(string name, int age)
		{
			Name = name;
			Age = age;
		}

		public Guid ID { get; set; }

		public string Name { get; }

		public int Age { get; }

		public void Tick()
		{
		}
	}

	/// <summary>Takes its age from a constant mapping; the config gives a count and no file.</summary>
	public class Ram : IAgent<FieldLayer>
	{
		public Ram()
		{
		}

		/// <summary>
		/// The attribute picks this constructor over the parameterless one, and the tests expect
		/// Age 4 from the config constant.
		/// </summary>
		[ActiveConstructor]
		public Ram(int age) => Age = age;

		public Guid ID { get; set; }

		public int Age { get; }

		public FieldLayer Layer { get; private set; }

		public void Init(FieldLayer layer) => Layer = layer;

		public void Tick()
		{
		}
	}

	public interface IHerdbook : IModelObject
	{
	}

	public class Herdbook : IHerdbook
	{
	}

	/// <summary>Takes a dependency by its interface, in the constructor and in a property.</summary>
	public class Ewe : IAgent
	{
		public Ewe(IHerdbook book) => Book = book;

		public Guid ID { get; set; }

		public IHerdbook Book { get; }

		[PropertyDescription(Name = "registry")]
		public IHerdbook Registry { get; set; }

		public void Tick()
		{
		}
	}

	/// <summary>Has no mapping in the config; its age falls back to the declared default.</summary>
	public class Lamb : IAgent
	{
		public Lamb(int age = 1) => Age = age;

		public Guid ID { get; set; }

		public int Age { get; }

		public void Tick()
		{
		}
	}

	internal static class CoreModel
	{
		/// <summary>
		/// Each constant is a list of comma-separated mapping objects spliced into an "individual"
		/// array; an empty string leaves that array empty.
		/// </summary>
		public const string WeatherMapping = """{"name":"temperature","value":21.5},{"name":"rain","value":3}""";
		public const string FieldMapping = """{"name":"size","value":40}""";

		public static ModelContainer NewContainer(IConfigLoader loader = null)
		{
			// The caller can pass its own loader and keep reading the loaded config through it, as
			// AgentManagerTests does.
			var container = loader == null ? new ModelContainer() : new ModelContainer(loader);
			container.AddLayer<FieldLayer>();
			// Also registered under IWeatherLayer, so FieldLayer's constructor parameter can be
			// resolved.
			container.AddLayer<WeatherLayer>(typeof(IWeatherLayer));
			container.AddAgent<Cow, FieldLayer>();
			container.AddAgent<Calf, FieldLayer>();
			container.AddAgent<Ram, FieldLayer>();
			return container;
		}

		/// <summary>The config: both layers, two agents on the CSV file, one by count, and a mapping of no type.</summary>
		public static string Config(string weather = WeatherMapping, string field = FieldMapping)
		{
			// Backslashes become forward slashes so a Windows path does not create escape
			// sequences in the JSON string.
			var csv = Path.Combine(AppContext.BaseDirectory, "Data", "core", "cows.csv").Replace('\\', '/');
			// With $$ in the raw string, {{...}} interpolates while single braces stay literal
			// JSON. "Ghost" names no registered type.
			return $$"""
			{
				"id": "core-test",
				"layers": [
					{ "name": "WeatherLayer", "individual": [ {{weather}} ] },
					{ "name": "FieldLayer", "individual": [ {{field}} ] }
				],
				"agents": [
					{ "name": "Cow", "count": 2, "file": "{{csv}}",
					  "individual": [ { "name": "name", "field": "label" }, { "name": "herd", "value": "south" } ] },
					{ "name": "Calf", "file": "{{csv}}", "individual": [ { "name": "name", "field": "label" } ] },
					{ "name": "Ram", "count": 2, "individual": [ { "name": "age", "value": 4 } ] }
				],
				"entities": [ { "name": "Ghost" } ]
			}
			""";
		}
	}
}
