/*
 * Binds a layer type to its mapping; neither property is serialized, and ModelType returns the
 * same value as Type.
 */
using Mars.Interfaces.Layers;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	public class LayerMapping : ActiveTypeMapping
	{
		private LayerType _layerType;

		[JsonIgnore]
		public LayerType Type
		{
			get => _layerType;

			set
			{
				if (!Equals(_layerType, value))
				{
					_layerType = value;
				}
			}
		}

		[JsonIgnore]
		public override TypeElement ModelType => Type;
	}
}
