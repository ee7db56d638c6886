/*
 * Describes one output target and its settings, with the filter list and the configuration built
 * on first read so their getters never return null.
 */
using System.Collections.Generic;
using Mars.Interfaces.Model.Converters;
using Mars.Interfaces.Model.Options;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	public class Output
	{
		private OutputConfiguration _outputConfiguration;

		private List<OutputFilter> _outputFilter;

		[JsonProperty("outputFilter", NullValueHandling = NullValueHandling.Ignore)]
		public List<OutputFilter> OutputFilter
		{
			get => _outputFilter ??= new List<OutputFilter>();
			set => _outputFilter = value;
		}

		[JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(OutputTargetConverter))]
		public OutputTargetType? OutputTarget { get; set; }

		/// <summary>
		/// Assigning null only clears the field; the next read builds a fresh configuration.
		/// </summary>
		[JsonProperty("outputConfiguration", NullValueHandling = NullValueHandling.Ignore)]
		public OutputConfiguration OutputConfiguration
		{
			get => _outputConfiguration ??= new OutputConfiguration();
			set => _outputConfiguration = value;
		}
	}

	/// <summary>
	/// Settings for an output endpoint; TripsDiscriminatorFields starts as an empty array rather
	/// than null, while CsvOutputOptions stays null unless assigned.
	/// </summary>
	public class OutputConfiguration : AbstractEndpointOptions
	{
		/// <summary>
		/// Which attributes should I include especially for results with a spatial reference
		/// </summary>
		[JsonProperty("tripsFields")] public string[] TripsDiscriminatorFields { get; set; } = { };

		public CsvOptions CsvOutputOptions { get; set; }
	}
}
