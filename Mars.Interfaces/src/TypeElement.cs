using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Description of a class of the model: its properties, its mapping and how it is constructed.
	/// </summary>
	public abstract class TypeElement
	{
		private IDictionary<string, PropertyType> _properties;

		protected TypeElement(Type type, string name = null)
		{
			MetaType = type ?? throw new ArgumentNullException(nameof(type));
			Name = name ?? type.Name;
		}

		/// <summary>
		/// The name given to the type in the description.
		/// </summary>
		public string Name { get; }

		public Type MetaType { get; }

		/// <summary>
		/// The full CLR name of the class.
		/// </summary>
		public string TypeName => MetaType.FullName;

		public string TypeSimpleName => MetaType.Name;

		public ModelDescription ModelDescription { get; set; }

		/// <summary>
		/// The config's mapping of this type, if any.
		/// </summary>
		public abstract TypeMapping TypeMapping { get; }

		/// <summary>
		/// Every public readable property of the type and its bases, by CLR name.
		/// </summary>
		public IDictionary<string, PropertyType> Properties
		{
			get
			{
				if (_properties != null) return _properties;
				_properties = new Dictionary<string, PropertyType>();
				foreach (var info in MetaType.GetProperties(BindingFlags.Public | BindingFlags.Instance |
				                                            BindingFlags.Static | BindingFlags.FlattenHierarchy))
				{
					if (info.CanRead && info.GetIndexParameters().Length == 0)
					{
						_properties.TryAdd(info.Name, new PropertyType(info));
					}
				}

				return _properties;
			}
		}

		/// <summary>
		/// The writable properties that take an input: described ones not ignored, and those of
		/// layers, environments and the register callbacks.
		/// </summary>
		public List<PropertyType> InputProperties => Properties.Values
			.Where(property => property.PropertyInfo.CanWrite &&
			                   (property.Description is { Ignore: false } ||
			                    typeof(ILayer).IsAssignableFrom(property.TypeReference) ||
			                    typeof(IEnvironment).IsAssignableFrom(property.TypeReference) ||
			                    typeof(RegisterAgent).IsAssignableFrom(property.TypeReference) ||
			                    typeof(UnregisterAgent).IsAssignableFrom(property.TypeReference)))
			.ToList();

		/// <summary>
		/// The properties written to the output, ignored ones included.
		/// </summary>
		public List<PropertyType> OutputProperties => Properties.Values
			.Where(property => property.IsOutputProperty).ToList();

		/// <summary>
		/// The public constructor marked [ActiveConstructor], else the parameterless one, else the
		/// only public one, else null.
		/// </summary>
		public ConstructorType ActiveConstructor
		{
			get
			{
				var constructors = MetaType.GetConstructors();
				var constructor = constructors.FirstOrDefault(info => info.IsDefined(typeof(ActiveConstructorAttribute)))
				                  ?? constructors.FirstOrDefault(info => info.GetParameters().Length == 0)
				                  ?? (constructors.Length == 1 ? constructors[0] : null);
				return constructor == null ? null : new ConstructorType(constructor);
			}
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// A constructor with its parameters.
	/// </summary>
	public class ConstructorType
	{
		public ConstructorType(ConstructorInfo constructorInfo)
		{
			ConstructorInfo = constructorInfo;
			Parameters = constructorInfo.GetParameters();
		}

		public ConstructorInfo ConstructorInfo { get; }

		public ParameterInfo[] Parameters { get; }
	}
}
