using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The client runs a newer game version than the server it joins; the server answers it with a
    /// fatal upgrade error.
    /// </summary>
    public class ClientGameVersionIsGreaterThanServerGameVersionException : Exception
    {
        public ClientGameVersionIsGreaterThanServerGameVersionException(string message = null, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
