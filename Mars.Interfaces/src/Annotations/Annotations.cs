using System;

namespace Mars.Interfaces.Annotations
{
	/// <summary>
	/// Marks a parameter or member that must not be null.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class NotNullAttribute : Attribute
	{
	}

	/// <summary>
	/// Describes how a property is fed from the config: under which name, whether it is required,
	/// or whether it is left out of input and output.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class PropertyDescriptionAttribute : Attribute
	{
		public string Name { get; set; }

		public bool Ignore { get; set; }

		public bool Required { get; set; }
	}

	/// <summary>
	/// Marks the constructor that the model uses to create instances.
	/// </summary>
	[AttributeUsage(AttributeTargets.Constructor)]
	public sealed class ActiveConstructorAttribute : Attribute
	{
	}
}
