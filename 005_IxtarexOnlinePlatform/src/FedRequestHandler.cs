/*
 * Resolves the URI of each Federation request and sends it under a time limit, turning a timer
 * expiry into an OnlineRequestTimeout. For a FedRequestMessage, the URI is resolved through the
 * Federation first. The request is then sent with a token linked to the caller's and cancelled
 * after the request's Timeout. Other requests pass through with only the caller's token.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Ixtarex.OnlinePlatform;
using Ixtarex.Logs;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// This class handles time outs for Federation API requests.
    /// </summary>
    internal class FedRequestHandler : DelegatingHandler
    {
        private Federation fed;
        public FedRequestHandler(HttpMessageHandler innerHandler, Federation fed) : base(innerHandler)
        {
            this.fed = fed;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {

            FedRequestMessage fedRequest = request as FedRequestMessage;

            if (fedRequest != null)
            {
                await fedRequest.ResolveUri(fed, ct);
            }

            // Checks the caller's token before sending, through the extension that logs and throws
            // OnlineRequestCanceledException.
            ct.ThrowIfCancellationRequested(fedRequest);
            using (var mergedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (fedRequest != null)
                {

                    mergedCts.CancelAfter(fedRequest.Timeout);
                }



                try
                {

                    return await base.SendAsync(request, mergedCts.Token);
                }
                catch (OperationCanceledException realE)
                {
                    // A cancellation from the caller rethrows the original exception unchanged, so
                    // only the linked timer's expiry is reported as a timeout.
                    if(ct.IsCancellationRequested)
                    {
                        throw;
                    }

                    Log.Error($"{nameof(SendAsync)} {fedRequest} timeout");
                    throw new OnlineRequestTimeout($"{nameof(SendAsync)} {fedRequest} timeout", (HttpResponseMessage)null, fedRequest, realE);
                }
            }
        }
    }
}
