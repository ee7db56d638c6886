using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Core;
using Mars.Common.Core.Collections;
using Mars.Common.Core.Logging;
using Mars.Common.IO;
using Mars.Core.Model.Exceptions;
using Mars.Interfaces.Annotations;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model.Implementation
{
    /// <summary>
    /// This model mapper analyzes an existing simulation config instance and
    /// an existing model description object to bind the type mappings within
    /// the simulation config to the registered model type description.
    /// </summary>
    internal class ModelMapper
    {
        /// <summary>
        /// Construct a custom simulation and model description based on both
        /// </summary>
        /// <param name="description">model description</param>
        /// <exception cref="ArgumentNullException">when description object not provided</exception>
        /// <returns>the simulation config mappings</returns>
        public List<TypeMapping> ScopeFor(ModelDescription description)
        {
            if (description is null)
            {
                throw new ArgumentNullException(nameof(description));
            }
            
            var config = description.SimulationConfig;
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config)); 
            }
            // Null options are skipped; every other option is linked back to the global config it
            // belongs to.
            foreach(var option in config.Globals.OptionSet.WhereNotNull())
            {
                option.GlobalConfig = config.Globals;
            }
            // Every type kind in the description is matched, not only layers.
            return Match(config, description.Types);
        }

        /// <summary>
        /// Match all type mappings.
        /// </summary>
        /// <param name="description">model description</param>
        /// <param name="config">config object</param>
        /// <returns>set of matched mappings</returns>
        public List<TypeMapping> ScopeFor(ModelDescription description, SimulationConfig config)
        {
            if (description is null)
            {
                throw new ArgumentNullException(nameof(description));
            }

            description.SimulationConfig = config;
            return ScopeFor(description);
        }

        /// <summary>
        /// Helper method to match a given simulation config against a set of type description
        /// </summary>
        /// <param name="config">existing parsed config instance</param>
        /// <param name="types">readonly collection of layer types</param>
        /// <returns>set of type mappings</returns>
        /// <exception cref="InvalidMappingException">invalid mapping if no matching applied</exception>
        private List<TypeMapping> Match(SimulationConfig config, IEnumerable<TypeElement> types)
        {
            var assumedMappings = new List<TypeMapping>();
            foreach (var type in types)
            {
                // A type matches a config entry by its name, its type name or its class name; the
                // first matching entry wins and unmatched types are left out of the result.
                var mapping = config.TypeMappings.FirstOrDefault(
                    m => type.Name.Equals(m.Name) || type.TypeName.Equals(m.Name) ||
                         type.MetaType.Name.Equals(m.Name));

                if (mapping != null)
                {
                    switch (type)
                    {
                        // The type and mapping kinds must agree, and both sides are linked so each
                        // can reach the other.
                        case LayerType layerType when mapping is LayerMapping layerMapping:
                            layerType.Mapping = layerMapping;
                            layerMapping.Type = layerType;
                            break;
                        case AgentType agentType when mapping is AgentMapping agentMapping:
                            agentType.Mapping = agentMapping;
                            agentMapping.Type = agentType;
                            break;
                        case EntityType entityType when mapping is EntityMapping entityMapping:
                            entityType.Mapping = entityMapping;
                            entityMapping.Type = entityType;
                            break;
                        // A mapping whose kind differs from the matched type stops the whole
                        // match.
                        default:
                            throw new InvalidMappingException($"No conforming meta type for mapping " +
                                $"{mapping.Name} and type {type.Name}");
                    }

                    MatchProperties(mapping, type);
                    MatchOutputFilter(mapping, type);
                    // Data files are loaded only after properties are linked, and only agent
                    // mappings load data.
                    ModelTypeResolver.ResolveType(mapping);
                    assumedMappings.Add(mapping);
                }
            }

            return assumedMappings;
        }

        /// <summary>
        /// Update the type mapping with a reference to the property info
        /// </summary>
        private static void MatchProperties([NotNull] TypeMapping mapping, [NotNull] TypeElement type)
        {
            foreach (var individualMapping in mapping.IndividualMapping)
            {
                // Individual mappings are looked up by exact property key; names without a
                // property are left unlinked and no error is raised.
                if (type.Properties.TryGetValue(individualMapping.Name, out var propertyType))
                {
                    propertyType.PropertyMapping = individualMapping;
                    individualMapping.PropertyElement = propertyType;
                }
            }
        }

        /// <summary>
        /// Update the type mapping with a reference to the property info
        /// </summary>
        private static void MatchOutputFilter([NotNull] TypeMapping mapping, [NotNull] TypeElement type)
        {
            foreach (var filter in mapping.OutputFilter)
            {
                // Output filters without a name are skipped, since a null key cannot be looked up.
                if (filter.Name is not null &&
                    type.Properties.TryGetValue(filter.Name, out var propertyType))
                {
                    filter.PropertyElement = propertyType;
                }
            }
        }
    }

    /// <summary>
    /// A local type resolver to load file containers
    /// </summary>
    internal class ModelTypeResolver
    {
        /// <summary>
        /// Try to resolve a given type mapping
        /// </summary>
        /// <param name="mapping">existing type mapping</param>
        public static void ResolveType(TypeMapping mapping)
        {
            if (mapping is AgentMapping agentMapping)
            {
                Resolve(agentMapping);
            }
        }
        
        /// <summary>
        /// Try to resolve a given type mapping
        /// </summary>
        /// <param name="mapping">existing type mapping</param>
        private static void Resolve(TypeMapping mapping)
        {
            // Files that are not valid leave DataContainer unchanged.
            if (FileClientUtils.IsValidFile(mapping.File))
            {
                // A valid file that is not CSV sets DataContainer to null.
                mapping.DataContainer = ModelFileResolver.ResolveFile(mapping);
            }
        }
    }
}
