/*
 * Registers layer types with an Autofac container builder and then creates one instance of each.
 * Register adds a type as itself and any listed interfaces, injects only the properties found in
 * the type's property table, and records constructor arguments and property values taken from the
 * type's mapping or from defaults. Constructor parameters and properties typed as layers are left
 * to the container, so they are filled from other registered layers. BuildAndResolve must come
 * after every Register call: it builds the container once and resolves each registered type into a
 * LayerInstanceContainer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using JetBrains.Annotations;
using Mars.Common.Core;
using Mars.Common.Core.Logging;
using Mars.Core.Model.Entities;
using Mars.Core.Model.Exceptions;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model.Implementation
{
    ///<summary>
    /// A model build task describes the object graph with respect to dependency injection.
    /// </summary>
    internal class ModelBuildTask
    {
        /// <summary>
        /// This property return the global logger object
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.GetLogger(typeof(ModelBuilder));

        /// <summary>
        ///  The main container builder to construct dependencies by using dependency injection.
        /// </summary>
        private readonly ContainerBuilder _containerBuilder;

        /// <summary>
        /// A collection of registered and processed types
        /// </summary>
        private readonly ISet<LayerType> _registeredTypes;

        /// <summary>
        /// A default constructor
        /// </summary>
        public ModelBuildTask()
        {
            // The set controls which types BuildAndResolve resolves, so a type that LayerType
            // equality treats as already present is resolved only once.
            _registeredTypes = new HashSet<LayerType>();
            _containerBuilder = new ContainerBuilder();
        }

        /// <summary>
        /// Register a type within or property and constructor dependency injection graph.
        /// </summary>
        /// <param name="type"></param>
        public void Register(LayerType type)
        {
            Logger.LogInfo($"Register type {type.Name} within dependency graph");

            var typeBuilder = _containerBuilder.RegisterType(type.MetaType)
                .AsSelf();

            // A null or empty interface list leaves the type resolvable only by its own class.
            if (type.TypeInterfaces is not null && type.TypeInterfaces.Any())
            {
                Logger.LogInfo($"Register set of explicit implemented interfaces {string.Join(", ",
                    type.TypeInterfaces.Select(i => i.Name))} for type {type.Name}");
                typeBuilder.As(type.TypeInterfaces);
            }

            // The selector injects only properties whose names appear in type.Properties, and the
            // true flag lets layers depend on each other through properties in a cycle. One
            // instance per lifetime scope means resolving from the root container returns a single
            // shared instance of each layer.
            typeBuilder.PropertiesAutowired(new DelegatePropertySelector((info, _) =>
                    type.Properties.ContainsKey(info.Name)),
                true).InstancePerLifetimeScope();

            // Both helpers only attach fixed parameter and property values to the registration, so
            // mapping values are taken now and not when the container resolves.
            RegisterConstructor(type, typeBuilder);
            RegisterProperties(type, typeBuilder);

            _registeredTypes.Add(type);
        }

        /// <summary>
        /// Helper function to include the constructor input parameters into the model graph with respect
        /// to information from the registered layer type mapping.
        /// </summary>
        /// <param name="type">registered types</param>
        /// <param name="typeBuilder">autofac builder</param>
        private static void RegisterConstructor([NotNull] LayerType type,
            [NotNull] IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle>
                typeBuilder)
        {
            var constructorType = type.ActiveConstructor;
            foreach (var parameter in constructorType.Parameters)
            {
                // Mapping entries match constructor parameters by exact name. A matched entry with
                // a null Value passes null as the argument.
                var mapping = type.Mapping.IndividualMapping.FirstOrDefault(m =>
                    Equals(m.Name, parameter.Name));

                if (mapping is not null)
                {
                    var ret = mapping.Value?.Value(parameter.ParameterType);
                    typeBuilder.WithParameter(new NamedParameter(parameter.Name, ret));
                    continue;
                }

                // Unmapped layer-typed parameters get no explicit value and are left for Autofac
                // to resolve from the other registrations.
                if (LayerType.IsLayerType(parameter.ParameterType))
                {
                    continue;
                }

                // An unmapped parameter that is neither a layer nor optional cannot be supplied,
                // so registration stops here.
                if (!parameter.HasDefaultValue)
                {
                    throw new ModelResolutionException(
                        $"The active constructor of type {type.Name}" +
                        $" expects an input for parameter {parameter.Name}, but no value was specified within the mapping." +
                        $" Otherwise, please mark another constructor with the annotation [ActiveConstructor]");
                }

                // The parameter's declared default is converted to its parameter type and passed
                // by name.
                var value = parameter.DefaultValue.Value(parameter.ParameterType);
                typeBuilder.WithParameter(new NamedParameter(parameter.Name, value));
            }
        }

        /// <summary>
        /// Helper function to include the type properties into the model graph with respect
        /// to information from the registered layer type mapping.
        /// </summary>
        /// <param name="type">registered types</param>
        /// <param name="typeBuilder">autofac builder</param>
        private static void RegisterProperties([NotNull] LayerType type,
            [NotNull] IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle>
                typeBuilder)
        {
            // A property whose Description is null is skipped, because null == false is false.
            // Only described properties that are not ignored go on.
            foreach (var property in type.Properties.Select(pair => pair.Value)
                .Where(property => property.Description?.Ignore == false))
            {
                var propertyInfoName = property.PropertyInfo.Name;
                // The mapping may refer to a property by its described name or by its code name,
                // so the lookup below accepts either.
                var propertyName = property.Description?.Name ?? propertyInfoName;

                var mapping = type.Mapping.IndividualMapping.FirstOrDefault(m =>
                    Equals(m.Name, propertyName) || Equals(m.Name, propertyInfoName));

                if (mapping is not null)
                {
                    // A mapped value needs a setter to be injected, so a read-only property is
                    // rejected.
                    if (!property.PropertyInfo.CanWrite)
                    {
                        throw new InvalidMappingException($"Missing setter for layer property" +
                            $" '{property.Name}' with mapping '{mapping.Name}'.");
                    }
                    var ret = mapping.Value?.Value(property.TypeReference);
                    typeBuilder.WithProperty(propertyInfoName, ret);
                }
                else
                {
                    // A required property must be mapped, and this check runs before the
                    // layer-type test, so a required layer-typed property without a mapping also
                    // fails.
                    if (property.Description?.Required == true)
                    {
                        throw new InvalidMappingException($"Missing required input for layer" +
                            $" property '{propertyName}'.");
                    }

                    // Unmapped layer-typed properties are left to property autowiring.
                    if (LayerType.IsLayerType(property.TypeReference))
                    {
                        continue;
                    }

                    try
                    {
                        // Any failure to make a default for the property type is wrapped as a
                        // model resolution error that keeps the cause.
                        var defaultValue = property.TypeReference.GetDefaultValue();

                        typeBuilder.WithProperty(propertyInfoName, defaultValue);
                    }
                    catch (Exception e)
                    {
                        throw new ModelResolutionException(
                            $"The active constructor of type {type.Name}" +
                            $" expects an input for parameter {propertyInfoName}, but no value was specified within the mapping." +
                            $" Otherwise, please mark another constructor with the annotation [ActiveConstructor]", e);
                    }
                }
            }
        }

        /// <summary>
        /// Helper to build instances of the layer types with respect to dependency injection.
        /// </summary>
        /// <returns>built container object</returns>
        public LayerInstanceContainer BuildAndResolve()
        {
            var container = _containerBuilder.Build();
            var layerContainer = new LayerInstanceContainer();
            foreach (var registeredType in _registeredTypes)
            {
                try
                {
                    // Layers are resolved in the set's enumeration order. Dependencies between
                    // layers are resolved by the container, so this loop does not decide their
                    // creation order.
                    var element = container.Resolve(registeredType.MetaType);
                    layerContainer.Layers.Add((ILayer)element, registeredType);
                }
                catch (DependencyResolutionException e)
                {
                    // Autofac wraps errors thrown during activation. When two inner levels exist,
                    // the innermost message and exception are reported. Otherwise the original
                    // exception is wrapped as it is.
                    if (e.InnerException?.InnerException == null)
                    {
                        throw new ModelResolutionException(e.Message, e);
                    }
                    Logger.LogError(e.InnerException?.InnerException?.Message);
                    throw new ModelResolutionException(e.InnerException.InnerException.Message,
                        e.InnerException.InnerException);
                }
            }

            return layerContainer;
        }
    }
}
