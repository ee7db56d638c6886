using System;
using System.Reflection;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Environments;
using NetTopologySuite.Geometries;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Description of one property of a model type.
	/// </summary>
	public class PropertyType
	{
		public PropertyType(PropertyInfo propertyInfo)
		{
			PropertyInfo = propertyInfo;
			Description = propertyInfo.GetCustomAttribute<PropertyDescriptionAttribute>();
		}

		public string Name => PropertyInfo.Name;

		public PropertyInfo PropertyInfo { get; }

		public Type TypeReference => PropertyInfo.PropertyType;

		/// <summary>
		/// The property's description attribute, or null.
		/// </summary>
		public PropertyDescriptionAttribute Description { get; }

		public bool Ignore => Description?.Ignore ?? false;

		public bool Required => Description?.Required ?? false;

		public bool IsStatic => PropertyInfo.GetMethod?.IsStatic ?? false;

		public bool IsPosition => typeof(Position).IsAssignableFrom(TypeReference);

		public bool IsGeometry => typeof(Geometry).IsAssignableFrom(TypeReference);

		/// <summary>
		/// A nullable value type or a string.
		/// </summary>
		public bool IsNullablePrimitive => TypeReference == typeof(string) || Nullable.GetUnderlyingType(TypeReference) != null;

		/// <summary>
		/// Readable, of a primitive, string, enum, decimal, DateTime or Guid type or their nullable
		/// forms, and not the ID.
		/// </summary>
		public bool IsOutputProperty
		{
			get
			{
				if (!PropertyInfo.CanRead || Name == "ID") return false;
				var type = Nullable.GetUnderlyingType(TypeReference) ?? TypeReference;
				return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
				       type == typeof(DateTime) || type == typeof(Guid);
			}
		}

		public bool IsMappingProperty => IsOutputProperty || IsPosition || IsGeometry;

		/// <summary>
		/// The config's mapping of this property, set when the config is matched.
		/// </summary>
		public IndividualMapping PropertyMapping { get; set; }
	}
}
