/*
 * Builds social-service requests for events, for account connections such as friends, and for
 * pending connection requests. Each method returns an unsent FedRequestMessage tagged with the
 * social security label. Adding a connection without approval also carries the override label.
 * Optional values are handed to Parameters.TryAdd, while required ones are set directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public static class SocialApi
    {
        /// <summary>
        /// Member names are written into the request path as they are, through string.Format. That
        /// is why they are lower case: RequestOperation.reject becomes "reject".
        /// </summary>
        public enum RequestOperation { accept, reject, ignore };

        public static FedRequestMessage GetEventRequest(Session session, string eventId, string lang)
        {
            string api = string.Format("events/{0}", eventId);
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social);

            msg.Parameters.TryAdd("language", lang);
            return msg;
        }

        public static FedRequestMessage GetEventsRequest(Session session, IEnumerable<string> eventIds, string lang)
        {
            // string.Join throws ArgumentNullException when eventIds is null. Ids are sent
            // comma-separated, so {"e1","e2"} becomes "e1,e2".
            var rpb = new FedRequestMessage(OnlineService.Social, "events", session, LogicalHandle.social)
            {
                Parameters =
                {
                    {"event_ids", string.Join(",",eventIds)}
                }
            };

            rpb.Parameters.TryAdd("language", lang);
            return rpb;
        }

        /// <summary>
        /// Award participants scheduled to be awarded at that event's endtime.
        /// </summary>
        public static FedRequestMessage GetAwardParticipantsRequest(Session session, string eventId, string credential = "me")
        {
            // By default the credential segment is "me", so the path becomes
            // "events/{id}/participants/me/award".
            var api = string.Format("events/{0}/participants/{1}/award", eventId, credential);
            return new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Add an account connection. This only makes a request to connect to the target credential (request)
        /// </summary>
        public static FedRequestMessage GetAddConnectionRequest(Session session,
            Credential targetCredential,
            string connectionType = "friend", // arbitrary. friend, coworker, nemesis. use 'friend'.
            Credential? requesterCredential = null, // Used for administrative purposes. Do not use.
            bool requiredApproval = true, // if true, request approval from the other player.
            bool alertKairos = false) // if true, send a notification to the target credential.
        {
            string securityLabels = LogicalHandle.social;
            // Skipping approval needs an extra space-separated security label on top of the social
            // one.
            if (!requiredApproval)
            {
                securityLabels += " " + LogicalHandle.social_connection_override;
            }

            string api = string.Format("accounts/me/connections/{0}", connectionType);
            var rp = new FedRequestMessage(OnlineService.Social, api, session, securityLabels)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    { "target_credential", targetCredential },
                    { "required_approval", requiredApproval.ToString() },
                    { "alert_kairos",  alertKairos.ToString()},
                }
            };
            // requesterCredential is a nullable Credential. When it has a value it goes through
            // Credential's explicit string conversion; otherwise null is passed on.
            rp.Parameters.TryAdd("requester_credential", requesterCredential.HasValue ? (string)requesterCredential.Value : null);

            return rp;
        }

        /// <summary>
        /// getConnectionList
        /// </summary>
        public static FedRequestMessage GetConnectionListRequest(Session session, 
            string connectionType = "friend", 
            TimeSpan? timeSinceLastLogin = null, 
            uint? limit = null, 
            bool? online = null)
        {
            string api = string.Format("accounts/me/connections/{0}", connectionType);
            var rp = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Parameters =
                {
                    { "game", "mygame" }, // <- 'mygame' correlates to the federation correlational name.
                }
            };
            // Total seconds are cut to an int, so 90.7 seconds becomes 90. A null TimeSpan stays
            // null.
            rp.Parameters.TryAdd("seconds_since_last_login", ((int?)timeSinceLastLogin?.TotalSeconds));
            rp.Parameters.TryAdd("limit", limit);
            rp.Parameters.TryAdd("online", online);

            return rp;
        }

        public static FedRequestMessage GetConnectionCountRequest(Session session, 
            string connectionType = "friend", 
            TimeSpan? timeSinceLastLogin = null,
            bool online = false)
        {
            string api = string.Format("accounts/me/connections/{0}/count", connectionType);
            var rp = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Parameters =
                {
                    { "game", "mygame" }, // <- correlates to the federation correlational name.
                }
            };

            rp.Parameters.TryAdd("seconds_since_last_login", (int?)timeSinceLastLogin?.TotalSeconds);
            // online is a plain bool here, unlike the nullable one in GetConnectionListRequest, so
            // a value is always handed to TryAdd.
            rp.Parameters.TryAdd("online", online);

            return rp;
        }

        public static FedRequestMessage GetImportFriendsRequest(Session session,
            Credential fromCredential,
            string secret,
            string connectionType = "friend")
        {
           string api = string.Format("accounts/me/connections/{0}/import", connectionType);
            return new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    {"from_credential", fromCredential},
                    {"secret", secret}
                }
            };
        }

        /// <summary>
        /// Get a list of pending friend requests.
        /// </summary>
        public static FedRequestMessage GetPendingRequests(Session session,
            string requestType = null, // arbitrary = { 'friend', 'coworker' ... }
            uint? limit = null,
            uint? offset = null)
        {
            // string.Format with no arguments returns the string unchanged.
            string api = string.Format("accounts/me/requests");
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social);

            msg.Parameters.TryAdd("request_type", requestType);
            msg.Parameters.TryAdd("limit", limit);
            msg.Parameters.TryAdd("offset", offset);

            return msg;
        }

        /// <summary>
        /// Get pending requests that you issued but that other players may not have accepted
        /// or rejected.
        /// </summary>
        public static FedRequestMessage GetSentPendingRequests(Session session,
            string requestType = null, // arbitrary = { 'friend', 'coworker' ... }
            uint? limit = null,
            uint? offset = null)
        {
            string api = string.Format("accounts/me/requests/sent");
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social);

            msg.Parameters.TryAdd("request_type", requestType);
            msg.Parameters.TryAdd("limit", limit);
            msg.Parameters.TryAdd("offset", offset);

            return msg;
        }

        /// <summary>
        /// Cancel a friend request that was previously issued by you to another player.
        /// </summary>
        public static FedRequestMessage CancelSentPendingRequest(Session session, string requestId)
        {
            // This path begins with a leading slash, unlike most other paths in this class.
            string api = string.Format("/accounts/me/requests/sent/{0}/cancel", requestId);
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post
            };

            return msg;
        }

        /// <summary>
        /// Make a choice
        /// </summary>
        public static FedRequestMessage MakeChoiceOnPendingRequest(Session session, RequestOperation op, string requestId)
        {
            // With op = accept and requestId "42", the path becomes
            // "/accounts/me/requests/42/accept".
            string api = string.Format("/accounts/me/requests/{0}/{1}", requestId, op);
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post
            };

            return msg;
        }
    }
}
