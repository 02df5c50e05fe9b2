/*
 * Exception type whose only state is the message passed to base Exception.
 */
using System;

namespace Ixtarex.Engine
{
    public class RemoteRequestException : Exception
    {
        public RemoteRequestException(String message) :base(message)
        {
            
        }
    }
}
