using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Ixtarex.Util;
using Ixtarex.Logs;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Contains methods for handling Game Portal related requests.
    /// </summary>
    /// <remarks>
    /// This class' methods act as factories for <see cref="FedRequestMessage"/> objects.
    /// </remarks>
    public static class GamePortalApi
    {
        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> object that allows the client to query Game Portal.
        /// </summary>
        /// <param name="session">The <see cref="Session"/> instance that represents client authentication info.</param>
        /// <param name="request">The Game Portal command.</param>
        /// <param name="accessToken">The access token obtained from ID-Services.</param>
        /// <param name="parameters">The request parameters.</param>
        /// <returns>
        /// A <see cref="FedRequestMessage"/> object that, when passed to the federation message pump,
        /// produces a result object containing the Game Portal response.
        /// </returns>
        public static FedRequestMessage SendRequest(Session session, string request, string accessToken, RequestParameters parameters)
        {
            // The gateway path is fixed in code, and the actual command is carried in the
            // "request" parameter.
            string path = "ios/1916/public/gamePortal/gamePortal.wsgi";
            // Client id and datacenter come from the session's federation. This request asks only
            // for the "auth" scope.
            var r = new FedRequestMessage(OnlineService.GamePortal, path, session, "auth")
            {
                Parameters =
                {
                    ["request"] = request,
                    ["clientId"] = session.Federation.ClientId,
                    ["datacenter"] = session.Federation.DatacenterName,
                    ["accessToken"] = accessToken
                }
            };
            // Caller parameters are added after the fixed ones, and whether they can override
            // those keys depends on AddRequestParameters.
            r.Parameters.AddRequestParameters(parameters);
            return r;
        }
    }
}
