using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// One input of a type mapping: a file or a value, read with its configuration.
	/// </summary>
	public class Input
	{
		[JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)]
		public string File { get; set; }

		[JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
		public object Value { get; set; }

		[JsonProperty("inputConfiguration", NullValueHandling = NullValueHandling.Ignore)]
		public InputConfiguration InputConfiguration { get; set; }
	}
}
