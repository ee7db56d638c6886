using System;
using System.Globalization;
using System.Linq;

namespace Mars.Common.Core
{
	/// <summary>
	/// Converts loosely typed input values to the types that parameters and properties expect.
	/// </summary>
	public static class TypeUtils
	{
		/// <summary>
		/// Types compared against often.
		/// </summary>
		public static class TypeCatalog
		{
			public static readonly Type StringType = typeof(string);
		}

		public static T Value<T>(this object value)
		{
			return (T)Value(value, typeof(T));
		}

		/// <summary>
		/// Null gives the type's default, an assignable value is kept, a nullable type takes its
		/// underlying type, enums are read from their name or number, Guids from text; anything else
		/// goes through Convert.ChangeType with the invariant culture.
		/// </summary>
		public static object Value(this object value, Type type)
		{
			if (value == null) return type.GetDefaultValue();
			if (type.IsInstanceOfType(value)) return value;
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (target.IsInstanceOfType(value)) return value;
			if (target.IsEnum)
			{
				return value is string text
					? Enum.Parse(target, text, true)
					: Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
			}

			if (target == typeof(Guid)) return Guid.Parse(value.ToString());
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The value a field of this type holds before it is assigned.
		/// </summary>
		public static object GetDefaultValue(this Type type)
		{
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}

		/// <summary>
		/// True for reference types and nullable value types.
		/// </summary>
		public static bool CanBeNull(this Type type)
		{
			return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
		}

		/// <summary>
		/// The C# name of the type as generated code writes it, a nullable type by its underlying
		/// type (callers add the "?").
		/// </summary>
		public static string FullQualifiedName(this Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsArray) return type.GetElementType().FullQualifiedName() + "[]";
			var name = "global::" + (type.FullName ?? type.Name).Replace('+', '.');
			if (!type.IsGenericType) return name;
			var arguments = string.Join(", ", type.GetGenericArguments().Select(argument =>
				Nullable.GetUnderlyingType(argument) != null ? argument.FullQualifiedName() + "?" : argument.FullQualifiedName()));
			return name.Substring(0, name.IndexOf('`')) + "<" + arguments + ">";
		}
	}
}
