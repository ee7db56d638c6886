using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Data;
using Mars.Core.Data.Mapping;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    /// <summary>
    /// Base for managers that create model objects from the inputs of their config mappings.
    /// </summary>
    public abstract class AbstractEntityManager
    {
        protected AbstractEntityManager(IConfigLoader configLoader, ReflectiveMapping mappingWorkflow)
        {
            ConfigLoader = configLoader ?? throw new ArgumentNullException(nameof(configLoader));
            MappingWorkflow = mappingWorkflow ?? throw new ArgumentNullException(nameof(mappingWorkflow));
        }

        protected IConfigLoader ConfigLoader { get; }

        /// <summary>
        /// Fills constructor parameters and properties of new instances.
        /// </summary>
        protected ReflectiveMapping MappingWorkflow { get; }

        /// <summary>
        /// The mapping of each described CLR type in the loaded config.
        /// </summary>
        protected IDictionary<Type, TypeMapping> Mappings
        {
            get
            {
                var mappings = new Dictionary<Type, TypeMapping>();
                var typeMappings = ConfigLoader.SimulationConfig?.TypeMappings ?? Enumerable.Empty<TypeMapping>();
                foreach (var mapping in typeMappings.Where(mapping => mapping.ModelType != null))
                {
                    mappings.TryAdd(mapping.ModelType.MetaType, mapping);
                }

                return mappings;
            }
        }

        /// <summary>
        /// The records of a mapping: the rows of its loaded table, else its imported inputs;
        /// nothing without a mapping.
        /// </summary>
        protected IEnumerable<IDomainData> Read(TypeMapping mapping)
        {
            if (mapping == null) return Enumerable.Empty<IDomainData>();

            var table = mapping.DataContainer?.DataTable;
            return table != null
                ? table.Import()
                : mapping.Inputs.Import();
        }

        /// <summary>
        /// One instance per record, built with the type's active constructor and filled from the
        /// record, the mapping and the dependencies; each gets a new ID.
        /// </summary>
        protected IEnumerable<T> Create<T>(IReadOnlyCollection<IModelObject> dependencies, TypeMapping mapping,
            TypeElement modelType, IEnumerable<IDomainData> data) where T : IEntity
        {
            var constructor = modelType.ActiveConstructor ??
                              throw new ArgumentException($"No active or default constructor available for type '{typeof(T).Name}'");
            var inputProperties = modelType.InputProperties;
            var parameterTypes = MappingWorkflow.MapParameterTypes(dependencies, mapping?.ParameterMapping,
                constructor.Parameters, out var arguments);

            return data.Select(record =>
            {
                var id = Guid.NewGuid();
                var instance = (T)constructor.ConstructorInfo.Invoke(MappingWorkflow.MapParameters<T>(mapping,
                    constructor.Parameters, parameterTypes, arguments, id, record));
                instance.ID = id;
                MappingWorkflow.InitializeInstance(mapping, inputProperties, record, instance, dependencies);
                return instance;
            });
        }
    }
}
