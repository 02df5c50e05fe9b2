/*
 * Lists, cancels and answers pending social requests for the component's session. Each method
 * either forwards itself through the remote-call helpers and returns the forwarded result, or
 * calls the session's SocialService directly.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json;
using RequestOperation = Ixtarex.OnlinePlatform.SocialApi.RequestOperation;

namespace Ixtarex.Engine
{
    public class SocialRequestComponent : SocialBaseComponent
    {
        [Remote(RemoteAttribute.Permission.Client,RemoteAttribute.Permission.Server, true)]
        public async Task<List<SocialRequestObject>> GetPendingRequests(string requestType = null, uint limit = 100, uint offset = 0, CancellationToken ct = default)
        {
            // A default token is replaced by the component's own CancellationToken, so a call made
            // without a token can still be cancelled through it.
            if (ct == default)
                ct = CancellationToken;

            var request = this.RemoteRequest();
            if (request.ShouldInvoke)
                return (await request.InvokeAsync(requestType ?? "", limit, offset, ct)) as List<SocialRequestObject>;

            var pendingRequests = await (Session?.GetService<SocialService>())?.GetPendingRequests(requestType: requestType, limit: limit, offset: offset, ct: ct);
            // A null service result becomes an empty list, so the local path never returns null.
            return pendingRequests ?? new List<SocialRequestObject>();
        }

        [Remote(RemoteAttribute.Permission.Client,RemoteAttribute.Permission.Server, true)]
        public async Task<List<SocialRequestObject>> GetSentPendingRequests(string requestType = null, uint limit = 100, uint offset = 0, CancellationToken ct = default)
        {
            if (ct == default)
                ct = CancellationToken;

            var request = this.RemoteRequest();
            if (request.ShouldInvoke)
                return (await request.InvokeAsync(requestType ?? "", limit, offset, ct)) as List<SocialRequestObject>;

            var pendingSentRequests = await (Session?.GetService<SocialService>())?.GetSentPendingRequests(requestType: requestType, limit: limit, offset: offset, ct: ct);
            return pendingSentRequests ?? new List<SocialRequestObject>();
        }

        [Remote(RemoteAttribute.Permission.Client,RemoteAttribute.Permission.Server, true)]
        public async Task CancelSentPendingRequests(string requestId, CancellationToken ct)
        {
            // A null or empty id returns before CheckAndInvoke, so nothing is forwarded or sent to
            // the service.
            if (string.IsNullOrEmpty(requestId))
                return;

            if (this.RemoteCall().CheckAndInvoke(requestId, ct))
                return;

            await (Session?.GetService<SocialService>())?.CancelSentPendingRequest(requestId, ct);
        }

        [Remote(RemoteAttribute.Permission.Client,RemoteAttribute.Permission.Server, true)]
        public async Task<SocialRequestObject> MakeChoiceOnPendingRequest(RequestOperation op, string requestId, CancellationToken ct)
        {

            // A null or empty id yields null at once, before any remote request is built.
            if (string.IsNullOrEmpty(requestId))
                return null;

            var request = this.RemoteRequest();
            if (request.ShouldInvoke)
                return await request.InvokeAsync(op, requestId, ct) as SocialRequestObject;

            return await (Session?.GetService<SocialService>())?.MakeChoiceOnPendingRequest(op, requestId, ct);
        }
    }
}
