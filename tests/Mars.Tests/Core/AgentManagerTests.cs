/*
 * Builds the CoreModel container from its config and resolves the layers. It then tests how
 * AgentManagerImpl produces agents from CSV-mapped data, constants, passed-in dependencies and
 * declared defaults. Spawn registers agents in the runtime model's ExecutionAgentTypeGroups and
 * initializes them on the layer, while Create only constructs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Core.Data;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Data;
using Xunit;

namespace Mars.Tests.Core
{
	public class AgentManagerTests
	{
		private readonly RuntimeModel _runtimeModel = new();
		private readonly AgentManagerImpl _manager;
		private readonly FieldLayer _field;

		/// <summary>
		/// The order matters: CreateModel loads the config, and Resolve then builds the layers, so
		/// _field is the same instance the agents receive in Init.
		/// </summary>
		public AgentManagerTests()
		{
			var loader = new ConfigLoaderImpl();
			var container = CoreModel.NewContainer(loader);
			container.CreateModel(container.ModelDescription, CoreModel.Config());
			container.Resolve(container.ModelDescription);
			_field = (FieldLayer)container.Layers[typeof(FieldLayer)];
			_manager = new AgentManagerImpl(loader, _runtimeModel, container,
				new SerializerManager(loader, new SimulationContext(), _runtimeModel, container));
		}

		[Fact]
		public void SpawnCreatesCountAgentsFromTheMappedFile()
		{
			// The count of 2 limits Cow to the first two of the three CSV rows. Name comes from
			// the "label" column and herd from a constant.
			var cows = _manager.Spawn<Cow, FieldLayer>().ToList();

			Assert.Equal(2, cows.Count);
			Assert.Equal(new[] { "Berta", "Clara" }, cows.Select(cow => cow.Name));
			Assert.Equal(new[] { 410.5, 380 }, cows.Select(cow => cow.Weight));
			Assert.All(cows, cow => Assert.Equal("south", cow.Herd));
			Assert.All(cows, cow => Assert.Same(_field, cow.Layer));
			Assert.All(cows, cow => Assert.NotEqual(Guid.Empty, cow.ID));
			Assert.Equal(2, _runtimeModel.ExecutionAgentTypeGroups[typeof(Cow)].Count);
		}

		[Fact]
		public void CreateFillsConstructorParametersFromTheData()
		{
			// Calf has no count, so every CSV row becomes one agent and its constructor parameters
			// are filled from that row. Create registers nothing in the runtime model.
			var calves = _manager.Create<Calf>().ToList();

			Assert.Equal(new[] { "Berta", "Clara", "Dora" }, calves.Select(calf => calf.Name));
			Assert.Equal(new[] { 3, 2, 4 }, calves.Select(calf => calf.Age));
			Assert.Empty(_runtimeModel.ExecutionAgentTypeGroups);
		}

		[Fact]
		public void SpawnCreatesTheCountWithoutData()
		{
			// Ram has a count but no file, so two agents are built without any data rows.
			var rams = _manager.Spawn<Ram, FieldLayer>().ToList();

			Assert.Equal(2, rams.Count);
			Assert.All(rams, ram => Assert.Same(_field, ram.Layer));
			Assert.Equal(2, _runtimeModel.ExecutionAgentTypeGroups[typeof(Ram)].Count);
		}

		[Fact]
		public void CreateMatchesDependenciesByInterfaceAndConvertsConstants()
		{
			var herdbook = new Herdbook();

			// The passed Herdbook fills both the IHerdbook constructor parameter and the
			// "registry" property. Ram's constant 4 from the config becomes its int age.
			var ewe = _manager.Create<Ewe>(new List<IModelObject> { herdbook }).First();
			var ram = _manager.Create<Ram>(new List<IModelObject> { herdbook }).First();

			Assert.Same(herdbook, ewe.Book);
			Assert.Same(herdbook, ewe.Registry);
			Assert.Equal(4, ram.Age);
		}

		[Fact]
		public void CreateWithoutMappingTakesTheDeclaredDefault()
		{
			// Lamb has no mapping in the config, so its constructor default of 1 is used.
			Assert.Equal(1, _manager.Create<Lamb>().First().Age);
		}

		[Fact]
		public void CreateThrowsForAMissingRequiredInput()
		{
			// The record lacks Cow's required "weight", so creating from it throws.
			var record = new VectorStructuredData { Data = new Dictionary<string, object> { ["label"] = "Erna" } };

			Assert.Throws<ArgumentException>(() =>
				_manager.Create<Cow, FieldLayer>(new[] { record }, null, null).ToList());
		}
	}
}
