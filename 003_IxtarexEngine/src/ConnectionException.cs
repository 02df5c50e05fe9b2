/*
 * Exception carrying a message and an optional inner exception, both passed unchanged to
 * Exception.
 */
using System;

namespace Ixtarex.Engine
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
