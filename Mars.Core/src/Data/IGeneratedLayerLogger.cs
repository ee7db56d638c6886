using Mars.Interfaces.Layers;

namespace Mars.Core.Data
{
    /// <summary>
    /// A generated logger of a layer.
    /// </summary>
    public interface IGeneratedLayerLogger : IGeneratedLogger<ILayer>
    {
    }
}
