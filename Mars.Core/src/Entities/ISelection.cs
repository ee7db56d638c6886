using System.Collections.Generic;

namespace Mars.Core.Data.Entities
{
    /// <summary>
    /// A condition on the attributes of a record.
    /// </summary>
    public interface ISelection
    {
        /// <summary>
        /// True when the record meets the condition.
        /// </summary>
        bool Evaluate(IDictionary<string, object> data);
    }
}
