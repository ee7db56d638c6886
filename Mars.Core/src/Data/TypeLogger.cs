using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Core.Executor;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    /// <summary>
    /// The loggers of the registered agents of one type, one per agent, created on first sight and
    /// kept.
    /// </summary>
    internal class TypeLogger : IGeneratedTypeLogger
    {
        private readonly TypeElement _type;
        private readonly IRuntimeModel _runtimeModel;
        private readonly Func<IEntity, IGeneratedEntityLogger> _createProxy;
        private readonly Dictionary<ITickClient, IGeneratedEntityLogger> _proxies = new();

        public TypeLogger(TypeElement type, IRuntimeModel runtimeModel, Func<IEntity, IGeneratedEntityLogger> createProxy)
        {
            _type = type;
            _runtimeModel = runtimeModel;
            _createProxy = createProxy;
        }

        public TypeMapping Mapping => _type.TypeMapping;

        /// <summary>
        /// The loggers of the agents of this type that are registered now.
        /// </summary>
        public IEnumerable<IGeneratedEntityLogger> EntityProxies
        {
            get
            {
                List<ITickClient> agents;
                lock (_runtimeModel.ExecutionAgentTypeGroups)
                {
                    agents = _runtimeModel.ExecutionAgentTypeGroups.TryGetValue(_type.MetaType, out var group)
                        ? group.ToList()
                        : new List<ITickClient>();
                }

                lock (_proxies)
                {
                    return agents.Select(agent => _proxies.TryGetValue(agent, out var proxy)
                        ? proxy
                        : _proxies[agent] = _createProxy((IEntity)agent)).ToList();
                }
            }
        }
    }
}
