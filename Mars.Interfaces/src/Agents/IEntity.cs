using System;

namespace Mars.Interfaces.Agents
{
	/// <summary>
	/// An identifiable object of the model.
	/// </summary>
	public interface IEntity : IModelObject
	{
		Guid ID { get; set; }
	}
}
