using System;
using Mars.Interfaces.Layers;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Description of an agent class and the layer it lives on.
	/// </summary>
	public class AgentType : TypeElement
	{
		public AgentType(Type type, string name = null) : base(type, name)
		{
		}

		public LayerType LayerReference { get; set; }

		public AgentMapping Mapping { get; set; }

		public override TypeMapping TypeMapping => Mapping;
	}

	/// <summary>
	/// Description of a passive entity class.
	/// </summary>
	public class EntityType : TypeElement
	{
		public EntityType(Type type, string name = null) : base(type, name)
		{
		}

		public EntityMapping Mapping { get; set; }

		public override TypeMapping TypeMapping => Mapping;
	}
}
