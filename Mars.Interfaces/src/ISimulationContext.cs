using System;

namespace Mars.Interfaces
{
	/// <summary>
	/// The state of a running simulation: where it stands in time and how it was ended or paused.
	/// </summary>
	public interface ISimulationContext
	{
		long CurrentTick { get; set; }

		long CurrentStep { get; set; }

		DateTime? CurrentTimePoint { get; set; }

		bool IsTimeReferenced { get; }

		long MaxTicks { get; }

		double ProgressInPercentage { get; }

		long Iterations { get; }

		bool IsInitialized { get; }

		bool IsPaused { get; }

		bool IsFinished { get; }

		bool IsAborted { get; }

		long? LastTick { get; }

		long? LastStep { get; }

		long? LastPauseTick { get; }

		long? LastPauseStep { get; }

		DateTime? LastDateTime { get; }

		DateTime? LastPauseDateTime { get; }
	}
}
