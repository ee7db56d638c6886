/*
 * Links each type logger that has a mapping to the output wrappers its mapping asks for. Wrappers
 * are created on first request, one per kind of target, and shared by every logger that names that
 * kind. The constructor records (logger, wrapper) pairs. Setup, TearDown and Dispose run once per
 * wrapper, while WriteResults runs once per pair, so one wrapper handles several types each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Core.Data.Wrapper.Document;
using Mars.Core.Data.Wrapper.Stream;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Model;
using Mars.Interfaces.Model.Options;

namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// Writes the output of each type logger to the targets its mapping names: MongoDB, Redis
    /// and the live visualisation. Each kind of target is one wrapper shared by all types.
    /// </summary>
    public class ResultAdapter : IDisposable
    {
        private readonly Dictionary<string, AbstractWrapper> _wrappers = new();
        /// <summary>
        /// A logger appears once per kind it uses, so a logger with MongoDB and Redis outputs gives
        /// two pairs.
        /// </summary>
        private readonly List<(IGeneratedTypeLogger Logger, AbstractWrapper Wrapper)> _targets = new();

        public ResultAdapter(IConfigLoader configLoader, ISerializerManager serializerManager,
            ISimulationContext simulationContext, IRuntimeModel runtimeModel)
        {
            foreach (var logger in serializerManager.EntityLoggers.Values.Where(logger => logger.Mapping != null))
            {
                var targets = logger.Mapping.Outputs.Select(output => output.OutputTarget).ToList();
                // Repeated outputs of one kind still add one pair, because each kind is checked
                // once.
                if (targets.Contains(OutputTargetType.MongoDb))
                {
                    Add(logger, "mongodb", () =>
                    {
                        // Read only when the first MongoDB wrapper is built; without globals the
                        // default options apply.
                        var options = configLoader.SimulationConfig?.Globals?.MongoOptions ?? new MongoOptions();
                        return new MongoWrapper(configLoader, serializerManager, new MongoConnection(options), options);
                    });
                }

                if (targets.Contains(OutputTargetType.Redis))
                {
                    Add(logger, "redis", () => new RedisWrapper(configLoader, serializerManager));
                }

                // A null flag counts as off.
                if (logger.Mapping.LiveVisualization == true)
                {
                    Add(logger, "vis", () =>
                        new WebSocketWrapper(configLoader, serializerManager, simulationContext, runtimeModel));
                }
            }
        }

        private void Add(IGeneratedTypeLogger logger, string kind, Func<AbstractWrapper> create)
        {
            if (!_wrappers.TryGetValue(kind, out var wrapper))
            {
                // The factory runs only for the first logger of a kind; later loggers reuse that
                // wrapper and its settings.
                _wrappers[kind] = wrapper = create();
            }

            _targets.Add((logger, wrapper));
        }

        public void Setup()
        {
            foreach (var wrapper in _wrappers.Values) wrapper.Setup();
        }

        /// <summary>
        /// Writes a snapshot of every type to each of its targets.
        /// </summary>
        public void WriteResults(long tick)
        {
            foreach (var (logger, wrapper) in _targets) wrapper.SaveSnapshot(tick, logger);
        }

        public void TearDown()
        {
            foreach (var wrapper in _wrappers.Values) wrapper.TearDown();
        }

        public void Dispose()
        {
            foreach (var wrapper in _wrappers.Values) wrapper.Dispose();
            // After clearing, WriteResults, Setup and TearDown do nothing.
            _wrappers.Clear();
            _targets.Clear();
        }
    }
}
