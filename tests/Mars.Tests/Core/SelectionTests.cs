/*
 * Checks that EqualityCondition compares one attribute of a dictionary record, with IsNegated
 * flipping the result, and that ConjunctiveWhere needs every condition to hold while
 * DisjunctiveWhere needs any one.
 */
using System.Collections.Generic;
using Mars.Core.Data.Entities;
using Xunit;

namespace Mars.Tests.Core
{
	public class SelectionTests
	{
		private static readonly IDictionary<string, object> Record =
			new Dictionary<string, object> { ["kind"] = "cow", ["age"] = 3 };

		private static EqualityCondition Is(string attribute, object value, bool negated = false) =>
			new() { Attribute = attribute, Value = value, IsNegated = negated };

		[Fact]
		public void EqualityConditionComparesTheAttribute()
		{
			Assert.True(Is("kind", "cow").Evaluate(Record));
			Assert.False(Is("kind", "calf").Evaluate(Record));
			// Negation flips a match into false and a mismatch into true.
			Assert.False(Is("kind", "cow", true).Evaluate(Record));
			Assert.True(Is("kind", "calf", true).Evaluate(Record));
		}

		[Fact]
		public void WheresJoinTheirConditions()
		{
			var both = new List<Condition> { Is("kind", "cow"), Is("age", 3) };
			var one = new List<Condition> { Is("kind", "cow"), Is("age", 4) };

			Assert.True(new ConjunctiveWhere { Conditions = both }.Evaluate(Record));
			Assert.False(new ConjunctiveWhere { Conditions = one }.Evaluate(Record));
			// Only the kind matches, which is enough for the disjunction but not for the
			// conjunction above.
			Assert.True(new DisjunctiveWhere { Conditions = one }.Evaluate(Record));
			Assert.False(new DisjunctiveWhere { Conditions = new List<Condition> { Is("age", 4) } }.Evaluate(Record));
		}
	}
}
