/*
 * Exception that carries only a message, which it passes to the base Exception.
 */
using System;

namespace Mars.Core.Data.Exceptions
{
    public class AgentInitializationException : Exception
    {
        public AgentInitializationException(string msg) : base(msg)
        {
        }
    }
}
