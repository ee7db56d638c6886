using System;
using Mars.Interfaces.Model;

namespace Mars.Interfaces.Layers
{
	/// <summary>
	/// Description of a layer class of the model.
	/// </summary>
	public class LayerType : TypeElement
	{
		private LayerMapping _mapping;

		public LayerType(Type type, string name = null, Type[] interfaces = null) : base(type, name)
		{
			TypeInterfaces = interfaces ?? Type.EmptyTypes;
		}

		/// <summary>
		/// The mapping of the config; an empty one while the config names none.
		/// </summary>
		public LayerMapping Mapping
		{
			get => _mapping ??= new LayerMapping();
			set => _mapping = value;
		}

		public override TypeMapping TypeMapping => Mapping;

		/// <summary>
		/// The explicit interfaces under which the layer is registered.
		/// </summary>
		public Type[] TypeInterfaces { get; }

		/// <summary>
		/// The same list as <see cref="TypeInterfaces"/>.
		/// </summary>
		public Type[] Interfaces => TypeInterfaces;

		/// <summary>
		/// True when the type implements <see cref="ILayer"/>.
		/// </summary>
		public static bool IsLayerType(Type type)
		{
			return type != null && typeof(ILayer).IsAssignableFrom(type);
		}
	}
}
