using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    //version: 1
    //file_checksum:c5e9b95
    public class SocialService : Service
    {
        /// <summary>
        /// Get an event by event GUID
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="lang"></param>
        /// <param name="ct"></param>
        /// <returns> An object containing event data </returns>
        public async Task<SocialEvent> GetEvent(string eventId, string lang, CancellationToken ct)
        {
            using (FedRequestMessage request = SocialApi.GetEventRequest(Session, eventId, lang))
            {
                var response = await JsonRequest(request, ct);
                // Exceptions from the request propagate to the caller, unlike the
                // SocialProfileService methods.
                return new SocialEvent(response.Token);
            }

        }

        /// <summary>
        /// Get an IEnumerable of events
        /// </summary>
        /// <param name="eventIDs"></param>
        /// <param name="lang"></param>
        /// <param name="ct"></param>
        /// <returns> An object containing event data </returns>
        public async Task<List<SocialEvent>> GetEvents(IEnumerable<string> eventIDs, string lang, CancellationToken ct)
        {
            using (FedRequestMessage request = SocialApi.GetEventsRequest(Session, eventIDs, lang))
            {
                var response = await JsonRequest(request, ct);
                JToken socialEvents = response.Token;
                var eventList = new List<SocialEvent>();
                // An empty object or array yields an empty list. A null token would throw here,
                // because HasValues is read without a null check.
                if (socialEvents.HasValues)
                {
                    // Children() of an object yields its properties, and of an array yields its
                    // elements, so SocialEvent receives whichever form the server returns.
                    foreach (var eventJsonProperty in socialEvents.Children())
                    {
                        eventList.Add(new SocialEvent(eventJsonProperty));
                    }
                }
                return eventList;
            }
        }

        /// <summary>
        /// Get an event's rewards by event GUID, for a specified credential ("me" by default)
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="ct"></param>
        /// <param name="credential"></param>
        /// <returns> A json string containing rewards details </returns>
        public async Task<JToken> GetEventRewards(string eventId, CancellationToken ct, string credential = "me")
        {
            using (FedRequestMessage request = SocialApi.GetAwardParticipantsRequest(Session, eventId, credential))
            {
                var response = await JsonRequest(request, ct);
                return response.Token;
            }

        }

        /// <summary>
        /// Get a friend list of the logged in user
        /// </summary>
        /// <param name="connectionType">List of connections to return. Possible values: friend, friend-suggestion, friend-request</param>
        /// <param name="timeSinceLastLogin">Falter based on time since last visit</param> 
        /// <param name="limit">Maximum number of connections in the response</param> 
        /// <param name="online">Only return connections that are currently verified online</param> 
        /// <param name="ct">A cancellation token.</param>
        /// <returns></returns>
        public async Task<List<SocialConnection>> ListConnections(string connectionType = "friend",
            TimeSpan? timeSinceLastLogin = null, uint? limit = null, bool? online = null, CancellationToken ct = default(CancellationToken))
        {
            var socialConnections = new List<SocialConnection>();
            using (FedRequestMessage request = SocialApi.GetConnectionListRequest(Session, connectionType, timeSinceLastLogin, limit, online))
            {
                var response = await JsonRequest(request, ct);
                var token = response.Token;
                // Any response that is not an array, including null, yields an empty list rather
                // than an error.
                if (token is JArray)
                {
                    foreach (var connection in (JArray)token)
                    {
                        // Array elements that are not objects are skipped silently.
                        if (connection is JObject)
                        {
                            var socRo = connection.ToObject<SocialConnection>();
                            socialConnections.Add(socRo);
                        }
                    }
                }
            }


            return socialConnections;
        }

        
        /// <summary>
        /// Get a list of all pending requests that the logged in user received
        /// </summary>
        /// <param name="requestType">Optional, filter the list based on type of requests: friend-request, clan-invite, or clan-join</param> 
        /// <param name="limit">Maximum number of pending requests in the response</param> 
        /// <param name="offset">Used for pagination, specify the number of pending requests that should be skipped from the result. If no value is specified, the default value 0 will be used</param> 
        /// <param name="ct">A cancellation token</param>
        /// <returns></returns>
        public async Task<List<SocialRequestObject>> GetPendingRequests(string requestType = null,
            uint? limit = null, uint? offset = null, CancellationToken ct = default(CancellationToken))
        {
            List<SocialRequestObject> result = null;
            using (FedRequestMessage request = SocialApi.GetPendingRequests(Session, requestType, limit, offset))
            {
                var response = await JsonRequest(request, ct);
                var token = response.Token;
                // A null token gives a null list, which is turned into an empty list below, so
                // this method never returns null.
                result = token?.ToObject<List<SocialRequestObject>>();
            }
            return result ?? new List<SocialRequestObject>();
        }


        /// <summary>
        /// Get a list of all pending sent requests
        /// </summary>
        /// <param name="requestType">Optional, filter the list based on type of requests: friend-request, clan-invite, or clan-join</param> 
        /// <param name="limit">Maximum number of pending requests in the response</param> 
        /// <param name="offset">Used for pagination, specify the number of pending requests that should be skipped from the result. If no value is specified, the default value 0 will be used</param> 
        /// <param name="ct"></param> 
        /// <returns></returns>
        public async Task<List<SocialRequestObject>> GetSentPendingRequests(string requestType = null,
            uint? limit = null, uint? offset = null, CancellationToken ct = default(CancellationToken))
        {
           
            using (FedRequestMessage request = SocialApi.GetSentPendingRequests(Session, requestType, limit, offset))
            {
                try
                {
                    var response = await JsonRequest(request, ct);
                    var token = response;
                    var pendingRequests = token.Token?.ToObject<List<SocialRequestObject>>();
                    return pendingRequests ?? new List<SocialRequestObject>();
                }
                catch (Exception ex)
                {
                    // The error is logged and then rethrown, so callers still see the exception.
                    Log.ErrorWhen(true, $"{nameof(SocialService)}.GetSentPendingRequests", nameof(SocialService), null, ex);
                    throw;
                }
            }

        }

        /// <summary>
        /// Cancel the provided pending request which has been previously made by the logged in user.
        /// </summary>
        /// <param name="requestId">Id of the sent pending request you want to cancel</param> 
        /// <param name="ct">A cancellation token</param>
        /// <returns></returns>
        public async Task CancelSentPendingRequest(string requestId, CancellationToken ct)
        {
            using (FedRequestMessage request = SocialApi.CancelSentPendingRequest(Session, requestId))
            {
                await Session.Federation.SendRequest(request, ct);
            }
        }

        /// <summary>
        /// Accept or Decline a single request. 
        /// </summary>
        /// <param name="op">Accept or Decline sent pending request</param>
        /// <param name="requestId">Request Id.</param> 
        /// <param name="ct">A cancellation token.</param>
        /// <returns></returns>
        public async Task<SocialRequestObject> MakeChoiceOnPendingRequest(SocialApi.RequestOperation op, string requestId, CancellationToken ct)
        {
            using (FedRequestMessage request = SocialApi.MakeChoiceOnPendingRequest(Session, op, requestId))
            {
                try
                {
                    var response = await JsonRequest(request, ct);
                    var token = response;
                    // Returns null when the response carries no body token.
                    return token.Token?.ToObject<SocialRequestObject>();
                }
                catch (Exception ex)
                {
                    Log.ErrorWhen(true, $"{nameof(SocialService)}.MakeChoiceOnPendingRequest", nameof(SocialService), null, ex);
                    throw;
                }
            }
        }
    }
}
