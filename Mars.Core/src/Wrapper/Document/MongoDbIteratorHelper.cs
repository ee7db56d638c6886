/*
 * Turns a driver cursor into an async stream: each MoveNextAsync fetches a batch, and that batch's
 * items are then yielded one by one.
 */
using System;
using System.Collections.Generic;
using MongoDB.Driver;

namespace Mars.Core.Data.Wrapper.Document
{
	public static class MongoDbIteratorHelper
	{
		public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IAsyncCursor<T> asyncCursor)
		{
			while (await asyncCursor.MoveNextAsync())
			{
				foreach (T item in asyncCursor.Current)
				{
					yield return item;
				}
			}
		}
	}
}
