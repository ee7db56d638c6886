using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// An element of the config known by its name.
	/// </summary>
	public abstract class IdentifiableElement
	{
		[JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
		public virtual string Name { get; set; }
	}
}
