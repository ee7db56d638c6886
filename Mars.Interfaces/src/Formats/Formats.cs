namespace Mars.Common.Core
{
	/// <summary>
	/// The text formats in which dates are read, tried in this order.
	/// </summary>
	public static class Formats
	{
		public static readonly string[] DateTimeFormats =
		{
			"yyyy-MM-ddTHH:mm:ss",
			"yyyy-MM-ddTHH:mm:ss.fff",
			"yyyy-MM-ddTHH:mm:ssZ",
			"yyyy-MM-dd HH:mm:ss",
			"yyyy-MM-dd HH:mm",
			"yyyy-MM-dd",
			"dd.MM.yyyy HH:mm:ss",
			"dd.MM.yyyy HH:mm",
			"dd.MM.yyyy",
			"MM/dd/yyyy HH:mm:ss",
			"MM/dd/yyyy"
		};
	}
}
