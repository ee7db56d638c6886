using System.Collections.Generic;

namespace Mars.Core.Data.Entities
{
    public partial class EqualityCondition
    {
        /// <summary>
        /// True when the record's Attribute equals Value (a missing attribute counts as null), or
        /// does not equal it when IsNegated.
        /// </summary>
        public override bool Evaluate(IDictionary<string, object> data)
        {
            object value = null;
            data?.TryGetValue(Attribute, out value);
            return Equals(value, Value) != IsNegated;
        }
    }
}
