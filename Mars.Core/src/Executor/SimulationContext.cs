using System;
using Mars.Interfaces;

namespace Mars.Core.Executor
{
    /// <summary>
    /// The state of a simulation run.
    /// </summary>
    public class SimulationContext : ISimulationContext
    {
        public long CurrentTick { get; set; }

        public long CurrentStep { get; set; }

        public DateTime? CurrentTimePoint { get; set; }

        /// <summary>
        /// True when the run has a current time point.
        /// </summary>
        public bool IsTimeReferenced => CurrentTimePoint.HasValue;

        public long MaxTicks { get; set; }

        /// <summary>
        /// CurrentTick as a percentage of MaxTicks; 0 while MaxTicks is 0.
        /// </summary>
        public double ProgressInPercentage =>
            MaxTicks > 0 ? CurrentTick * 100d / MaxTicks : 0d;

        public long Iterations { get; set; }

        public bool IsInitialized { get; set; }

        public bool IsPaused { get; set; }

        public bool IsFinished { get; set; }

        public bool IsAborted { get; set; }

        public long? LastTick { get; set; }

        public long? LastStep { get; set; }

        public long? LastPauseTick { get; set; }

        public long? LastPauseStep { get; set; }

        public DateTime? LastDateTime { get; set; }

        public DateTime? LastPauseDateTime { get; set; }
    }
}
