using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Feeds one parameter or property with a constant value or from a field of the input.
	/// </summary>
	public class IndividualMapping : ParameterMapping
	{
		[JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
		public object Value { get; set; }

		[JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
		public string FieldName { get; set; }
	}
}
