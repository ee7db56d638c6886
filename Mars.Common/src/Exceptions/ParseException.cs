using System;

namespace Mars.Common.Exceptions
{
    /// <summary>
    /// Thrown when a text cannot be parsed into the expected format.
    /// </summary>
    public class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }

        public ParseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
