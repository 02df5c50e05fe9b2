using System;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Thrown when a property value is refused; the message gives the reason.
    /// </summary>
    public class PropertyException : Exception
    {
        public PropertyException(string reason) : base(reason)
        {
        }
    }
}
