/*
 * Base for negatable predicates over a key-value record; EqualityCondition carries an attribute
 * name and a value to compare.
 */
using System.Collections.Generic;

namespace Mars.Core.Data.Entities
{
    public abstract class Condition : ISelection
    {
        public bool IsNegated { get; set; }

        public abstract bool Evaluate(IDictionary<string, object> data);
    }

    public partial class EqualityCondition : Condition
    {
        public string Attribute { get; set; }

        public object Value { get; set; }
    }
}
