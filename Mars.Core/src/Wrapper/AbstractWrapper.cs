using System;
using System.Linq;
using Mars.Core.Data.Entities;
using Mars.Core.Model;

namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// Base for output targets that write the state of agents and entities.
    /// </summary>
    public abstract class AbstractWrapper : IDisposable
    {
        /// <summary>
        /// Gives the data frame of an entity logger.
        /// </summary>
        public static readonly Func<IGeneratedEntityLogger, DataFrame> FrameSelector =
            logger => logger.SerializeToFrame();

        protected AbstractWrapper(IConfigLoader configLoader, ISerializerManager serializerManager)
        {
            ConfigLoader = configLoader;
            SerializerManager = serializerManager;
        }

        public IConfigLoader ConfigLoader { get; }

        public ISerializerManager SerializerManager { get; }

        /// <summary>
        /// Prepares the target before the first snapshot.
        /// </summary>
        public virtual void Setup()
        {
        }

        /// <summary>
        /// Writes each entity of the type that may be written at this tick.
        /// </summary>
        public virtual void SaveSnapshot(long currentTick, IGeneratedTypeLogger typeLogger)
        {
            foreach (var proxy in typeLogger.EntityProxies
                         .Where(logger => MapperHelper.CanEntityBeWritten(logger, currentTick)))
            {
                WriteEntityResult(currentTick, proxy);
            }
        }

        /// <summary>
        /// Writes the state of one entity.
        /// </summary>
        protected virtual void WriteEntityResult(long currentTick, IGeneratedEntityLogger proxy)
        {
        }

        /// <summary>
        /// Closes the target after the last snapshot.
        /// </summary>
        public virtual void TearDown()
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
