namespace Mars.Interfaces
{
	/// <summary>
	/// Marker for every object of a model (layers, agents, entities, environments) that can be
	/// handed to another as a dependency.
	/// </summary>
	public interface IModelObject
	{
	}
}
