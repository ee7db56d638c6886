using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Whether output filter values select the entities to write or those to leave out.
	/// </summary>
	public enum ContainsOperator
	{
		Include,
		Exclude
	}

	/// <summary>
	/// Writes only entities whose property value is (or is not) one of the given values.
	/// </summary>
	public class OutputFilter : ParameterMapping
	{
		[JsonProperty("values", NullValueHandling = NullValueHandling.Ignore)]
		public object[] Values { get; set; }

		[JsonProperty("operator", NullValueHandling = NullValueHandling.Ignore)]
		public ContainsOperator? Operator { get; set; }
	}
}
