using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A failed control request of a connection, with the request and response JSON and why it
    /// failed.
    /// </summary>
    public interface IControlRequestException
    {
        JObject Request { get; }
        JObject Response { get; }
        string Reason { get; }
    }
}
