using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// The classes of a model (layers, agents, entities) and the config bound to them.
	/// </summary>
	public class ModelDescription
	{
		private readonly List<TypeElement> _types = new();

		public string Name { get; set; }

		public SimulationConfig SimulationConfig { get; set; }

		/// <summary>
		/// Every described type.
		/// </summary>
		public IReadOnlyList<TypeElement> Types => _types;

		public List<LayerType> LayerTypes => _types.OfType<LayerType>().ToList();

		/// <summary>
		/// Describes a layer class with its explicit interfaces; null when it is already described.
		/// </summary>
		public LayerType AddLayer<TLayer>(string name, IEnumerable<Type> interfaces = null) where TLayer : ILayer
		{
			return Add(new LayerType(typeof(TLayer), name, interfaces?.ToArray()));
		}

		/// <summary>
		/// Describes an agent class and, when not described yet, its layer; null when the agent
		/// class is already described.
		/// </summary>
		public AgentType AddAgent<TAgent, TLayer>(string name = null) where TAgent : IAgent where TLayer : ILayer
		{
			if (IsDescribed(typeof(TAgent))) return null;
			var layerType = _types.OfType<LayerType>().FirstOrDefault(type => type.MetaType == typeof(TLayer))
			                ?? AddLayer<TLayer>(typeof(TLayer).Name);
			return Add(new AgentType(typeof(TAgent), name) { LayerReference = layerType });
		}

		/// <summary>
		/// Describes an entity class; null when it is already described.
		/// </summary>
		public EntityType AddEntity<TEntity>(string name = null) where TEntity : IEntity
		{
			return Add(new EntityType(typeof(TEntity), name));
		}

		private bool IsDescribed(Type type) => _types.Any(element => element.MetaType == type);

		private T Add<T>(T type) where T : TypeElement
		{
			if (IsDescribed(type.MetaType)) return null;
			type.ModelDescription = this;
			_types.Add(type);
			return type;
		}
	}
}
