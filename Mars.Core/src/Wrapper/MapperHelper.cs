namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// Decides which entities are written at a tick.
    /// </summary>
    public static class MapperHelper
    {
        /// <summary>
        /// True when the logger's filters let the entity through and the tick is one of its
        /// output ticks or a multiple of its output frequency.
        /// </summary>
        public static bool CanEntityBeWritten(IGeneratedEntityLogger logger, long tick)
        {
            if (!logger.IsSerializable()) return false;
            if (logger.OutputTicks != null && logger.OutputTicks.Contains(tick)) return true;
            return logger.OutputFrequency > 0 && tick % logger.OutputFrequency == 0;
        }
    }
}
