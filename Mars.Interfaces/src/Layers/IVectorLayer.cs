using System.Collections.Generic;
using Mars.Interfaces.Data;

namespace Mars.Interfaces.Layers
{
	/// <summary>
	/// A layer of vector features.
	/// </summary>
	public interface IVectorLayer : ILayer
	{
		IEnumerable<IVectorFeature> Features { get; }
	}

	/// <summary>
	/// One feature of a vector layer.
	/// </summary>
	public interface IVectorFeature
	{
		VectorStructuredData VectorStructured { get; }
	}
}
