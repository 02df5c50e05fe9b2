using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:6f4026b
    /// <summary>
    /// Provides the methods for sending requests to the Game Portal API (rails)
    /// </summary>
    public class GamePortalService : Service
    {
        /// <summary>
        /// Generic request to send to the Game Portal API
        /// </summary>
        /// <param name="request">Rails route (usually [game]/[some_endpoint])</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns></returns>
        public async Task<JsonResponse> SendRequest(string request, RequestParameters parameters, CancellationToken ct)
        {
            // A fresh access token with the "auth" scope is fetched on every call before the
            // request is built.
            var accessToken = await Session.GetAccessToken(new[] { "auth" }, true, null, ct);

            using (FedRequestMessage fedRequest = GamePortalApi.SendRequest(Session, request, accessToken, parameters))
            {
                return await JsonRequest(fedRequest, ct);
            }

        }
    }
}
