using System;
using System.Collections.Generic;
using System.Linq;

namespace Mars.Common.Core.Collections
{
	/// <summary>
	/// Small sequence and dictionary helpers.
	/// </summary>
	public static class CollectionExtensions
	{
		/// <summary>
		/// Runs the action on each item as it passes through the (lazy) sequence.
		/// </summary>
		public static IEnumerable<T> Do<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (var item in source)
			{
				action(item);
				yield return item;
			}
		}

		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source) where T : class
		{
			return source.Where(item => item != null);
		}

		/// <summary>
		/// Sets value to the entry of the first key found and returns true; false when none is found.
		/// </summary>
		public static bool TryGetFirstValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
			ref TValue value, params TKey[] keys)
		{
			foreach (var key in keys)
			{
				if (key != null && dictionary.TryGetValue(key, out var found))
				{
					value = found;
					return true;
				}
			}

			return false;
		}
	}
}
