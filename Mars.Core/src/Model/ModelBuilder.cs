using Mars.Core.Model.Entities;
using Mars.Core.Model.Implementation;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Builds the layers of a model description with dependency injection.
    /// </summary>
    internal static class ModelBuilder
    {
        /// <summary>
        /// Registers the layer types in build order and resolves an instance of each.
        /// </summary>
        public static LayerInstanceContainer Build(ModelDescription description)
        {
            var task = new ModelBuildTask();
            foreach (var layerType in DependencyBuilder.BuildOrder(description))
            {
                task.Register(layerType);
            }

            return task.BuildAndResolve();
        }
    }
}
