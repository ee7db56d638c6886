/*
 * Checks that DefaultSourceProvider keeps the given table for each type and rejects a null type or
 * a null table with ArgumentNullException.
 */
using System;
using System.Data;
using Mars.Core.Data.Mapping;
using Xunit;

namespace Mars.Tests.Core
{
	public class DefaultSourceProviderTests
	{
		[Fact]
		public void KeepsATablePerType()
		{
			var table = new DataTable();

			var provider = new DefaultSourceProvider(table, new[] { (typeof(Cow), table) });

			// Same checks that the provider stores the very table it was given.
			Assert.Same(table, provider.DefaultTypeSources[typeof(Cow)]);
		}

		[Fact]
		public void RejectsAMissingTypeOrTable()
		{
			var table = new DataTable();

			Assert.Throws<ArgumentNullException>(() => new DefaultSourceProvider(table, new[] { ((Type)null, table) }));
			Assert.Throws<ArgumentNullException>(() =>
				new DefaultSourceProvider(table, new[] { (typeof(Cow), (DataTable)null) }));
		}
	}
}
