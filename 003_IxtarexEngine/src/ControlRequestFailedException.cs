using System;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Control request failure carrying the request and response JSON for diagnosis; Reason is
    /// always "Failed".
    /// </summary>
    public class ControlRequestFailedException : Exception, IControlRequestException
    {
        public ControlRequestFailedException(string message, JObject response = null, JObject request = null, Exception innerException = null)
                                : base(message, innerException)
        {
            this.Response = response;
            this.Request = request;
        }

        public JObject Request { get; private set; }
        public JObject Response { get; private set; }
        public string Reason { get { return "Failed"; } }
    }
}
