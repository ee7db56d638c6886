/*
 * Builds constructor arguments and property values for agents created through reflection.
 * MapParameterTypes produces the type list and the static argument array that MapParameters
 * consumes, so it must run first with the same parameter order. MapParameters then keeps those
 * static arguments and fills the remaining slots from the id, constant mappings, domain data or
 * defaults, reading data through AttributeMapping. InitializeInstance sets injectable properties
 * on an existing instance. The virtual Custom hooks let subclasses claim a parameter or property
 * before any mapping is consulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mars.Common.Core;
using Mars.Common.Core.Collections;
using Mars.Interfaces;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Core.Data.Mapping
{
    public class ReflectiveMapping
    {
        /// <summary>
        /// AttributeMapping has no fields, so one instance serves every lookup.
        /// </summary>
        private readonly AttributeMapping _attributeMapping;

        /// <summary>
        /// New instance of a reflective mapping object.
        /// </summary>
        public ReflectiveMapping()
        {
            _attributeMapping = new AttributeMapping();
        }

        /// <summary>
        ///     Map parameters for agent creation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object[] MapParameters<T>(
            TypeMapping typeMapping,
            IReadOnlyList<ParameterInfo> parameters,
            IReadOnlyList<Type> parameterTypeMapping,
            IReadOnlyList<object> staticArguments,
            Guid id,
            IDomainData domainData)
        {
            // Parameters, parameterTypeMapping and staticArguments are indexed together, so each
            // list must have at least parameters.Count entries.
            var constructorParameters = new object[parameters.Count];
            for (var index = 0; index < parameters.Count; index++)
            {
                var constructorType = parameterTypeMapping[index];
                var staticArgument = staticArguments[index];
                var parameter = parameters[index];

                //Bind arguments
                if (staticArgument != null)
                {
                    // A static argument takes precedence over every other source, including the
                    // id.
                    constructorParameters[index] = staticArgument;
                    continue;
                }

                //Bind properties
                if (AgentTypeCatalog.GuidType == constructorType)
                {
                    // Guid parameters receive the agent id; the check uses the type recorded by
                    // MapParameterTypes, not parameter.ParameterType.
                    constructorParameters[index] = id;
                    continue;
                }

                if (AgentTypeCatalog.ByteIdArrayType == constructorType)
                {
                    // Byte-array id parameters receive the same id as the 16 bytes from
                    // Guid.ToByteArray.
                    constructorParameters[index] = id.ToByteArray();
                    continue;
                }

                if (typeMapping != null)
                {
                    // When the name is absent, individualMapping stays null, so the
                    // null-conditional reads below fall back to the parameter name.
                    typeMapping.ParameterMapping.TryGetValue(parameter.Name, out var individualMapping);

                    //Mapping specific constant value (highest layer)
                    if (individualMapping?.Value != null)
                    {
                        // Order for a mapped parameter: constant value, then domain data, then the
                        // declared default, and otherwise an exception.
                        constructorParameters[index] = TypeUtils.Value(individualMapping.Value, parameter.ParameterType);
                    }
                    //Mapping input data
                    else if (domainData != null)
                    {
                        // Passing null as the property disables the geometry shortcuts, so
                        // geometry data is handled only if it also matches a later case. A
                        // FieldName of speed_kmh for a parameter named speed reads speed_kmh from
                        // structured data.
                        var value = _attributeMapping.GetValue(domainData, individualMapping?.FieldName ?? parameter.Name, null);
                        // A null lookup uses the declared default when one exists; without a
                        // default, the null still goes through TypeUtils.Value.
                        if (value == null && parameter.HasDefaultValue)
                        {
                            constructorParameters[index] = parameter.DefaultValue;
                        }
                        else
                        {
                            constructorParameters[index] = TypeUtils.Value(value, parameter.ParameterType);
                        }
                    }
                    else if (parameter.HasDefaultValue)
                    {
                        constructorParameters[index] = parameter.DefaultValue;
                    }
                    else
                    {
                        // Reached only with no constant, no domain data and no default.
                        throw new ArgumentException($"The creation of a type '{typeof(T).Name}' is missing a required input for parameter '{parameter.Name}' of type '{parameter.ParameterType.Name}'");
                    }
                }
                else if (staticArgument == null)
                {
                    // Without a type mapping, a parameter that is neither static nor an id has no
                    // source.
                    throw new ArgumentException($"The creation of a type '{typeof(T).Name}' is missing a required input for parameter '{parameter.Name}'");
                }
            }

            return constructorParameters;
        }

        /// <summary>
        ///     Map agent constructor types.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Type[] MapParameterTypes(
            IReadOnlyCollection<IModelObject> dependencies,
            IDictionary<string, IndividualMapping> parameterMapping,
            IReadOnlyCollection<ParameterInfo> parameters,
            out object[] staticArguments)
        {
            // Returns one type per parameter and, through the out array, the arguments that are
            // fixed now; null slots are left for MapParameters to fill.
            var constructorParameters = new Type[parameters.Count];
            staticArguments = new object[parameters.Count];
            var index = 0;
            foreach (var parameter in parameters)
            {
                constructorParameters[index] = parameter.ParameterType;

                //handle custom mapping (provided by others)
                if (CustomParameterMapping(parameter, dependencies, out var customArgument))
                {
                    // Precedence is custom resolver, then dependencies, then the parameter mapping
                    // and defaults.
                    staticArguments[index] = customArgument;
                }
                else if (dependencies?.Count > 0) //Mapping agent references
                {
                    // Once any dependencies exist, this branch is taken even if none fits, so the
                    // mapping and default branch is skipped for that parameter. The first
                    // dependency whose runtime type is assignable wins.
                    var dependency = dependencies.FirstOrDefault(modelObject => parameter.ParameterType.IsAssignableFrom(modelObject.GetType()));
                    if (dependency != null)
                    {
                        staticArguments[index] = dependency;
                    }
                }
                //Mapping agent parameters
                else
                {
                    if (parameterMapping != null && parameterMapping.TryGetValue(parameter.Name, out var individualMapping))
                    {
                        //Mapping individual values
                        if (individualMapping.Value != null)
                        {
                            // The recorded type becomes the constant's runtime type, while the
                            // static argument is the result of Value on the constant for the
                            // parameter type.
                            constructorParameters[index] = individualMapping.Value.GetType();
                            staticArguments[index] = individualMapping.Value?.Value(parameter.ParameterType);
                        }
                        else if (constructorParameters[index] == null && parameter.HasDefaultValue)
                        {
                            staticArguments[index] = parameter.DefaultValue;
                        }
                    }
                    // Without any mapping MapParameters has no other source, so the default is fixed here.
                    else if (parameterMapping == null && parameter.HasDefaultValue)
                    {
                        staticArguments[index] = parameter.DefaultValue;
                    }
                }

                // The index advances by hand because IReadOnlyCollection offers no indexer.
                index++;
            }

            return constructorParameters;
        }

        /// <summary>
        ///     Custom resolver of constructor mapping.
        ///     This variant can only be thrown if no runtime dependency injection is provided or expected.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected virtual bool CustomParameterMapping(
            ParameterInfo parameter,
            IReadOnlyCollection<IModelObject> runtimeDependencies,
            out object resolvedValue)
        {
            // By default nothing is claimed, so MapParameterTypes falls through to dependencies
            // and mappings. An override returns true and sets resolvedValue to claim a parameter.
            resolvedValue = null;
            return false;
        }

        /// <summary>
        ///     Populate an agent with property and field values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void InitializeInstance<T>(
            TypeMapping typeMapping,
            IEnumerable<PropertyType> propertyInjection,
            IDomainData domainData, 
            T instance, 
            IReadOnlyCollection<IModelObject> dependencies)
        {
            // Properties are handled in enumeration order, and the first exception leaves the ones
            // after it unset.
            foreach (var property in propertyInjection)
            {
                var info = property.PropertyInfo;

                //handle custom mapping (provided by others)
                if (CustomPropertyMapping(property, dependencies, out var customArgument))
                {
                    // A resolver may claim a property yet return null; the property then keeps its
                    // current value and no required check runs.
                    if (customArgument != null)
                    {
                        info.SetValue(instance, customArgument);
                    }
                }
                else if (typeMapping != null)
                {
                    // This branch needs a type mapping; without one, only the custom resolver can
                    // set anything and required properties go unchecked.
                    var name = info.Name;
                    // The description name, when present, is the key for mapping and data lookups,
                    // with the member name as fallback.
                    var description = property.Description?.Name ?? name;

                    IndividualMapping individualMapping = null;
                    // Both the description name and the member name are passed as candidate keys;
                    // individualMapping stays null unless one of them yields an entry.
                    typeMapping.ParameterMapping.TryGetFirstValueOrDefault(ref individualMapping, description,
                        name);

                    object value = null;
                    if (individualMapping != null)
                    {
                        //Mapping individual values
                        if (individualMapping.Value != null)
                        {
                            // A constant is taken as is and converted below like values from the
                            // other sources.
                            value = individualMapping.Value;
                        }
                        //Mapping input data with e.g. mapping to another field name (more precisely renaming a field before parsing)
                        else if (domainData != null)
                        {
                            // An empty FieldName counts as unset, so the description name is used.
                            // Unlike MapParameters, the property is passed here, so the geometry
                            // shortcuts apply.
                            value = _attributeMapping.GetValue(domainData,
                                !string.IsNullOrEmpty(individualMapping.FieldName) ? individualMapping.FieldName : description,
                                property);
                        }
                    }
                    else if (domainData != null)
                    {
                        // With no mapping entry, the data is read under the description name.
                        value = _attributeMapping.GetValue(domainData, description, property);
                    }

                    if (value != null)
                    {
                        try
                        {
                            // Conversion errors are rethrown with the property name, type and
                            // input, and the original is kept as the inner exception.
                            info.SetValue(instance, TypeUtils.Value(value, info.PropertyType));
                        }
                        catch (Exception e)
                        {
                            throw new ArgumentException($"The type '{info.PropertyType.Name}' for property '{info.Name}' is not " +
                                                        $"compatible with input '{value}'.", e);
                        }
                    }
                    else if (property.Required)
                    {
                        // When every source gives null, only a required property throws; an
                        // optional one keeps its current value.
                        throw new ArgumentException($"The property '{description}' of type '{typeof(T).Name}' is required but no value or mapping is provided.");
                    }
                }
            }
        }

        /// <summary>
        ///     Custom resolver of property mapping.
        ///     This variant can only be thrown if no runtime dependency injection is provided or expected.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected virtual bool CustomPropertyMapping(
            PropertyType propertyType,
            IReadOnlyCollection<IModelObject> dependencies,
            out object resolvedValue)
        {
            // Binds the first non-null dependency whose runtime type is assignable to the
            // referenced type.
            if (propertyType?.TypeReference != null)
            {
                // WhereNotNull drops null dependencies before GetType is called on them; if
                // several match, collection order decides.
                var dependency = dependencies?.WhereNotNull().FirstOrDefault(modelObject => propertyType.TypeReference.IsAssignableFrom(modelObject.GetType()));
                if (dependency != null)
                {
                    resolvedValue = dependency;
                    return true;
                }
            }

            // With no type reference or no match, InitializeInstance falls back to the type
            // mapping.
            resolvedValue = null;
            return false;
        }
    }
}
