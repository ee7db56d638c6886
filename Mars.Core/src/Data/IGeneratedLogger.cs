using System;
using System.Collections.Generic;

namespace Mars.Core.Data
{
    /// <summary>
    /// A generated logger of one model object.
    /// </summary>
    public interface IGeneratedLogger<TModel> : IOutputLogger
    {
        /// <summary>
        /// The logged object.
        /// </summary>
        TModel Entity { get; set; }

        long RId { get; set; }

        long Tick { get; set; }

        long Step { get; set; }

        DateTime? DateTime { get; set; }

        Guid Id { get; set; }

        /// <summary>
        /// The id as written to the output.
        /// </summary>
        string IdString { get; set; }

        /// <summary>
        /// Write output only every that many ticks.
        /// </summary>
        int OutputFrequency { get; set; }

        /// <summary>
        /// Ticks at which output is written.
        /// </summary>
        ISet<long> OutputTicks { get; set; }

        void Initialize();

        /// <summary>
        /// False when the output filters exclude the object.
        /// </summary>
        bool IsSerializable();
    }
}
