namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// Something with a position.
	/// </summary>
	public interface IPositionable
	{
		Position Position { get; }
	}

	/// <summary>
	/// A node or edge of a graph, known by its index.
	/// </summary>
	public interface IGraphEntity
	{
		int Index { get; }
	}

	/// <summary>
	/// An environment in which entities are placed.
	/// </summary>
	public interface IEnvironment : IModelObject
	{
	}
}
