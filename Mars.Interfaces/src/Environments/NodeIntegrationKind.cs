namespace Mars.Interfaces.Environments
{
	/// <summary>
	/// How the end points of an imported line are joined to the graph: to an existing node nearby,
	/// or by a new node merged into the line.
	/// </summary>
	public enum NodeIntegrationKind
	{
		UseExisting,
		CreateMergePoint
	}

	/// <summary>
	/// The ways of travel a network allows.
	/// </summary>
	public enum SpatialModalityType
	{
		Walking,
		Cycling,
		CarDriving
	}
}
