/*
 * Tests how a model description registers agent, layer and entity types, and how each type wrapper
 * reads properties and picks a constructor. The small fixture types here are the input: a layer
 * with a marked constructor, an abstract agent base carrying a position and an attribute-described
 * required property, a sheep subclass whose only constructor takes two arguments, and a plain
 * entity. The tests either build a description from them or wrap a single type, then assert on
 * what is registered, which properties count as input or output, and which constructor is chosen.
 */
using System;
using System.Linq;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using Xunit;

namespace Mars.Tests.Interfaces
{
	public interface IGroundLayer : ILayer
	{
	}

	public class GroundLayer : IGroundLayer
	{
		public GroundLayer()
		{
		}

		/// <summary>
		/// Marked constructor; the constructor theory expects this one-parameter constructor to win
		/// over the parameterless one above.
		/// </summary>
		[ActiveConstructor]
		public GroundLayer(int size)
		{
			Size = size;
		}

		public int Size { get; set; }
	}

	public abstract class AnimalBase : IAgent<GroundLayer>, IPositionable
	{
		public Guid ID { get; set; }

		public Position Position { get; set; }

		/// <summary>
		/// The attribute's Name and Required values are expected to surface on the property
		/// description, as checked in the properties test.
		/// </summary>
		[PropertyDescription(Name = "age", Required = true)]
		public int Age { get; set; }

		public void Init(GroundLayer layer) => Layer = layer;

		public void Tick()
		{
		}

		public GroundLayer Layer { get; set; }
	}

	public class Sheep : AnimalBase
	{
		/// <summary>
		/// Sheep's only constructor, so the theory expects its two parameters even though it is
		/// neither marked nor parameterless.
		/// </summary>
		public Sheep(string name, double weight)
		{
			Name = name;
		}

		public string Name { get; }

		/// <summary>
		/// Ignore is set, yet the properties test still expects Weight among the output properties.
		/// </summary>
		[PropertyDescription(Ignore = true)]
		public double? Weight { get; set; }

		public DayOfWeek? Day { get; set; }

		public RegisterAgent Register { get; set; }

		public int[] Numbers { get; set; }
	}

	public class Stone : IEntity
	{
		public Guid ID { get; set; }
	}

	public class ModelDescriptionTests
	{
		[Fact]
		public void AddDescribesTypesOnceAndAddsTheAgentsLayer()
		{
			var description = new ModelDescription();

			// Adding an agent also registers its layer type, which is why exactly one layer entry
			// exists right after this call.
			var agent = description.AddAgent<Sheep, GroundLayer>("sheep");
			var layer = Assert.Single(description.LayerTypes);

			Assert.Same(layer, agent.LayerReference);
			Assert.Equal("sheep", agent.Name);
			Assert.Equal(typeof(Sheep).FullName, agent.TypeName);
			// A type that is already described yields null on a second add, whatever name is
			// given, so the type count stays at three: layer, sheep and stone.
			Assert.Null(description.AddLayer<GroundLayer>("again", new[] { typeof(IGroundLayer) }));
			Assert.Null(description.AddAgent<Sheep, GroundLayer>());
			Assert.NotNull(description.AddEntity<Stone>());
			Assert.Null(description.AddEntity<Stone>("stone"));
			Assert.Equal(3, description.Types.Count);
			Assert.All(description.Types, type => Assert.Same(description, type.ModelDescription));
			Assert.Empty(layer.Mapping.IndividualMapping);
		}

		[Fact]
		public void PropertiesFollowTheTypeAndItsBases()
		{
			var agent = new AgentType(typeof(Sheep));

			// Inherited members of AnimalBase, such as Age, ID, Layer and Position, are expected
			// next to Sheep's own members.
			Assert.Equal(new[] { "Age", "Day", "ID", "Layer", "Name", "Numbers", "Position", "Register", "Weight" },
				agent.Properties.Keys.OrderBy(k => k));
			// Name has only a getter and is not an input; Day, Numbers and Weight are settable yet
			// also stay out of the expected input set.
			Assert.Equal(new[] { "Age", "Layer", "Register" },
				agent.InputProperties.Select(p => p.Name).OrderBy(n => n));
			Assert.Equal(new[] { "Age", "Day", "Name", "Weight" },
				agent.OutputProperties.Select(p => p.Name).OrderBy(n => n));

			var age = agent.Properties["Age"];
			Assert.True(age.Required);
			Assert.Equal("age", age.Description.Name);
			Assert.True(agent.Properties["Weight"].Ignore);
			Assert.True(agent.Properties["Weight"].IsNullablePrimitive);
			Assert.True(agent.Properties["Position"].IsPosition);
			Assert.True(agent.Properties["Position"].IsMappingProperty);
			Assert.False(agent.Properties["Numbers"].IsMappingProperty);
		}

		/// <summary>
		/// GroundLayer picks its marked one-argument constructor, Sheep its only two-argument
		/// constructor, and Stone its implicit parameterless constructor.
		/// </summary>
		[Theory]
		[InlineData(typeof(GroundLayer), 1)]
		[InlineData(typeof(Sheep), 2)]
		[InlineData(typeof(Stone), 0)]
		public void ActiveConstructorPrefersMarkedThenParameterlessThenOnlyOne(Type type, int parameters)
		{
			var constructor = new EntityType(type).ActiveConstructor;
			Assert.Equal(parameters, constructor.Parameters.Length);
		}

		[Fact]
		public void ActiveConstructorIsNullWhenAmbiguous()
		{
			// Uri has several public constructors, none marked and none parameterless, so no
			// single choice exists.
			Assert.Null(new EntityType(typeof(Uri)).ActiveConstructor);
		}

		[Fact]
		public void LayerTypeRecognisesLayersAndKeepsInterfaces()
		{
			var layer = new ModelDescription().AddLayer<GroundLayer>("ground", new[] { typeof(IGroundLayer) });

			Assert.True(LayerType.IsLayerType(typeof(GroundLayer)));
			Assert.False(LayerType.IsLayerType(typeof(Sheep)));
			Assert.Equal(new[] { typeof(IGroundLayer) }, layer.Interfaces);
			// Same checks reference identity: TypeInterfaces must be the very array stored as
			// Interfaces.
			Assert.Same(layer.TypeInterfaces, layer.Interfaces);
		}
	}
}
