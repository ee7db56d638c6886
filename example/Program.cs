/*
 * Runs a small model of sheep walking on a pasture. PastureLayer holds a cartesian environment of
 * Sheep, and each sheep inserts itself there in Init and moves along its bearing in Tick, copying
 * the new coordinate back into X and Y. Main registers both types in a ModelContainer, builds and
 * resolves the model from config.json, and spawns the flock through an AgentManagerImpl. It then
 * ticks every sheep twice by hand and prints where each one ended. Last, it looks into a cone from
 * a gate point and lists the records with geometry read from pasture.geojson.
 */
using System;
using System.IO;
using System.Linq;
using Mars.Common.Data;
using Mars.Components.Environments.Cartesian;
using Mars.Core.Data;
using Mars.Core.Executor;
using Mars.Core.Model.Implementation;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using NetTopologySuite.Geometries;
using Position = Mars.Interfaces.Environments.Position;

namespace Mars.Example
{
	/// <summary>
	/// A pasture whose sheep walk in a cartesian environment.
	/// </summary>
	public class PastureLayer : ILayer
	{
		[PropertyDescription(Name = "grassHeight")]
		public int GrassHeight { get; set; }

		/// <summary>
		/// Collisions are set to Pass, the same kind that each sheep's HandleCollision returns.
		/// </summary>
		public CartesianEnvironment<Sheep> Environment { get; } = new() { DefaultCollision = CollisionKind.Pass };
	}

	public class Sheep : IAgent<PastureLayer>, IVisible, ICollidable, IPositionable
	{
		private PastureLayer _pasture;

		public Guid ID { get; set; }

		[PropertyDescription]
		public string Name { get; set; }

		[PropertyDescription(Name = "x")]
		public double X { get; set; }

		[PropertyDescription(Name = "y")]
		public double Y { get; set; }

		[PropertyDescription(Name = "bearing")]
		public double Bearing { get; set; }

		public Position Position => Position.CreatePosition(X, Y);

		public CollisionKind? HandleCollision(ICollidable other) => CollisionKind.Pass;

		public void Init(PastureLayer layer)
		{
			_pasture = layer;
			// The sheep is inserted at its current X and Y, so those must hold the start position
			// before Init runs.
			_pasture.Environment.Insert(this, new Point(X, Y));
		}

		public void Tick()
		{
			// Asks the environment to move the sheep 2.5 units along Bearing, then writes the
			// resulting coordinate back to X and Y, because Position is computed from those two
			// properties.
			var moved = _pasture.Environment.Move(this, Bearing, 2.5).Coordinate;
			(X, Y) = (moved.X, moved.Y);
		}
	}

	public static class Program
	{
		public static void Main()
		{
			// config.json and pasture.geojson are opened by relative path, so the working
			// directory is set to the folder of the executable first.
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);

			var container = new ModelContainer();
			container.AddLayer<PastureLayer>();
			container.AddAgent<Sheep, PastureLayer>();
			container.CreateModel(container.ModelDescription, File.ReadAllText("config.json"));
			container.Resolve(container.ModelDescription);
			// The layer instance is looked up by its type in the resolved container, and its
			// GrassHeight is printed.
			var pasture = (PastureLayer)container.Layers[typeof(PastureLayer)];
			Console.WriteLine($"Pasture resolved with grass height {pasture.GrassHeight}");

			var runtime = new RuntimeModel();
			var context = new SimulationContext();
			var serializers = new SerializerManager(container.ConfigLoader, context, runtime, container);
			var manager = new AgentManagerImpl(container.ConfigLoader, runtime, container, serializers);
			var flock = manager.Spawn<Sheep, PastureLayer>().ToList();

			// The loop runs ticks 1 and 2, so each sheep takes two steps of 2.5, for 5 units along
			// its bearing if the environment does not cut the move short.
			for (context.CurrentTick = 1; context.CurrentTick <= 2; context.CurrentTick++)
			{
				flock.ForEach(sheep => sheep.Tick());
			}

			foreach (var sheep in flock)
			{
				Console.WriteLine($"{sheep.Name} walked to ({sheep.X:0.##}, {sheep.Y:0.##})");
			}

			// Explores a 30 degree cone from (0, 5) facing bearing 90 and reaching 6 units, and
			// prints the names of the sheep it returns.
			var seenFromTheGate = pasture.Environment.Explore(new ConeExplorationView
				{ Source = Position.CreatePosition(0, 5), Bearing = 90, Distance = 6, Angle = 30 });
			Console.WriteLine($"Seen from the gate: {string.Join(", ", seenFromTheGate.Select(sheep => sheep.Name))}");

			// OfType drops every imported record that does not carry a geometry, so only those are
			// printed.
			foreach (var record in DomainDataImporter.Import("pasture.geojson").OfType<IStructuredDataGeometry>())
			{
				Console.WriteLine($"{record.Data["name"]}: {record.Geometry.GeometryType} of area {record.Geometry.Area}");
			}
		}
	}
}
