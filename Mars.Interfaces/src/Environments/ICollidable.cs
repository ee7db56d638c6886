using Mars.Interfaces.Agents;

namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// What happens when two entities meet.
	/// </summary>
	public enum CollisionKind
	{
		Pass,
		Block,
		Remove
	}

	/// <summary>
	/// Whether an entity hides what lies behind it.
	/// </summary>
	public enum VisibilityKind
	{
		Opaque,
		Transparent
	}

	/// <summary>
	/// An entity that decides how it reacts to another one; null leaves the environment's default.
	/// </summary>
	public interface ICollidable : IEntity
	{
		CollisionKind? HandleCollision(ICollidable other);
	}

	/// <summary>
	/// An entity that can be seen by explorations.
	/// </summary>
	public interface IVisible : IEntity
	{
	}
}
