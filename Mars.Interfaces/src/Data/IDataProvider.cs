using System.Collections.Generic;
using Mars.Interfaces.Model;

namespace Mars.Interfaces.Data
{
	/// <summary>
	/// Reads records out of a source of type <typeparamref name="TSource"/>.
	/// </summary>
	public interface IDataProvider<in TSource>
	{
		IEnumerable<IDomainData> Import(TSource source, InputConfiguration inputConfiguration = null);
	}

	/// <summary>
	/// Marker of a source that a query reads from.
	/// </summary>
	public interface ISource
	{
	}
}
