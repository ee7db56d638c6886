/*
 * Describes a processing step: its kind, read through a custom converter, and an endpoint
 * configuration that stays null when the JSON omits it.
 */
using Mars.Interfaces.Model.Options;
using Mars.Interfaces.Model.Converters;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	public class Processing
	{
		[JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(ProcessingTargetConverter))]
		public ProcessingTargetType Kind { get; set; }

		[JsonProperty("processingConfiguration", NullValueHandling = NullValueHandling.Ignore)]
		public ProcessingConfiguration ProcessingConfiguration { get; set; }
	}

	public class ProcessingConfiguration : AbstractEndpointOptions
	{
		/// <summary>
		/// Typed as object, so callers cast it to the connection type they expect.
		/// </summary>
		public object Connection { get; set; }
	}
}
