using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Helpers for Chat related Federation commands.
    /// </summary>
    public static class ChatApi
    {
        /// <summary>Where user reports go; a run or a test points it at another server.</summary>
        public static string ReportUrl = "https://chatreports.example:443/api/index.php";

        /// <summary>
        /// Generates a federation request that allows the authenticated user to subscribe himself to a certain channel and receive updates about messages being sent.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="channel">The channel the user wants to listen to messages for.</param>
        /// <param name="language">The user's preferred language.</param>
        /// <param name="reconnectKey">If consuming the resulting <see "FedRequestMessage"/> produces a result that contains a reconnectKey. Pass that reconnectKey here to increase other users' chances of receiving a copy of the messages destined for this user. Pass an empty key for the first subscription attempt.</param>
        /// <returns>A federation request to subscribe to a channel.</returns>
        public static FedRequestMessage SubscribeToChannel(Session session, string channel, string language, string reconnectKey)
        {
            // The channel name goes into the path unencoded, so a name containing a slash or query
            // characters changes the route rather than staying one path segment.
            var channelSubscribe = string.Format("chat/channels/{0}/subscribe", channel);
            var r = new FedRequestMessage(OnlineService.GroupChat, channelSubscribe, session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters = { ["language"] = language }
            };
            // TryAdd is used so the reconnect key can be left out, while language is always set
            // even when it is null.
            r.Parameters.TryAdd("reconnect_key", reconnectKey);
            return r;
        }

        /// <summary>
        /// Generates a federation request that allows the authenticated user to subscribe himself to a certain room and receive updates about messages being sent.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="room">The room the user wants to listen to messages for.</param>
        /// <param name="language">The user's preferred language.</param>
        /// <param name="reconnectKey">If consuming the resulting <see "FedRequestMessage"/> produces a result that contains a reconnectKey. Pass that reconnectKey here to increase other users' chances of receiving a copy of the messages destined for this user. Pass an empty key for the first subscription attempt.</param>
        /// <returns>A federation request to subscribe to a room.</returns>
        public static FedRequestMessage SubscribeToRoom(Session session, string room, string language, string reconnectKey)
        {
            // The room name is formatted into the path unencoded, the same way the channel name is
            // in SubscribeToChannel.
            var roomSubscribe = string.Format("chat/rooms/{0}/subscribe", room);
            var r = new FedRequestMessage(OnlineService.GroupChat, roomSubscribe, session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters = { ["language"] = language }
            };
            // Follows the same reconnect key rule as SubscribeToChannel.
            r.Parameters.TryAdd("reconnect_key", reconnectKey);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that allows the consumer to start listening for update and message notifications targeted at a certain client.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="listenUrl">The <c>event_listener_url</c> that must have been obtained by a previous request to subscribe.</param>
        /// <returns>A federation request configured to listen to responses.</returns>
        public static FedRequestMessage Listen(Session session, string listenUrl)
        {
            // The full listen URL from the subscribe response is used as is, with no service
            // lookup; the request only adds the session and the "chat" scope.
            return new FedRequestMessage(listenUrl, session, "chat")
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that sends a message to a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">It is taken from the response to a <see cref="SubscribeToChannel"/> request.</param>
        /// <param name="sender">A chat user object for the user who is sending the message.</param>
        /// <param name="message">The message to be sent.</param>
        /// <param name="customParams">Custom request parameters</param>
        /// <returns>A federation request configured to send a message.</returns>
        public static FedRequestMessage SendMessage(Session session, string commandUrl, ChatUser sender, string message, Dictionary<string, object> customParams)
        {
            // The command URL is used directly as the request target, and the sender's string form
            // is sent as the "user" parameter.
            var r = new FedRequestMessage(commandUrl, session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters = { ["msg"] = message, ["user"] = sender.ToString() }
            };
            // Custom parameters are added after msg and user, so which value wins when a custom
            // key repeats one of them depends on AddCustomFields.
            r.Parameters.AddCustomFields(customParams);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that sends a private message to a single user.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="sender">Chat user object for the user who is sending the message.</param>
        /// <param name="message">The message contents.</param>
        /// <param name="recipient">The credential for the user to whom the message should be delivered.</param>
        /// <param name="customParams">Custom request parameters</param>
        /// <returns>A federation request configured to send a private message.</returns>
        public static FedRequestMessage SendPrivateMessage(Session session, string commandUrl, ChatUser sender, string message, Credential recipient, Dictionary<string, object> customParams)
        {
            // The recipient credential is URL-encoded because it becomes one path segment after
            // "members".
            var membersCommand = recipient.ToUrlEncodedString();
            var r = new FedRequestMessage(string.Format("{0}/members/{1}", commandUrl, membersCommand), session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters = { ["msg"] = message, ["user"] = sender.ToString() }
            };
            r.Parameters.AddCustomFields(customParams);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that asks to invite someone to a private chat channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="recipient">The credential for the user to invite to the private channel or room. </param>
        /// <returns>A federation request configured to send an invitation.</returns>
        public static FedRequestMessage SendInvitation(Session session, string commandUrl, Credential recipient)
        {
            // The recipient is stored as a Credential object, not as a string, so it is serialized
            // however the parameter serializer handles that type.
            var invitationCommand = string.Format("{0}/invite", commandUrl);
            return new FedRequestMessage(invitationCommand, session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters = { ["recipient"] = recipient }
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that reports a user for misbehaviour in a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="sender">Represents the user who is sending the report.</param>
        /// <param name="reported">Represents the user that is being reported.</param>
        /// <param name="clientId">The application's client id.</param>
        /// <param name="language">The language as two letter (ISO 639-1) code.</param>
        /// <param name="channelType">The channel type as an enum element.</param>
        /// <param name="channelName">The channel name.</param>
        /// <param name="reportType">The type of report being issued.</param>
        /// <param name="reportDescription">The custom report description.</param>
        /// <param name="history">A sorted list that contains the target user's chat history.</param>
        /// <returns>A federation request configured to issue a report action.</returns>
        public static FedRequestMessage ReportUser(Session session, ChatUser sender, ChatUser reported, string clientId, string language, ChannelType channelType, string channelName, ReportType reportType, string reportDescription, Ixtarex.Collections.SortedSet<ChatMessage> history)
        {
            // The report endpoint is an absolute URL (ReportUrl), passed where the other methods
            // pass a relative path.
            var reportUrl = ReportUrl;

            // Enum values are sent as their integer codes, so reordering or renumbering
            // ChannelType or ReportType changes what the server receives.
            return new FedRequestMessage(OnlineService.GroupChat, reportUrl, session, "chat")
            {
                Method = HttpMethod.Post,
                Parameters =
                    {
                        ["client_id"] = clientId,
                        ["language"] = language,
                        ["complainer_credential"] = (string)sender.Credential,
                        ["complainer_nickname"] = sender.Nickname,
                        ["reported_user_credential"] = (string)reported.Credential,
                        ["reported_user_nickname"] = reported.Nickname,
                        ["channel_type"] = ((int)channelType).ToString(),
                        ["channel_name"] = channelName,
                        ["report_type"] = ((int)reportType).ToString(),
                        ["report_description"] = reportDescription,
                        ["chat_log"] = Ixtarex.Util.Json.ToCompactString(history.ToJson(channelName))
                    }
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that obtains a list of users active in a given channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="offset">The starting position within the list.</param>
        /// <param name="limit">The maximum amount of entries to obtain.</param>
        /// <returns>A federation request configured to retrieve users in a channel.</returns>
        public static FedRequestMessage ListUsers(Session session, string commandUrl, int offset = 0, int limit = 100)
        {
            // Member listing asks for the "chat_admin" scope, not "chat". Paging defaults to
            // offset 0 and limit 100.
            return new FedRequestMessage(string.Format("{0}/members", commandUrl), session, "chat_admin")
            {
                Method = HttpMethod.Get,
                Parameters =
                    {
                        ["offset"] = offset.ToString(),
                        ["limit"] = limit.ToString()
                    }
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that asks to kick a user from a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="userToKick">The credential of the user to kick.</param>
        /// <param name="reason">The reason for the kick action.</param>
        /// <param name="durationInSeconds">The duration in seconds.</param>
        /// <returns>A federation request configured to remove a user from the given channel or room.</returns>
        public static FedRequestMessage KickUser(Session session, string commandUrl, Credential userToKick, string reason, int? durationInSeconds = 24*3600)
        {
            // The target credential is URL-encoded for the path segment. The duration goes out
            // under the "limit" key.
            var membersCommand = userToKick.ToUrlEncodedString();
            var r = new FedRequestMessage(string.Format("{0}/members/{1}/kick", commandUrl, membersCommand), session, "chat_admin")
            {
                Method = HttpMethod.Post
            };
            // The default duration is 24*3600 = 86400 seconds, one day. TryAdd lets a caller pass
            // null to leave the duration out.
            r.Parameters.TryAdd("reason", reason);
            r.Parameters.TryAdd("limit", durationInSeconds);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that asks to unkick a user from a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="userToUnkick">The credential of the user to unkick.</param>
        /// <returns>A federation request configured to unkick a user from a channel.</returns>
        public static FedRequestMessage UnkickUser(Session session, string commandUrl, Credential userToUnkick)
        {
            // Unkick sends no parameters; the user and action are carried entirely by the path.
            var membersCommand = userToUnkick.ToUrlEncodedString();
            return new FedRequestMessage(string.Format("{0}/members/{1}/unkick", commandUrl, membersCommand), session, "chat_admin")
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that asks to mute a user on a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="userToMute">The credential of the user to be muted.</param>
        /// <param name="reason">The reason for the mute action.</param>
        /// <param name="durationInSeconds">The duration in seconds.</param>
        /// <returns>A federation request configured to mute a single user on a channel or room.</returns>
        public static FedRequestMessage MuteUser(Session session, string commandUrl, Credential userToMute, string reason, int? durationInSeconds = 24*3600)
        {
            // Works the same as KickUser, including the one-day default sent as "limit" and a null
            // duration that leaves it out.
            var membersCommand = userToMute.ToUrlEncodedString();
            var r = new FedRequestMessage(string.Format("{0}/members/{1}/mute", commandUrl, membersCommand), session, "chat_admin")
            {
                Method = HttpMethod.Post
            };
            r.Parameters.TryAdd("reason", reason);
            r.Parameters.TryAdd("limit", durationInSeconds);
            return r;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that asks to unmute a user on a channel or room.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <param name="commandUrl">The command URL obtained from the response produced when joining the channel.</param>
        /// <param name="userToUnmute">The credential of the user to be unmuted.</param>
        /// <returns>A federation request configured to unmute a single user on a channel or room.</returns>
        public static FedRequestMessage UnmuteUser(Session session, string commandUrl, Credential userToUnmute)
        {
            // Unmute carries only the path, with no reason or duration.
            var membersCommand = userToUnmute.ToUrlEncodedString();
            return new FedRequestMessage(string.Format("{0}/members/{1}/unmute", commandUrl, membersCommand), session, "chat_admin")
            {
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that retrieves information about ongoing rooms.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <returns>A federation request configured to list active rooms.</returns>
        public static FedRequestMessage ListRooms(Session session)
        {
            string roomsApiPath = "chat/rooms";
            // The local variable name says subscribe, but this is a GET listing of rooms under the
            // admin scope.
            var roomSubscribe = new FedRequestMessage(OnlineService.GroupChat, roomsApiPath, session, "chat_admin")
            {
                Method = HttpMethod.Get
            };
            return roomSubscribe;
        }

        /// <summary>
        /// Builds a <see "FedRequestMessage"/> that retrieves information about ongoing channels.
        /// </summary>
        /// <param name="session">The current user session.</param>
        /// <returns>A federation request configured to list active channels.</returns>
        public static FedRequestMessage ListChannels(Session session)
        {
            string channelsApiPath = "chat/channels";
            // This is a GET listing of channels under the admin scope; the variable name is
            // unrelated to what the request does.
            var channelSubscribe = new FedRequestMessage(OnlineService.GroupChat, channelsApiPath, session, "chat_admin")
            {
                Method = HttpMethod.Get
            };
            return channelSubscribe;
        }

        /// <summary>
        /// Obtains a history for a given set of <see "ChatMessage"/> objects.
        /// </summary>
        /// <param name="history">The list of messages to process.</param>
        /// <param name="channelName">The name of the channel the messages belong to.</param>
        /// <returns>The message history.</returns>
        private static JArray ToJson(this Ixtarex.Collections.SortedSet<ChatMessage> history, string channelName)
        {
            var messages = new JArray();
            foreach(var chatMessage in history)
            {
                var message = new JObject();
                message.Add("channel", channelName);
                message.Add("message", chatMessage.Message);
                // A message without a sender gets null nickname and credential instead of
                // throwing.
                message.Add("nickname", chatMessage.Sender?.Nickname);
                // Only the Sender is null-checked here, so a null Credential on an existing sender
                // would throw.
                message.Add("credential", chatMessage.Sender?.Credential.ToString());
                message.Add("timestamp", chatMessage.DateSent);
                message.Add("messageId", chatMessage.Id);
                messages.Add(message);
            }
            return messages;
        }
    }
}
