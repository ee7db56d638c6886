using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// The config of one simulation run: its globals and the mappings of layers, agents and entities.
	/// </summary>
	public class SimulationConfig
	{
		[JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
		public string SimulationIdentifier { get; set; } = Guid.NewGuid().ToString();

		[JsonProperty("globals", NullValueHandling = NullValueHandling.Ignore)]
		public Globals Globals { get; set; } = new();

		[JsonProperty("agents", NullValueHandling = NullValueHandling.Ignore)]
		public List<AgentMapping> AgentMappings { get; set; } = new();

		[JsonProperty("layers", NullValueHandling = NullValueHandling.Ignore)]
		public List<LayerMapping> LayerMappings { get; set; } = new();

		[JsonProperty("entities", NullValueHandling = NullValueHandling.Ignore)]
		public List<EntityMapping> EntityMappings { get; set; } = new();

		/// <summary>
		/// The agent, layer and entity mappings together.
		/// </summary>
		[JsonIgnore]
		public IEnumerable<TypeMapping> TypeMappings =>
			AgentMappings.Concat<TypeMapping>(LayerMappings).Concat(EntityMappings);

		[JsonIgnore]
		public ModelDescription ModelDescription { get; set; }

		/// <summary>
		/// Reads a config; dates stay text for the date converter, which knows the model's formats.
		/// </summary>
		public static SimulationConfig Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<SimulationConfig>(json,
				new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
		}
	}
}
