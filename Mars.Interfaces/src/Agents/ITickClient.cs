namespace Mars.Interfaces.Agents
{
	/// <summary>
	/// Something that acts once per simulation tick.
	/// </summary>
	public interface ITickClient
	{
		void Tick();
	}
}
