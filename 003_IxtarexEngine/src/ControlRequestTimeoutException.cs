/*
 * Marks a control request that ran out of time and keeps its request and response JSON, when
 * given, for whoever catches it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Derives from TimeoutException so timeout handlers catch it; Reason is always "Timeout".
    /// </summary>
    public class ControlRequestTimeoutException : TimeoutException, IControlRequestException
    {
        /// <summary>
        /// Response and request default to null, so a timeout that got no answer can still be
        /// raised with only a message.
        /// </summary>
        public ControlRequestTimeoutException(string message, JObject response = null, JObject request = null, Exception innerException = null)
                                : base(message, innerException)
        {
            this.Response = response;
            this.Request = request;
        }

        public JObject Request { get; private set; }
        public JObject Response { get; private set; }
        public string Reason { get { return "Timeout"; } }
    }
}
