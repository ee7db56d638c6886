using Mars.Interfaces.Layers;

namespace Mars.Interfaces.Agents
{
	/// <summary>
	/// An active entity that is ticked by the simulation.
	/// </summary>
	public interface IAgent : IEntity, ITickClient
	{
	}

	/// <summary>
	/// An agent that lives on a layer of type <typeparamref name="TLayer"/>.
	/// </summary>
	public interface IAgent<in TLayer> : IAgent where TLayer : ILayer
	{
		/// <summary>
		/// Binds the agent to its managing layer after creation.
		/// </summary>
		void Init(TLayer layer);
	}
}
