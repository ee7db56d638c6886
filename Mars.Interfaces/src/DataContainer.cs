using System.Data;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Holds the table read from a mapping's file.
	/// </summary>
	public interface IDataContainer
	{
		DataTable DataTable { get; }
	}

	public class DataContainer : IDataContainer
	{
		public DataTable DataTable { get; set; }
	}
}
