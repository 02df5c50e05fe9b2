/*
 * Exposes what an online request exception carries: the FedRequestMessage, one
 * HttpResponseMessage, a list of responses and a reason.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public interface IOnlineRequestException
    {
        FedRequestMessage FedRequest { get; }
        HttpResponseMessage Response { get; }
        List<HttpResponseMessage> Responses { get; }
        string Reason { get; }
    }
}
