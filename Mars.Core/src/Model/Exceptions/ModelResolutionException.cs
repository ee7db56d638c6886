using System;

namespace Mars.Core.Model.Exceptions
{
    /// <summary>
    /// A layer of the model could not be built.
    /// </summary>
    public class ModelResolutionException : Exception
    {
        public ModelResolutionException(string message) : base(message)
        {
        }

        public ModelResolutionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
