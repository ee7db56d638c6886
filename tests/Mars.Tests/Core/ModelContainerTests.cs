/*
 * Tests the ModelContainer steps on CoreModel. CreateModel parses the config and links mappings to
 * types, Validate reports a mapping without a type, and BuildOrder orders layers by dependency.
 * Resolve builds the layers from mapped values and throws when a required value or a constructor
 * parameter cannot be filled.
 */
using System.Linq;
using Mars.Core.Model.Exceptions;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using Xunit;

namespace Mars.Tests.Core
{
	public class ModelContainerTests
	{
		[Fact]
		public void CreateModelMatchesTheConfigMappingsToTheTypes()
		{
			var container = CoreModel.NewContainer();
			var description = container.ModelDescription;

			var config = container.CreateModel(description, CoreModel.Config());
			var mappings = container.Match(description, config);

			Assert.Equal("core-test", container.ConfigLoader.SimulationIdentifier);
			// The five matches are the two layers and three agents, which leaves out Ghost.
			Assert.Equal(5, mappings.Count);
			var weather = description.LayerTypes.Single(type => type.MetaType == typeof(WeatherLayer));
			Assert.Same(weather, config.LayerMappings[0].Type);
			// The link goes both ways, from mapping to type and from type back to its mapping.
			Assert.Same(config.LayerMappings[0], weather.Mapping);
			// The Cow data table holds all three CSV rows, even though Cow's count is 2.
			Assert.Equal(3, config.AgentMappings[0].DataContainer.DataTable.Rows.Count);
		}

		[Fact]
		public void ValidateReportsAMappingThatNamesNoType()
		{
			var container = CoreModel.NewContainer();
			var config = container.CreateModel(container.ModelDescription, CoreModel.Config());

			var result = Assert.Single(container.Validate(container.ModelDescription, config));

			Assert.Equal("Ghost", result.Mapping.Name);
		}

		[Fact]
		public void BuildOrderPutsALayerAfterTheLayerItTakes()
		{
			var container = CoreModel.NewContainer();

			var order = container.BuildOrder(container.ModelDescription);

			Assert.Equal(new[] { typeof(WeatherLayer), typeof(FieldLayer) }, order.Select(type => type.MetaType));
		}

		[Fact]
		public void ResolveBuildsTheLayersWithMappedValuesAndTheirDependency()
		{
			var container = CoreModel.NewContainer();
			container.CreateModel(container.ModelDescription, CoreModel.Config());
			// CreateModel only reads the config; no layer exists until Resolve.
			Assert.Empty(container.Layers);

			var built = container.Resolve(container.ModelDescription);

			Assert.Equal(2, built.Layers.Count);
			var weather = Assert.IsType<WeatherLayer>(container.Layers[typeof(WeatherLayer)]);
			// The same instance is stored under both the class and its interface.
			Assert.Same(weather, container.Layers[typeof(IWeatherLayer)]);
			Assert.Equal(21.5, weather.Temperature);
			Assert.Equal("north", weather.Region);
			Assert.Equal(3, weather.Rain);
			var field = Assert.IsType<FieldLayer>(container.Layers[typeof(FieldLayer)]);
			Assert.Equal(40, field.Size);
			Assert.Same(weather, field.Weather);
		}

		[Fact]
		public void ResolveRejectsARequiredLayerPropertyWithoutMapping()
		{
			var container = CoreModel.NewContainer();
			// An empty field mapping leaves the required "size" unmapped.
			container.CreateModel(container.ModelDescription, CoreModel.Config(field: ""));

			Assert.Throws<InvalidMappingException>(() => container.Resolve(container.ModelDescription));
		}

		[Fact]
		public void ResolveRejectsAnUnmappedConstructorParameterWithoutDefault()
		{
			var container = CoreModel.NewContainer();
			// This weather mapping drops the temperature, and that constructor parameter has no
			// default.
			container.CreateModel(container.ModelDescription, CoreModel.Config(weather: """{"name":"rain","value":1}"""));

			Assert.Throws<ModelResolutionException>(() => container.Resolve(container.ModelDescription));
		}
	}
}
