/*
 * Exception type that only forwards an optional message and inner exception to System.Exception.
 */
using System;

namespace Ixtarex.Engine
{
    public class SynchronizationException : Exception
    {
        public SynchronizationException(string message = null, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
