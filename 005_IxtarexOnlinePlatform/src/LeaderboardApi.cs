using Ixtarex.Util;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// This static class generates the FedRequestMessage classes to communicate with the LeaderboardService.
    /// </summary>
    public static class LeaderboardApi
    {
        /// <summary>
        /// A simpler method to form a leaderboard POST message.
        /// </summary>
        /// <remarks>This usage provides the developer opportunity to
        /// compose a trickier RequestMessage for the server.</remarks>
        /// <example>
        /// This sample shows how you can post the score of the player to the server.
        /// <code>
        ///     // Entities:
        ///     Session sessionToPlayer;
        /// 
        ///     // Build the message.
        ///     HttpRequestMessage httpMessage = LeaderboardApi.GetPostRequest(sessionToPlayer, "losingRaces", "ordasc", 123);
        ///      
        ///     // send the request with the core system.
        ///     
        ///     {...}
        /// </code>
        /// </example>
        /// <param name="name">The name of the leaderboard, e.g. points?</param>
        /// <param name="sortString">Can be ordasc, ordsesc, etc. whatever is appropriate.</param>
        /// <param name="score">The score to post.</param>
        /// <param name="displayName">The name shown on the leaderboard; the credential's username when empty.</param>
        /// <param name="customArgs">Use to create post body.</param>
        public static FedRequestMessage GetPostRequest(Session session, string name, string sortString, int score,
            string replaceScoreIf = null, string displayName = null, CustomProperties customArgs = null)
        {
            // The path puts the sort string before the leaderboard name, so "ordasc" and "points"
            // give "leaderboards/ordasc/points/me"; the same order is used by every request in
            // this class.
            var apiCall = string.Format("leaderboards/{0}/{1}/me", sortString, name);
            var msg = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard)
            {
                Method = HttpMethod.Post
            };

            // The indexer sets the score; a later write to the same key replaces it rather than
            // adding a second value.
            msg.Parameters["score"] = score.ToString();
            // TryAdd is used for optional values so that a null condition leaves the parameter out
            // of the request.
            msg.Parameters.TryAdd("replace_score_if", replaceScoreIf);
            // An empty or null display name falls back to the session credential's username, so
            // the session must already carry a credential.
            msg.Parameters.Add("display_name", string.IsNullOrEmpty(displayName) ? msg.Session.Credential.Username : displayName);
            // Custom fields are added last, after the fixed parameters have been set.
            msg.Parameters.AddCustomFields(customArgs);

            return msg;
        }

        /// <summary>
        /// Reads a page of top entries, starting at offset and returning up to limit rows.
        /// </summary>
        public static FedRequestMessage GetTopEntries(Session session, string name, string sortString, int offset, int limit)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}", sortString, name);
            var msg = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard)
            {
                Method = HttpMethod.Get,
                Parameters = 
                {
                    {"offset", offset.ToString()},
                    {"limit", limit.ToString()}
                }
            };

            return msg;
        }

        /// <summary>
        /// Entries near the player's location; around_me and distance are sent only when they are
        /// set.
        /// </summary>
        public static FedRequestMessage GetLocationEntries(Session session, string name, string sortString, int offset, int limit, bool aroundMe = false, int distance = -1)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}/me/location", sortString, name);
            var msg = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard)
            {
                Method = HttpMethod.Get,
            };

            msg.Parameters["offset"] = offset.ToString();
            msg.Parameters["limit"] = limit.ToString();
            if (aroundMe) { msg.Parameters["around_me"] = aroundMe.ToString(); }
            // Zero or a negative distance, including the default of -1, leaves the distance
            // parameter out.
            if (distance > 0) { msg.Parameters["distance"] = distance.ToString(); }

            return msg;
        }

        public static FedRequestMessage GetFriends(Session session, 
            string name, 
            string sortString, 
            int offset, 
            int limit, 
            string connectionType)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}/me/friends", sortString, name);
            // Asks for both the leaderboard and social handles, space separated, because the
            // friend list comes from the social side.
            var msg = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard + " " + LogicalHandle.social)
            {
                Method = HttpMethod.Get,
                Parameters =
                {
                    { "offset", offset.ToString() },
                    { "limit", limit.ToString() }
                },
            };
            msg.Parameters.TryAdd("connection_type", connectionType);

            return msg;
        }

        /// <summary>
        /// No Method is set here, so the request uses whatever the FedRequestMessage default is.
        /// </summary>
        public static FedRequestMessage GetAroundMe(Session session, string name, string sortString, int offset, int limit)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}/me", sortString, name);
            var msg = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard)
            {
                Parameters =
                {
                    { "offset", offset.ToString() },
                    { "limit", limit.ToString() }
                },
            };

            return msg;
        }
        /// <summary>
        /// Builds a request that sets the leaderboard up as a league.
        /// </summary>
        public static FedRequestMessage GetCreateLeagueRequest(Session session, string name, string sortString, int groupSize, int expiration_seconds)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}/settings", sortString, name);
            // League settings need the admin handle rather than the plain leaderboard handle.
            var message = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard_admin)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    {"type", "league"},
                    {"group_size", groupSize.ToString()},
                    {"expiration_duration", expiration_seconds.ToString()}
                }
            };

            return message;
        }

        public static FedRequestMessage GetSettingsRequest(Session session, string name, string sortString)
        {
            var apiCall = string.Format("leaderboards/{0}/{1}/settings", sortString, name);
            var message = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard_admin)
            {
                Method = HttpMethod.Get
            };

            return message;
        }

        public static FedRequestMessage GetDeleteEntryRequest(Session session, string name, string sortString)
        {
            // Deletion is a POST to a "/delete" path, not an HTTP DELETE.
            var apiCall = string.Format("leaderboards/{0}/{1}/me/delete", sortString, name);
            var message = new FedRequestMessage(OnlineService.Leaderboard, apiCall, session, LogicalHandle.leaderboard)
            {
                Method = HttpMethod.Post
            };

            return message;
        }
    }
}
