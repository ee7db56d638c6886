/*
 * Builds a small simulation for the output tests: sheep and cows on a field layer, a weather layer
 * and a 4 x 2 raster layer, created from inline JSON and resolved through a ModelContainer.
 * OutputRun's constructor registers layers and agent types, writes the config, resolves it, then
 * creates a SerializerManager and hands it to the agent manager that spawns both herds. Tests then
 * find each spawned agent's entity proxy through LoggerOf and ProxyOf. Loader, Context and
 * RuntimeModel stay public so that tests can move ticks and build adapters over the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mars.Core.Data;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Core.Model.Implementation;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;

namespace Mars.Tests.Core.Output
{
	public enum Wool
	{
		Fine,
		Coarse
	}

	public class Sheep : IAgent<FieldLayer>, IPositionable
	{
		public Guid ID { get; set; }

		[PropertyDescription(Name = "name")]
		public string Name { get; set; }

		[PropertyDescription(Name = "weight")]
		public double Weight { get; set; }

		[PropertyDescription(Name = "age")]
		public int Age { get; set; }

		/// <summary>
		/// Wool carries no description attribute, yet the proxy tests still find it in every output
		/// form, written as the string Coarse in JSON and kept as the enum value in frames.
		/// </summary>
		public Wool Wool { get; set; } = Wool.Coarse;

		/// <summary>
		/// Excluded from every output form; the proxy tests look for the default "hidden" in the
		/// binary form to prove it.
		/// </summary>
		[PropertyDescription(Ignore = true)]
		public string Secret { get; set; } = "hidden";

		/// <summary>
		/// A null position makes the proxy's IsPositionSerializable return false for any box.
		/// </summary>
		public Position Position { get; set; }

		public void Init(FieldLayer layer)
		{
		}

		public void Tick()
		{
		}
	}

	/// <summary>A raster of 4 x 2 cells of size 1, with values 0.5 to 4.</summary>
	public class PastureLayer : IRasterLayer
	{
		public BoundingBox Extent => new(Position.CreatePosition(0, 0), Position.CreatePosition(4, 2));

		public double CellWidth => 1;

		public double CellHeight => 1;

		/// <summary>
		/// Eight values, one per cell of the 4 x 2 extent; the live view test expects exactly 8
		/// cells and a maxX of 4.
		/// </summary>
		public IEnumerable<double> SerializeValueCells() => new[] { 0.5, 1, 1.5, 2, 2.5, 3, 3.5, 4 };
	}

	/// <summary>
	/// A resolved model with three sheep at (10, 53.5), (11, 53.5), (12, 53.5) and two cows from
	/// cows.csv, spawned through a <see cref="SerializerManager"/>.
	/// </summary>
	internal sealed class OutputRun
	{
		public readonly ConfigLoaderImpl Loader = new();
		/// <summary>
		/// The live view test reads this MaxTicks of 10 back from the progress socket.
		/// </summary>
		public readonly SimulationContext Context = new() { MaxTicks = 10 };
		public readonly RuntimeModel RuntimeModel = new();
		public readonly ModelContainer Container;
		public readonly SerializerManager Serializers;
		public readonly List<Sheep> Sheep;
		public readonly List<Cow> Cows;

		/// <param name="sheep">more JSON members of the sheep mapping, each with a leading comma</param>
		/// <param name="cow">the same for the cow mapping</param>
		/// <param name="globals">JSON members of the globals</param>
		public OutputRun(string sheep = "", string cow = "", string globals = "")
		{
			Container = new ModelContainer(Loader);
			Container.AddLayer<FieldLayer>();
			// The weather layer is registered under its interface type rather than its class.
			Container.AddLayer<WeatherLayer>(typeof(IWeatherLayer));
			Container.AddLayer<PastureLayer>();
			Container.AddAgent<Sheep, FieldLayer>();
			Container.AddAgent<Cow, FieldLayer>();
			// Backslashes become forward slashes because the path is placed inside a JSON string,
			// where a backslash would start an escape.
			var csv = Path.Combine(AppContext.BaseDirectory, "Data", "core", "cows.csv").Replace('\\', '/');
			// A new GUID in the id gives each OutputRun a different model id, and the sheep, cow
			// and globals texts are spliced in unchanged, so they must already be valid JSON
			// members.
			Container.CreateModel(Container.ModelDescription, $$"""
			{
				"id": "output-{{Guid.NewGuid():N}}",
				"globals": { {{globals}} },
				"layers": [
					{ "name": "WeatherLayer", "individual": [ {{CoreModel.WeatherMapping}} ] },
					{ "name": "FieldLayer", "individual": [ {{CoreModel.FieldMapping}} ] }
				],
				"agents": [
					{ "name": "Sheep", "file": "{{csv}}", "individual": [ { "name": "name", "field": "label" } ] {{sheep}} },
					{ "name": "Cow", "count": 2, "file": "{{csv}}",
					  "individual": [ { "name": "name", "field": "label" }, { "name": "herd", "value": "south" } ] {{cow}} }
				]
			}
			""");
			Container.Resolve(Container.ModelDescription);

			// The serializer manager is built before the agent manager because the agent manager
			// takes it, and the tests then find one proxy per spawned agent.
			Serializers = new SerializerManager(Loader, Context, RuntimeModel, Container);
			var agents = new AgentManagerImpl(Loader, RuntimeModel, Container, Serializers);
			Sheep = agents.Spawn<Sheep, FieldLayer>().ToList();
			// Positions are set after spawning, so the sheep sit at x 10, 11 and 12 whatever the
			// spawn gave them.
			for (var i = 0; i < Sheep.Count; i++) Sheep[i].Position = Position.CreatePosition(10 + i, 53.5);
			Cows = agents.Spawn<Cow, FieldLayer>().ToList();
		}

		/// <summary>
		/// Picks the single model type whose MetaType is T and uses it as the key into
		/// EntityLoggers; Single throws if T is not registered exactly once.
		/// </summary>
		public IGeneratedTypeLogger LoggerOf<T>() =>
			Serializers.EntityLoggers[Loader.ModelDescription.Types.Single(type => type.MetaType == typeof(T))];

		/// <summary>
		/// Matches the proxy by agent ID; Single throws when no proxy or more than one has that id.
		/// </summary>
		public IGeneratedEntityLogger ProxyOf<T>(T agent) where T : IAgent =>
			LoggerOf<T>().EntityProxies.Single(proxy => proxy.Id == agent.ID);
	}
}
