using Mars.Interfaces.Agents;

namespace Mars.Interfaces.Layers
{
	/// <summary>
	/// Registers a tick client with the simulation on behalf of a layer.
	/// </summary>
	public delegate void RegisterAgent(ILayer layer, ITickClient tickClient);

	/// <summary>
	/// Removes a tick client from the simulation on behalf of a layer.
	/// </summary>
	public delegate void UnregisterAgent(ILayer layer, ITickClient tickClient);
}
