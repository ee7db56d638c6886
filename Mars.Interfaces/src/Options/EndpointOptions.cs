using System.Globalization;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Options
{
	public class MongoOptions : AbstractEndpointOptions
	{
		public MongoOptions()
		{
			Port = 27017;
		}

		[JsonProperty("databaseName", NullValueHandling = NullValueHandling.Ignore)]
		public string DatabaseName { get; set; } = "simulation";
	}

	public class RedisOptions : AbstractEndpointOptions
	{
		public RedisOptions()
		{
			Port = 6379;
		}
	}

	public class MqttOptions : AbstractEndpointOptions
	{
		public MqttOptions()
		{
			Port = 1884;
		}
	}

	public class WebSocketOptions : AbstractEndpointOptions
	{
		public WebSocketOptions()
		{
			Port = 4567;
		}

		/// <summary>
		/// The pause after each sent snapshot.
		/// </summary>
		[JsonProperty("sendingIntervalInMilliseconds", NullValueHandling = NullValueHandling.Ignore)]
		public int SendingIntervalInMilliseconds { get; set; }
	}

	/// <summary>
	/// How CSV output is written.
	/// </summary>
	public class CsvOptions : AbstractOptions
	{
		[JsonProperty("delimiter", NullValueHandling = NullValueHandling.Ignore)]
		public string Delimiter { get; set; } = ",";
	}

	/// <summary>
	/// The culture in which values are read and written.
	/// </summary>
	public class InputOutputOptions : AbstractOptions
	{
		[JsonProperty("culture", NullValueHandling = NullValueHandling.Ignore)]
		public string Culture { get; set; }

		[JsonIgnore]
		public CultureInfo CultureInfo => string.IsNullOrEmpty(Culture)
			? CultureInfo.InvariantCulture
			: CultureInfo.GetCultureInfo(Culture);
	}

	/// <summary>
	/// How records are serialized for a target.
	/// </summary>
	public enum SerializationType
	{
		MessagePackBinary,
		MessagePackCompressed,
		JsonString,
		JsonStringCompressed,
		BsonDocument
	}
}
