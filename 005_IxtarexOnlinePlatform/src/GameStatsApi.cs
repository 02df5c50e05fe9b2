using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /*! \brief Contains methods for handling game statistics requests.
     *
     * This class' methods act as factories for
     * <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" \> objects.
     */
    public static class GameStatsApi
    {
        /// <summary>
        /// Builds a <see "FedRequestMessage"/> object that allows the client to acquire
        /// game statistics for the authenticated user.
        /// </summary>
        /// <param name="session">The <see cref="Ixtarex.OnlinePlatform.Session" /> instance that represents client authentication info.</param>
        /// <param name="category">The current category that is used to group similar keys in GameStats admin.</param>
        /// <param name="groupKeys">This is the list of GameStats keys configured in GameStats admin.</param>
        /// <returns>
        /// A <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" /> object that, when passed to the federation message pump,
        /// produces a result object containing the game statistics data.
        /// </returns>
        public static FedRequestMessage GetGameStats(Session session, string category, IEnumerable<string> groupKeys = null)
        {
            var path = "/gamestats/users/queries/default";

            var r = new FedRequestMessage(OnlineService.GameStats, path, session, "game_stats");
            // This GET uses the custom form-url-encoded format, which is set before the parameters
            // are added.
            r.Parameters.FormatType = RequestParametersSerializationFormat.FormUrlEncodedCustom;
            r.Method = HttpMethod.Get;
            r.Parameters["category"] = category;
            if(groupKeys != null)
            {
                // Keys are joined with commas and not escaped, so a key that contains a comma
                // splits into two. An empty list sends an empty string.
                r.Parameters["group_keys"] = string.Join(",", groupKeys);
            }
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> object that allows the client to acquire
        /// game statistics for the authenticated user.
        /// </summary>
        /// <param name="session">The <see cref="Ixtarex.OnlinePlatform.Session" /> instance that represents client authentication info.</param>
        /// <param name="category">The category tag assigned to a given game events cluster.</param>
        /// <param name="groupKeys">The keys assigned to a given game events cluster.</param>
        /// <param name="start">The UTC timestamp corresponding to the start date for the collected game events.</param>
        /// <param name="end">The UTC timestamp corresponding to the end date for the collected game events.</param>
        /// <returns>
        /// A <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" /> object that, when passed to the federation message pump,
        /// produces a result object containing the game statistics data.
        /// </returns>
        public static FedRequestMessage GetGameStatsByTime(Session session, string category, IEnumerable<string> groupKeys = null, int? start = null, int? end = null)
        {
            var path = "/gamestats/users/queries/game_stats_by_time";
            var r = new FedRequestMessage(OnlineService.GameStats, path, session, "game_stats");
            r.Parameters.FormatType = RequestParametersSerializationFormat.FormUrlEncodedCustom;
            r.Method = HttpMethod.Get;
            r.Parameters["category"] = category;
            if(groupKeys != null)
            {
                r.Parameters["group_keys"] = string.Join(",", groupKeys);
            }
            // The start and end timestamps are sent only when given, so leaving either out leaves
            // that bound open on the server side.
            r.Parameters.TryAdd("start", start);
            r.Parameters.TryAdd("end", end);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> object that sends game event aggregates to the server.
        /// </summary>
        /// <param name="session">The <see cref="Ixtarex.OnlinePlatform.Session" /> instance that represents client authentication info.</param>
        /// <param name="category">The category tag assigned to the game events.</param>
        /// <param name="keys">The list of GameStats keys that can be sent.</param>
        /// <param name="aggregates">The values to send for the keys.</param>
        /// <returns>
        /// A <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" /> object that, when passed to the federation message pump,
        /// produces a result object containing the game statistics data.
        /// </returns>
        public static FedRequestMessage AddUserEvent(Session session, string category, IEnumerable<string> keys, IEnumerable<int> aggregates)
        {
            var path = "/gamestats/users/me/events/default";

            var r = new FedRequestMessage(OnlineService.GameStats, path, session, "game_stats")
            {
                Method = HttpMethod.Post,
                Parameters = {
                    ["category"] = category,
                    ["keys"] = string.Join(",", keys),
                    ["aggregates"] = string.Join(",", aggregates.Select(x => x.ToString()))
                }
            };
            return r;
        }
    }
}
