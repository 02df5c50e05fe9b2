using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// OnlinePlatform Wall service manager
    /// </summary>
    public class WallService : Service
    {
        /// <summary>
        /// Posts a message on a player's wall.
        /// </summary>
        /// <param name="ct">Cancellation token for the request.</param>
        /// <param name="wallObjectType">You can use a Player Id or a CrewID to post a message on a player wall or crew wall. Deactivated player are not listed on walls.</param>
        /// <param name="id">Id of the player who will see a wall message or Id of the crew</param>
        /// <param name="message">Message to be displayed on the player's wall. FIle fedteam/const/const_forbiden_word.php is used to filter aggressive words. Users are also vote-muted, kick-muted, ban-muted when using bad words .</param>
        /// <param name="language">Language in ISO 639-1 code.</param>
        /// <param name="activityType">Type of action for the message. It contains keywords starting with kairos_.</param>
        /// <param name="alertKairos">Parameter used to all Kairos users messaging alert</param>
        public async Task PostOnWall(CancellationToken ct, WallObjectType wallObjectType, string id, string message, string language, WallActivityType activityType, bool alertKairos = true)
        {
            // The request is disposed after sending. The response is not checked here.
            using (var request = WallApi.PostOnWall(base.Session, wallObjectType, id, message, language, activityType, alertKairos))
            {
                var response = await base.Session.Federation.SendRequest(request, ct);
            }
        }

        /// <summary>
        /// Sees a wall depending on a player account or crew account.
        /// </summary>
        /// <param name="ct">Cancellation token for the request.</param>
        /// <param name="wallObjectType">Choice of a player wall or crew wall</param>
        /// <param name="id">Id of the player who will see a wall message or Id of the crew</param>
        /// <param name="sortType">Choice of display sorted by the newest wall posts to the oldest</param>
        /// <param name="language">Filter wall messages by language.</param>
        /// <param name="limit">Max number of messages to retrieve.</param>
        /// <returns>The wall posts.</returns>
        public async Task<List<Wall>> ViewWall(CancellationToken ct, WallObjectType wallObjectType, string id, WallSortType sortType = null, string language = null, int limit = 50)
        {
            // This starts as an empty list, so the method returns a list object whenever the
            // request completes without throwing.
            List<Wall> walls = new List<Wall>();
            using (var request = WallApi.ViewWall(base.Session, wallObjectType, id, sortType, language, limit))
            {
                try
                {
                    ObjectResponse<List<Wall>> wallResponse = await base.Session.ObjectRequest<List<Wall>>(request, ct);

                    // The deserialized value replaces the empty list as it is, so it may be null
                    // if the server sends null.
                    walls = wallResponse.Value;
                }
                catch (Exception realE)
                {
                    // The failure is logged with the type name and method name, then rethrown with
                    // the original stack intact.
                    Logs.Log.ErrorWhen(true, $"{this.GetType().Name}.{GetCaller("ViewWall")}", this.GetType().Name, realE);
                    throw;
                }

            }
            return walls;
        }

        /// <summary>
        /// Just a simpler wrapper for getting and filtering the caller name
        /// </summary>
        public string GetCaller([CallerMemberName] string memberName = "")
        {
            
            // Callers that pass a name explicitly, as ViewWall does, get that name back. Only
            // calls with no argument take the compiler-supplied member name.
            return memberName;
        }
    }

    /// <summary>
    /// A wall object
    /// </summary>
    public class Wall
    {
        /// <summary>
        /// The identifier
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; internal set; }
        /// <summary>
        /// The type
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public WallActivityType ActivityType { get; internal set; }
        /// <summary>
        /// The message
        /// </summary>
        [JsonProperty(PropertyName = "text")]
        public string Message { get; internal set; }
        /// <summary>
        /// The Sender
        /// </summary>
        [JsonProperty(PropertyName = "actor")]
        public ChatUser Sender { get; internal set; }

        /// <summary>
        /// The creation date
        /// </summary>
        [JsonProperty(PropertyName = "creation")]
        public DateTimeOffset CreationDate { get; internal set; }
        /// <summary>
        /// The Target
        /// </summary>
        [JsonProperty(PropertyName = "target")]
        public ChatUser Target { get; internal set; }
        /// <summary>
        /// The game
        /// </summary>
        [JsonProperty(PropertyName = "game")]
        public string ProductId { get; internal set; }
        /// <summary>
        /// The language code this was posted in
        /// </summary>
        [JsonProperty(PropertyName = "language")]
        public string Language { get; internal set; }
        /// <summary>
        /// The number of upvotes
        /// </summary>
        [JsonProperty(PropertyName = "votes")]
        public int Votes { get; internal set; }
    }
}
