using MessagePack;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Options
{
	/// <summary>
	/// Base of the option groups of the globals.
	/// </summary>
	public abstract class AbstractOptions
	{
		/// <summary>
		/// The globals these options belong to, set when the config is matched.
		/// </summary>
		[JsonIgnore]
		[IgnoreMember]
		public Globals GlobalConfig { get; set; }
	}

	/// <summary>
	/// Where and as whom to connect to a server.
	/// </summary>
	public abstract class AbstractEndpointOptions : AbstractOptions
	{
		[JsonProperty("host", NullValueHandling = NullValueHandling.Ignore)]
		public string Host { get; set; } = "localhost";

		[JsonProperty("port", NullValueHandling = NullValueHandling.Ignore)]
		public int Port { get; set; }

		[JsonProperty("hostUserName", NullValueHandling = NullValueHandling.Ignore)]
		public string HostUserName { get; set; }

		[JsonProperty("hostPassword", NullValueHandling = NullValueHandling.Ignore)]
		public string HostPassword { get; set; }

		[JsonProperty("encrypt", NullValueHandling = NullValueHandling.Ignore)]
		public bool Encrypt { get; set; }
	}
}
