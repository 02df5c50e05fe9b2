using Ixtarex.Logs;
using System.Threading;


namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// <see cref="CancellationToken"/> extensions for online requests.
    /// </summary>
    public static class CancellationTokenExtension
    {
        /// <summary>
        /// Throws an <see cref="OnlineRequestCanceledException"/> if cancellation was requested.
        /// </summary>
        /// <param name="token">The token to check.</param>
        /// <param name="request">The request that gets cancelled.</param>
        public static void ThrowIfCancellationRequested(this CancellationToken token, FedRequestMessage request)
        {
            // Cancellation is reported as an OnlineRequestCanceledException that carries the
            // request, rather than a plain OperationCanceledException.
            if (token.IsCancellationRequested)
            {
                Log.Error($"[{request.Session?.FedId}] Request {request.RequestUri} cancelled", "Online");
                throw new OnlineRequestCanceledException($"Request {request.RequestUri} cancelled", (System.Net.Http.HttpResponseMessage)null, request);
            }
        }
    }
}
