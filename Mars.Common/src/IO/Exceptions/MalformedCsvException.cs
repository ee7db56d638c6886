using System;

namespace Mars.Common.IO.Exceptions
{
    /// <summary>
    /// Thrown when a CSV text breaks its structure: a row of another width than the first one, or
    /// a quote where none may stand.
    /// </summary>
    public class MalformedCsvException : Exception
    {
        public MalformedCsvException(string message) : base(message)
        {
        }
    }
}
