using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Builds matchmaker room requests; every path is scoped by the federation client id of the
    /// session.
    /// </summary>
    public static class MatchmakerApi
    {
        /// <summary>
        /// Request a room for the player. Because the room is not already known to the session or a friend,
        /// this is a quick-launch scenario and not a join to a friend's room.
        /// </summary>
        public static FedRequestMessage GetQuickLaunch(Session session, string serverType)
        {
            var api = $"rooms/{session.Federation.ClientId}/quick_launch";
            return new FedRequestMessage(OnlineService.Matchmaker, api, session, LogicalHandle.lobby)
            {
                Method = HttpMethod.Post,
                Parameters = { {"server_type", serverType} }
            };
        }

        /// <summary>
        /// Automatch players together, if possible. Custom matching string dictates the join requirements
        /// for rooms.
        /// </summary>
        /// <param name="session">The session of the player to perform the operation with.</param>
        /// <param name="serverType">The type of server to request from the Matchmaking layer.</param>
        /// <param name="automatcher">E.g. the name of the game, react appropriately. Comma-delimited.</param>
        /// <param name="timeout">How much time the player will wait for entering a room until aborting automatching (milliseconds) until launching his own room.</param>
        /// <param name="scoreMinRange"> The player's minimum score range: A matches game in which no player's score is below automatched.</param>
        /// <param name="scoreMaxRange">The player's maximum score range: A matches game in which no player's score is above his.</param>
        /// <param name="scoreAutomatchEnabled">Can be true or false.</param>
        /// <param name="fill">The player prefers to fill an incomplete game than to start a new one.</param>
        /// <param name="midgameJoin">Determines if a player can be matched with a game that has already started. Can be true or false.</param>
        /// <param name="joins">How many times the game can be automatched. Can be any integer.</param>
        /// <param name="instant">Used for testing reasons. Can be true or false.</param>
        public static FedRequestMessage GetAutomatch(Session session,
            string serverType,
            string automatcher,
            string user = null, // join either me, or a specific player.
            int? timeout = null, // X ms until room launch.

            // Generic filters
            Dictionary<string, object> filters = null, // Generic filters, (matcher-level/game-developer-specific)
            
            // Player filters
            int? score = null,
            int? scoreMinRange = null,
            int? scoreMaxRange = null,
            bool? scoreAutomatchEnabled = null,

            // Room filter/preferences
            int? fill = null,
            bool? midgameJoin = null,
            int? joins = null,

            // Testing
            bool? instant = null)
        {
            // The automatcher value goes into the path as it stands, without escaping.
            var api = $"rooms/{session.Federation.ClientId}/automatch/{automatcher}";
            var msg = new FedRequestMessage(OnlineService.Matchmaker, api, session, LogicalHandle.lobby)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    {"server_type", serverType}
                }
            };
            msg.Parameters.TryAdd("user", user);
            
            // The filters are encoded as one url-encoded string and sent as a single "filter"
            // parameter, not spread out as top-level fields.
            if (filters != null)
            {
                var filter = new RequestParameters();
                filter.AddCustomFields(filters);
                msg.Parameters.Add("filter", filter.ToUrlEncodedString());
            }

            // Each optional value is sent only when it has a value, so the server's defaults apply
            // to any that are left null.
            msg.Parameters.TryAdd("timeout", timeout);
            msg.Parameters.TryAdd("score", score);
            msg.Parameters.TryAdd("score_min_range", scoreMinRange);
            msg.Parameters.TryAdd("score_max_range", scoreMaxRange);
            msg.Parameters.TryAdd("score_automatch_enabled", scoreAutomatchEnabled);
            msg.Parameters.TryAdd("fill", fill);
            msg.Parameters.TryAdd("midgame_join", midgameJoin);
            msg.Parameters.TryAdd("joins", joins);
            msg.Parameters.TryAdd("instant", instant);

            return msg;
        }

        /// <summary>
        /// Find rooms created by other players.
        /// </summary>
        /// <param name="session">The player session.</param>
        /// <param name="limit">Limit the number of rooms found.</param>
        /// <param name="serverType">The type of server to find.</param>
        /// <param name="filters">Filter the rooms according to their public attributes.</param>
        public static FedRequestMessage FindRooms(Session session, string serverType, Dictionary<string, object> filters = null, int? limit = null)
        {
            var api = $"rooms/{session.Federation.ClientId}";
            // No logical handle is passed here, unlike the quick launch and automatch requests.
            var msg = new FedRequestMessage(OnlineService.Matchmaker, api, session)
            {
                Method = HttpMethod.Get,
                Parameters =
                {
                    {"server_type", serverType }
                }
            };
            msg.Parameters.TryAdd("limit", limit);

            if (filters != null)
            {
                // Here the filters become top-level parameters, unlike automatch, which nests them
                // in one "filter" field.
                msg.Parameters.AddCustomFields(filters);
            }

            return msg;
        }


    }
}
