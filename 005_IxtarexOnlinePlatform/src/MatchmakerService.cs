using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    //version:2
    //file_checksum:4fe8be8
    /// <summary>
    /// Provides the methods used to find and create Game Rooms.
    /// </summary>
    public class MatchmakerService : Service
    {
        /// <summary>
        /// Creates or joins a public room and start a multiplayer match.
        /// </summary>
        /// <param name="serverType">The type of the server you want to deploy in order to host the room
        /// 'unvalidated' or 'validated'.
        ///</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns></returns>
        public async Task<Room> QuickLaunch(string serverType, CancellationToken ct)
        {
            // Exceptions propagate. Room is built from whatever token comes back, even a null one.
            using (FedRequestMessage request = MatchmakerApi.GetQuickLaunch(Session, serverType))
            {
                var response = await JsonRequest(request, ct);

                return new Room(response.Token);
            }
        }


        /// <summary>
        /// Automatch a public room and starts a multiplayer match.
        /// </summary>
        /// <param name="serverType">The type of the server you want to deploy in order to host the room
        /// 'unvalidated' or 'validated'.
        ///</param>
        /// <param name="automatcher">The name of the automatch.</param>
        /// <param name="user">
        /// Json format
        /// {
        ///   "access_token": "",
        ///   "authentication_data": {}
        /// }
        /// The user object must have an access_token and also may contain
        /// a field called authentication_data. The authentication_data
        /// field can be used by the roomserver callbacks and can
        /// can have any other complex or simple structure
        /// </param>
        /// <param name="timeout">The timeout in seconds we set to the matchmaking process.</param>
        /// <param name="filters">Set of filters, each filter being a dictionary containing automatch properties that you
        /// want to automatch with.
        /// </param>
        /// <param name="score">The score the logged in player.</param>
        /// <param name="scoreMinRange">The minimum range that the score should fit in.</param>
        /// <param name="scoreMaxRange">The maximum range that the score should fit in.</param>
        /// <param name="scoreAutomatchEnabled">Enable the score automatch.</param>
        /// <param name="fill">The room capacity.</param>
        /// <param name="midgameJoin">Enable midgame join.</param>
        /// <param name="joins">Number of joins allowed.</param>
        /// <param name="instant">Enable instant join or queuing.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns></returns>
        public async Task<Room> Automatch(string serverType, string automatcher, RoomUser user,
            int? timeout = null, Dictionary<string, object> filters = null,
            int? score = null, int? scoreMinRange = null, int? scoreMaxRange = null, bool? scoreAutomatchEnabled = null,
            int? fill = null, bool? midgameJoin = null, int? joins = null, bool? instant = null,
            CancellationToken ct = default(CancellationToken))
        {
            // The user object is serialized with its ToString. Null optional arguments are passed
            // through for MatchmakerApi to handle.
            using (FedRequestMessage request = MatchmakerApi.GetAutomatch(Session, serverType,
                automatcher, user.ToString(), timeout, filters,
                score, scoreMinRange, scoreMaxRange, scoreAutomatchEnabled,
                fill, midgameJoin, joins, instant))
            {
                var response = await JsonRequest(request, ct);

                return new Room(response.Token);
            }
        }

        /// <summary> 
        /// Get a list consisting of information about the rooms currently operating for a specified automatcher.
        /// </summary>
        /// <param name="serverType">The type of the server you want to find rooms onto,
        /// 'unvalidated' or 'validated'.
        ///</param>
        ///<param name="filters">
        /// Provide custom automath specific details. sample : automatch_name ,min_score etc
        ///</param>
        ///<param name="limit">
        /// Provide to specify propmt number of rooms to be returned
        ///</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>List with detailed information about each room</returns>
        public async Task<List<Room>> FindRooms(string serverType, Dictionary<string, object> filters, int limit, CancellationToken ct)
        {
            // Every failure, including cancellation, is logged and then rethrown to the caller.
            try
            {
                using (FedRequestMessage request = MatchmakerApi.FindRooms(Session, serverType, filters, limit))
                {
                    var response = await JsonRequest(request, ct);
                    // The whole response is logged at Info level on every call.
                    Log.Info(string.Format("[{0}] FindRooms response: {1}", Session?.Credential, response.Token.ToString()), "Online");
                    var jArray = response.Token as JArray;
                    var rooms = new List<Room>();
                    // A response that is not an array makes jArray null, so the foreach throws.
                    // The catch below then logs and rethrows.
                    foreach (JToken roomData in jArray)
                    {
                        rooms.Add(new Room(roomData));
                    }
                    return rooms;
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("[{0}] FindRooms failed", Session?.Credential), "Online", null, ex);
                throw;
            }
        }
    }
}
