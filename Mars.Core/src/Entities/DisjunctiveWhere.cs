/*
 * Selection that holds when any condition is true; a null list yields true, but an empty list
 * yields false.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mars.Core.Data.Entities
{
    public class DisjunctiveWhere : ISelection
    {
        public IEnumerable<Condition> Conditions { get; set; }

        public bool Evaluate(IDictionary<string, object> data)
        {
            return Conditions == null || Conditions.Any(condition => condition.Evaluate(data));
        }
    }
}
