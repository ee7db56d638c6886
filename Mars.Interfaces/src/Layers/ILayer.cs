namespace Mars.Interfaces.Layers
{
	/// <summary>
	/// A layer of the model, built by the model container.
	/// </summary>
	public interface ILayer : IModelObject
	{
	}
}
