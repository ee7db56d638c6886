/*
 * Holds the settings that apply to the whole simulation, read from the JSON config: an optional
 * start and end date, the unit of one step, and one optional group per output or connection
 * target. Dates are parsed by DateTimeConverter and the step unit by TimeSpanUnitConverter. Any
 * key the config leaves out stays null, except the unit, which keeps Seconds. OptionSet gathers
 * five of the groups with their nulls included, so callers must skip nulls.
 */
using System;
using System.Collections.Generic;
using Mars.Interfaces.Model.Converters;
using Mars.Interfaces.Model.Options;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Settings that hold for the whole simulation: its time frame and the options of its outputs.
	/// </summary>
	public class Globals
	{
		[JsonProperty("startPoint", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(DateTimeConverter))]
		public DateTime? StartPoint { get; set; }

		[JsonProperty("endPoint", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(DateTimeConverter))]
		public DateTime? EndPoint { get; set; }

		/// <summary>
		/// A missing key or a JSON null leaves this non-nullable enum at its Seconds default.
		/// </summary>
		[JsonProperty("deltaTUnit", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(TimeSpanUnitConverter))]
		public TimeSpanUnit DeltaTUnit { get; set; } = TimeSpanUnit.Seconds;

		[JsonProperty("mongoOptions", NullValueHandling = NullValueHandling.Ignore)]
		public MongoOptions MongoOptions { get; set; }

		[JsonProperty("redisOptions", NullValueHandling = NullValueHandling.Ignore)]
		public RedisOptions RedisOptions { get; set; }

		[JsonProperty("mqttOptions", NullValueHandling = NullValueHandling.Ignore)]
		public MqttOptions MqttOptions { get; set; }

		[JsonProperty("webSocketOptions", NullValueHandling = NullValueHandling.Ignore)]
		public WebSocketOptions WebSocketOptions { get; set; }

		[JsonProperty("csvOptions", NullValueHandling = NullValueHandling.Ignore)]
		public CsvOptions CsvOptions { get; set; }

		/// <summary>
		/// This group is not part of OptionSet below.
		/// </summary>
		[JsonProperty("inputOutputOptions", NullValueHandling = NullValueHandling.Ignore)]
		public InputOutputOptions InputOutputOptions { get; set; }

		/// <summary>
		/// The output options, null where the config gives none.
		/// </summary>
		[JsonIgnore]
		public IEnumerable<AbstractOptions> OptionSet => new AbstractOptions[]
		{
			MongoOptions, RedisOptions, MqttOptions, WebSocketOptions, CsvOptions
		};
	}
}
