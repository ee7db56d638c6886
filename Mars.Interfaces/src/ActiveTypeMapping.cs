using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Mapping of a type that acts in the simulation (layers and agents).
	/// </summary>
	public abstract class ActiveTypeMapping : TypeMapping
	{
	}

	/// <summary>
	/// Mapping of an agent type, with the number of agents to create.
	/// </summary>
	public class AgentMapping : ActiveTypeMapping
	{
		[JsonIgnore]
		public AgentType Type { get; set; }

		[JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
		public int? InstanceCount { get; set; }

		[JsonIgnore]
		public override TypeElement ModelType => Type;
	}

	/// <summary>
	/// Mapping of a passive entity type.
	/// </summary>
	public class EntityMapping : TypeMapping
	{
		[JsonIgnore]
		public EntityType Type { get; set; }

		[JsonIgnore]
		public override TypeElement ModelType => Type;
	}
}
