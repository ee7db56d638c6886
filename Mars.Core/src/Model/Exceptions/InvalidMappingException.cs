using System;

namespace Mars.Core.Model.Exceptions
{
    /// <summary>
    /// A mapping of the config does not fit the described type.
    /// </summary>
    public class InvalidMappingException : Exception
    {
        public InvalidMappingException(string message) : base(message)
        {
        }
    }
}
