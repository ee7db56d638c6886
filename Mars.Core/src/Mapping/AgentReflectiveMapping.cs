/*
 * Supplies values for agent constructor parameters and properties by their declared type. The
 * values come from the given dependencies, from the model resolver's layers, or from the runtime
 * model's register and unregister members. Both overrides test the type in the same order:
 * environment, layer, register, unregister. Any other type falls through to the base mapping. A
 * type that implements both the environment and the layer interface is therefore handled as an
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Data.Mapping
{
    /// <summary>
    ///  Auto-mapper for agents. Returns agent dependencies for the IoC container for property
    ///  injection.
    /// </summary>
    internal class AgentReflectiveMapping : ReflectiveMapping
    {
        /// <summary>
        /// Layer table, looked up by the exact declared type before the dependency list is
        /// searched.
        /// </summary>
        private readonly IModelResolver _modelResolver;
        private readonly IRuntimeModel _runtimeModel;

        public AgentReflectiveMapping(IRuntimeModel runtimeModel, IModelResolver modelResolver)
        {
            _runtimeModel = runtimeModel;
            _modelResolver = modelResolver;
        }

        /// <summary>
        /// Returns true with resolvedValue set when this class decides the property. A missing
        /// environment returns false directly, without asking the base mapping.
        /// </summary>
        protected override bool CustomPropertyMapping(PropertyType property, IReadOnlyCollection<IModelObject> dependencies, out object resolvedValue)
        {
            var type = property.TypeReference;
            if (AgentTypeCatalog.EnvironmentType.IsAssignableFrom(type))
            {
                // The first dependency whose runtime type fits the property wins, and a null
                // collection gives no match. With dependencies [gridEnv, spaceEnv] that both fit,
                // gridEnv is chosen.
                var environment = dependencies?.FirstOrDefault(type.IsInstanceOfType);
                if (environment != null)
                {
                    resolvedValue = environment;
                    return true;
                }

                resolvedValue = default;
                return false;
            }

            if (AgentTypeCatalog.LayerType.IsAssignableFrom(type))
            {
                // The resolver's table is asked first. Only on a miss is the dependency list
                // searched. The branch reports a match even when both miss, and resolvedValue is
                // then null.
                if (!_modelResolver.Layers.TryGetValue(type, out var layerDependency))
                    resolvedValue = dependencies?.FirstOrDefault(type.IsInstanceOfType);
                else
                    resolvedValue = layerDependency;

                return true;
            }

            if (AgentTypeCatalog.RegisterAgent.IsAssignableFrom(type))
            {
                resolvedValue = _runtimeModel.RegisterAgent;
                return true;
            }

            if (AgentTypeCatalog.UnregisterAgent.IsAssignableFrom(type))
            {
                resolvedValue = _runtimeModel.UnregisterAgent;
                return true;
            }

            return base.CustomPropertyMapping(property, dependencies, out resolvedValue);
        }

        /// <summary>
        /// Uses the same type order as the property mapping, but a missing environment or layer
        /// throws instead of returning false.
        /// </summary>
        protected override bool CustomParameterMapping(ParameterInfo parameter, IReadOnlyCollection<IModelObject> dependencies,
            out object resolvedValue) 
        {
            if (AgentTypeCatalog.EnvironmentType.IsAssignableFrom(parameter.ParameterType))
            {
                var dependency = dependencies?.FirstOrDefault(e => parameter.ParameterType.IsInstanceOfType(e));
                // The message names the parameter, its type and the type declaring the
                // constructor, e.g. "Missing dependency 'env' of type 'Grid' of constructor for
                // type 'Sheep'". The last name is empty when no declaring type is known.
                resolvedValue = dependency ?? throw new ArgumentException("Missing dependency '" +
                                                                          parameter.Name +
                                                                          "' of type '" +
                                                                          parameter.ParameterType.Name +
                                                                          "' of constructor for type '" +
                                                                          parameter.Member.DeclaringType?.Name + "'");
                return true;
            }

            if (AgentTypeCatalog.LayerType.IsAssignableFrom(parameter.ParameterType))
            {
                if (_modelResolver.Layers.TryGetValue(parameter.ParameterType, out var layerDependency))
                    resolvedValue = layerDependency;
                else
                {
                    var dependency = dependencies?.FirstOrDefault(e => parameter.ParameterType.IsInstanceOfType(e));
                    resolvedValue = dependency ?? throw new ArgumentException("Missing dependency '" +
                                                                              parameter.Name +
                                                                              "' of type '" +
                                                                              parameter.ParameterType.Name +
                                                                              "' of constructor for type '" +
                                                                              parameter.Member.DeclaringType?.Name + "'");
                }

                return true;
            }

            if (AgentTypeCatalog.RegisterAgent.IsAssignableFrom(parameter.ParameterType))
            {
                resolvedValue = _runtimeModel.RegisterAgent;
                return true;
            }

            if (AgentTypeCatalog.UnregisterAgent.IsAssignableFrom(parameter.ParameterType))
            {
                resolvedValue = _runtimeModel.UnregisterAgent;
                return true;
            }

            return base.CustomParameterMapping(parameter, dependencies, out resolvedValue);
        }
    }
}
