/*
 * Selection that holds only when every condition is true; a null or empty condition list also
 * yields true.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mars.Core.Data.Entities
{
    public class ConjunctiveWhere : ISelection
    {
        public IEnumerable<Condition> Conditions { get; set; }

        public bool Evaluate(IDictionary<string, object> data)
        {
            return Conditions == null || Conditions.All(condition => condition.Evaluate(data));
        }
    }
}
