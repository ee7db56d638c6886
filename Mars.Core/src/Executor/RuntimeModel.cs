/*
 * Groups tick clients into sets keyed by each client's exact runtime type. The two delegates
 * ignore their first argument and pass the client to private methods that add it to or remove it
 * from its type's set, and both methods lock the shared dictionary.
 */
using System;
using System.Collections.Generic;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;

namespace Mars.Core.Executor
{
    /// <summary>
    /// The default runtime model.
    /// </summary>
    public class RuntimeModel : IRuntimeModel
    {
        public RuntimeModel()
        {
            // The group is created on first use, and adding a client twice leaves one entry
            // because the group is a hash set.
            RegisterAgent = (_, tickClient) => Register(tickClient);
            UnregisterAgent = (_, tickClient) => Unregister(tickClient);
        }

        public RegisterAgent RegisterAgent { get; }

        public UnregisterAgent UnregisterAgent { get; }

        public IDictionary<Type, ISet<ITickClient>> ExecutionAgentTypeGroups { get; } =
            new Dictionary<Type, ISet<ITickClient>>();

        private void Register(ITickClient tickClient)
        {
            lock (ExecutionAgentTypeGroups)
            {
                var type = tickClient.GetType();
                // The key is the exact runtime type, so a subclass gets its own group, separate
                // from its base type's.
                if (!ExecutionAgentTypeGroups.TryGetValue(type, out var group))
                {
                    ExecutionAgentTypeGroups[type] = group = new HashSet<ITickClient>();
                }

                group.Add(tickClient);
            }
        }

        private void Unregister(ITickClient tickClient)
        {
            lock (ExecutionAgentTypeGroups)
            {
                // An unknown type or client is ignored, and a group that becomes empty stays in
                // the dictionary.
                if (ExecutionAgentTypeGroups.TryGetValue(tickClient.GetType(), out var group))
                {
                    group.Remove(tickClient);
                }
            }
        }
    }
}
