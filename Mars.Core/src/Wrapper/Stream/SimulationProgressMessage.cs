/*
 * Live JSON view of simulation progress for streaming clients. Every property is computed from the
 * held context and runtime model on each read, so serializing the same instance twice can give
 * different values as the simulation advances. Attributes fix the wire names, and most optional
 * fields are left out when null or at their type default. SimulationTypeInfo is the name/count
 * pair used for each entry of the type metadata list.
 */
using Mars.Interfaces;
using Mars.Interfaces.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Core.Executor;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal class SimulationProgressMessage
    {
        private readonly IRuntimeModel _runtimeModel;
        private readonly ISimulationContext _simulationContext;

        public SimulationProgressMessage(ISimulationContext simulationContext, IRuntimeModel runtimeModel)
        {
            _simulationContext = simulationContext;
            _runtimeModel = runtimeModel;
        }

        /// <summary>
        /// Lists each agent type group by its key's Name with the number of agents in it, e.g.
        /// groups Sheep with 10 agents and Wolf with 2 give
        /// [{"name":"Sheep","count":10},{"name":"Wolf","count":2}].
        /// </summary>
        [JsonProperty(PropertyName = "typeMetadata",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SimulationTypeInfo> TypeMetadata => _runtimeModel.ExecutionAgentTypeGroups
            .Select(pair => new SimulationTypeInfo { TypeName = pair.Key.Name, Count = pair.Value.Count });

        /// <summary>
        /// Same counts as TypeMetadata but keyed by name; ToDictionary throws if two groups have
        /// keys with the same Name, which makes serializing the whole message fail.
        /// </summary>
        [JsonProperty(PropertyName = "currentInstanceCounts",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, int> EntityCounts =>
            _runtimeModel.ExecutionAgentTypeGroups.ToDictionary(
                pair => pair.Key.Name,
                pair => pair.Value.Count);

        [JsonProperty(PropertyName = "currentDateTime",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? CurrentTimePoint => _simulationContext.CurrentTimePoint;

        /// <summary>
        /// Step, tick, progress, max ticks and the status flags carry no ignore handling, so they
        /// are always written, even when zero or false.
        /// </summary>
        [JsonProperty(PropertyName = "currentStep")]
        public long CurrentStep => _simulationContext.CurrentStep;

        [JsonProperty(PropertyName = "currentTick")]
        public long CurrentTick => _simulationContext.CurrentTick;

        [JsonProperty("progressInPercentage")]
        public double ProgressInPercentage => _simulationContext.ProgressInPercentage;

        [JsonProperty("maxTicks")] public long MaxTicks => _simulationContext.MaxTicks;
        [JsonProperty("isFinished")] public bool IsFinished => _simulationContext.IsFinished;
        [JsonProperty("isInitialized")] public bool IsInitialized => _simulationContext.IsInitialized;

        [JsonProperty("isPaused")] public bool IsPaused => _simulationContext.IsPaused;

        [JsonProperty("isAborted")] public bool IsAborted => _simulationContext.IsAborted;

        /// <summary>
        /// Iterations is a non-nullable long, so the Ignore default handling leaves it out whenever
        /// it is zero.
        /// </summary>
        [JsonProperty(PropertyName = "iterations",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public long Iterations => _simulationContext.Iterations;

        /// <summary>
        /// The last-successful and last-pause fields below are nullable and are dropped when the
        /// context has no value for them.
        /// </summary>
        [JsonProperty("lastSuccessfullyDateTime",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? LastDateTime => _simulationContext.LastDateTime;

        [JsonProperty("lastSuccessfullyStep",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public long? LastStep => _simulationContext.LastStep;

        [JsonProperty("lastSuccessfullyTick",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public long? LastTick => _simulationContext.LastTick;

        [JsonProperty("lastPauseTick",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public long? LastPauseTick => _simulationContext.LastPauseTick;

        [JsonProperty("lastPauseStep",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public long? LastPauseStep => _simulationContext.LastPauseStep;

        [JsonProperty("lastPauseDateTime",
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? LastPauseDateTime => _simulationContext.LastPauseDateTime;
    }

    /// <summary>
    /// Element of typeMetadata; the name is omitted when null, while count is always written,
    /// including zero.
    /// </summary>
    public class SimulationTypeInfo
    {
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TypeName { get; set; }

        [JsonProperty(PropertyName = "count")] public int Count { get; set; }
    }
}
