/*
 * Maps a parameter by name; Name and ParameterName share one value, so the JSON keys "name" and
 * "parameter" overwrite each other.
 */
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	public abstract class ParameterMapping : IdentifiableElement
	{
		[JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
		public override string Name
		{
			get => ParameterName;
			set => ParameterName = value;
		}

		[JsonProperty("parameter", NullValueHandling = NullValueHandling.Ignore)]
		public string ParameterName { get; set; }

		public PropertyType PropertyElement { get; set; }
	}
}
