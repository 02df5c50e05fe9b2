using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A failed lobby (Anubis) request, with the request and response JSON and why it failed.
    /// </summary>
    public interface IAnubisRequestException
    {
        JObject Request { get; }
        JObject Response { get; }
        string Reason { get; }
    }
}
