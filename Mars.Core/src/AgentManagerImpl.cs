/*
 * Builds agent instances for a model type from mapped input data and can register them with the
 * runtime model. GetMapping finds the registered mapping and model type for an agent type.
 * GetAgentAmount turns that mapping into an upper bound on how many agents to make. The Create
 * overloads pair data records with new agents. The layer-aware path then runs an optional
 * assignment and Init with the managing layer. Spawn wraps any created sequence so each agent is
 * registered with the runtime model as it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mars.Common.Core.Collections;
using Mars.Core.Data.Mapping;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Data;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    public class AgentManagerImpl : AbstractEntityManager, IAgentManager
    {
        private readonly IModelResolver _modelResolver;
        private readonly IRuntimeModel _runtimeModel;
        private readonly ISerializerManager _serializerManager;
        
        /// <summary>
        /// The base manager receives a reflective agent mapping built from the same runtime model
        /// and resolver kept here.
        /// </summary>
        public AgentManagerImpl(IConfigLoader configLoader, IRuntimeModel runtimeModel, 
            IModelResolver modelResolver,
            ISerializerManager serializerManager) : base(configLoader,
            new AgentReflectiveMapping(runtimeModel, modelResolver))
        {
            _serializerManager = serializerManager;
            _runtimeModel = runtimeModel;
            _modelResolver = modelResolver;
        }

        public IEnumerable<TAgent> Spawn<TAgent, TLayer>(List<IModelObject> dependencies = null, Action<TAgent> assignment = null) where TAgent : IAgent<TLayer>, new()
            where TLayer : ILayer
        {
            // The agents are created and registered only when the returned sequence is enumerated.
            return Spawn(Create<TAgent, TLayer>(dependencies, assignment));
        }

        public IEnumerable<TAgent> Spawn<TAgent>(List<IModelObject> dependencies = null) where TAgent : IAgent
        {
            return Spawn(Create<TAgent>(dependencies));
        }

        public IEnumerable<TAgent> Create<TAgent, TLayer>(IEnumerable<IDomainData> data,
            List<IModelObject> dependencies, Action<TAgent> assignment) where TAgent : IAgent<TLayer>, new() where TLayer : ILayer
        {
            // Unlike the parameterless overload, this one reads no data itself and applies no
            // instance-count limit, so one agent is made per supplied record.
            var mapping = GetMapping(typeof(TAgent), out var modelType);

            return Create<TAgent, TLayer>(dependencies, mapping, modelType, data, assignment);
        }

        public IEnumerable<TAgent> Create<TAgent, TLayer>(List<IModelObject> dependencies = null, Action<TAgent> assignment = null) where TAgent : IAgent<TLayer>, new()
            where TLayer : ILayer
        {
            var mapping = GetMapping(typeof(TAgent), out var modelType);
            var data = Read(mapping);
            var amount = GetAgentAmount(mapping);
            // With no data at all, agents are still created with null data until amount is reached.
            data = data.DefaultIfEmpty().SelectMany(record => record == null ? Enumerable.Repeat(record, amount) : new[] { record });

            // Take caps the result, so with 5 records and an amount of 3 only the first 3 records
            // become agents.
            return Create<TAgent, TLayer>(dependencies, mapping, modelType, data, assignment).Take(amount);
        }

        public IEnumerable<TAgent> Create<TAgent>(List<IModelObject> dependencies = null) where TAgent : IAgent
        {
            var mapping = GetMapping(typeof(TAgent), out var modelType);

            // Because this method is an iterator, this exception and all other work are deferred
            // until the result is first enumerated.
            var constructor = modelType.ActiveConstructor ??
                       throw new ArgumentException($"No active or default constructor available for type '{typeof(TAgent).Name}'");
            
            var data = Read(mapping);
            var inputProperties = modelType.InputProperties;
            var amount = GetAgentAmount(mapping);
            
            // A null mapping is tolerated here: its parameter mapping is passed as null.
            var parameterTypes = MappingWorkflow.MapParameterTypes(dependencies, mapping?.ParameterMapping, constructor.Parameters, out var arguments);
            var entityLogger = _serializerManager.EntityLoggers.TryGetValue(modelType, out var logger) ? logger : null;

            using (var enumerator = data.GetEnumerator())
            {
                var hasData = false;
                var index = 0;
                // Three cases: 5 records with amount 3 give 3 agents; 2 records with amount 10
                // stop after 2; no records with amount 4 give 4 agents with null data.
                while (index < amount)
                {
                    IDomainData dataObject;
                    if (enumerator.MoveNext())
                    {
                        hasData = true;
                        dataObject = enumerator.Current;
                    }
                    else if (hasData)
                    {
                        break;
                    }
                    else
                    {
                        dataObject = null;
                    }

                    var id = Guid.NewGuid();

                    // A registered entity logger may supply the instance, and the constructor is
                    // used only when it returns null.
                    var instance = (TAgent) entityLogger?.CreateInstance();
                    if (instance == null)
                    {
                        instance = (TAgent) constructor.ConstructorInfo.Invoke(MappingWorkflow.MapParameters<TAgent>(mapping,
                            constructor.Parameters, parameterTypes, arguments, id, dataObject));
                    }
                    
                    // The fresh id is assigned either way, so an instance supplied by the logger
                    // also gets the id that was passed to constructor mapping.
                    instance.ID = id; // just in case if it got removed
                    
                    // Property initialization runs after construction and id assignment, using the
                    // same data record.
                    MappingWorkflow.InitializeInstance(mapping, inputProperties, dataObject, instance, dependencies);
                    yield return instance;
                    index++;
                }
            }
        }

        private IEnumerable<TAgent> Create<TAgent, TLayer>(IReadOnlyCollection<IModelObject> dependencies, TypeMapping mapping, TypeElement modelType,
            IEnumerable<IDomainData> dataObjects, Action<TAgent> assignment) where TAgent : IAgent<TLayer>, new() where TLayer : ILayer
        {
            // If no layer of type TLayer is registered, Init receives the default value, which is
            // null for reference types.
            var managingLayer = _modelResolver.Layers.TryGetValue(typeof(TLayer), out var layer)
                ? (TLayer) layer
                : default;

            var agents = Create<TAgent>(dependencies, mapping, modelType, dataObjects);

            // When an assignment is given, it runs on each agent before Init.
            return assignment == null ?
                // ReSharper disable once AccessToModifiedClosure : Far remote case! 
                agents.Do(agent => agent.Init(managingLayer)) :
                agents.Do(assignment).Do(agent => agent.Init(managingLayer));
        }

        private IEnumerable<T> Spawn<T>(IEnumerable<T> agents) where T : IAgent
        {
            // Registration happens lazily as each agent is enumerated.
            return agents.Do(agent => _runtimeModel.RegisterAgent(null, agent));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetAgentAmount(TypeMapping mapping)
        {
            // A missing mapping, or one that is not an AgentMapping, yields int.MaxValue, leaving
            // the number of agents bounded only by the data.
            return (mapping as AgentMapping)?.InstanceCount ?? int.MaxValue;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private TypeMapping GetMapping(Type type, out TypeElement modelType)
        {
            var hasMapping = Mappings.TryGetValue(type, out var mapping);
            // Types without a registered mapping get a new AgentType and a null mapping.
            modelType = hasMapping ? mapping.ModelType : new AgentType(type);
            return mapping;
        }
    }
}
