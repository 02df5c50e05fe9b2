using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    using System.Net.Http;
    using System.Threading;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// ChatService gives you the means to subscribe to IRC channels and create logical rooms using IRC channels.
    /// </summary>
    public class ChatService : Service
    {
        /// <summary>
        /// Subscribes to a channel.
        /// </summary>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        /// <param name="channel">Channel name.</param>
        /// <param name="language">Room's language.</param>
        /// <param name="reconnectKey">Reconnect key.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task<ChatRoom> SubscribeToChannel(string channel, string language, string reconnectKey = null, CancellationToken ct = default(CancellationToken))
        {
            // Any failure of the request is logged and turns into a null result, so callers must
            // check for null rather than catch OnlineRequestFailedException.
            ChatRoom chatRoom = null;
            using (var request = ChatApi.SubscribeToChannel(this.Session, channel, language, reconnectKey))
            {
                JsonResponse response;
                JObject chatRoomData;
                try
                {
                    response = await this.Session.JsonRequest(request, ct);
                    // The token is cast with "as", so a response whose body is not a JSON object
                    // yields a null chatRoomData that is still passed on to ChatRoom.
                    chatRoomData = response.Token as JObject;
                }
                catch (System.Exception e)
                {
                    Log.Error($"{nameof(ChatService)}.{nameof(SubscribeToChannel)}(room:{channel}, language:{language}, reconnectKey:{reconnectKey}", $"{nameof(ChatService)}", null, e);
                    return null;
                }
                // The room is built after the request completes but while the request is still
                // inside its using block; the response date is the server time the room starts
                // from.
                chatRoom = new ChatRoom(this.Session, response.Date, chatRoomData, ChannelType.Channel, channel, language);
            }
            return chatRoom;
        }

        /// <summary>
        /// Subscribes to a room by joining an IRC channel with a prefix "gl_"
        /// </summary>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        /// <param name="room">Room name.</param>
        /// <param name="language">Room's language.</param>
        /// <param name="reconnectKey">Reconnect key.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task<ChatRoom> SubscribeToRoom(string room, string language, string reconnectKey = null, CancellationToken ct = default(CancellationToken))
        {
            // Same flow as SubscribeToChannel, but the room is tagged ChannelType.Room so it is
            // told apart from a plain channel of the same name.
            ChatRoom chatRoom = null;
            using (var request = ChatApi.SubscribeToRoom(this.Session, room, language, reconnectKey))
            {
                JsonResponse response;
                JObject chatRoomData;
                try
                {
                    response = await this.Session.JsonRequest(request, ct);
                    chatRoomData = response.Token as JObject;
                }
                catch (System.Exception e)
                {
                    Log.Error($"{nameof(ChatService)}.{nameof(SubscribeToRoom)}(room:{room}, language:{language}, reconnectKey:{reconnectKey}", $"{nameof(ChatService)}", null, e);
                    // A failed subscription returns null instead of throwing, despite the
                    // documented exception.
                    return null;
                }
                chatRoom = new ChatRoom(this.Session, response.Date, chatRoomData, ChannelType.Room, room, language);
            }
            return chatRoom;
        }
    }
}
