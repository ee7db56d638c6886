namespace Mars.Interfaces.Model
{
	/// <summary>
	/// Where the output of a type goes.
	/// </summary>
	public enum OutputTargetType
	{
		None,
		MongoDb,
		Redis,
		Csv,
		Asc,
		GeoJsonFile,
		Kafka,
		PostgresSql,
		SqLite,
		Manual,
		Trips
	}

	/// <summary>
	/// What is written each time: every property, with the ignored ones, or only what changed.
	/// </summary>
	public enum OutputKind
	{
		Full,
		FullWithIgnored,
		Delta,
		Changes
	}

	/// <summary>
	/// The index or store that processes a type's data.
	/// </summary>
	public enum ProcessingTargetType
	{
		DataStorage,
		Spatial,
		KdTree,
		KnnGraph,
		MongoDb,
		PostGis,
		GeoHash
	}

	/// <summary>
	/// The unit of one simulation step.
	/// </summary>
	public enum TimeSpanUnit
	{
		Years,
		Months,
		Weeks,
		Days,
		Hours,
		Minutes,
		Seconds,
		Milliseconds,
		Microseconds
	}
}
