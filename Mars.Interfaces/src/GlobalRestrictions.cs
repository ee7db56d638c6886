using System.Collections.Generic;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Names reserved by the output mappers.
	/// </summary>
	public static class GlobalRestrictions
	{
		/// <summary>
		/// Names an output filter may use without a property of that name: the mapper's own.
		/// </summary>
		public static readonly ISet<string> ReservedKeywords = new HashSet<string>
		{
			"Tick", "Step", "DateTime", "IdString", "TypeName"
		};
	}
}
