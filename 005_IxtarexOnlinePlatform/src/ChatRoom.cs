/*
 * Keeps the client side of one chat channel. It opens a long-lived HTTP listen stream and reads it
 * one line at a time as JSON. "room_info", "message" and "disconnect" lines update the room
 * fields, a capped sorted message list and the Changed and ChatMessageReceived events.
 * StartListening loops Read and ParseLine until the state leaves Listening and returns that final
 * state, while StopListening ends the loop through the shared cancellation source. Commands are
 * built by ChatApi against CommandUrl and sent through the Session. After a reconnect,
 * MergeRoomsFromDisconnection carries the earlier join time and messages into the new instance.
 */
using Ixtarex.Collections;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    public class ChatRoom
    {
        public delegate void ChatMessageReceivedDelegate(ChatRoom sender, ChatMessage message);
        public delegate void ChangedHandler(ChatRoom sender);


        /// <summary>
        /// Shared by every instance: each room built with the full constructor takes the next value
        /// (1 for the first), which feeds LogCategory; the parameterless constructor leaves
        /// InstanceId at 0.
        /// </summary>
        private static int IdCounter = 0;
        private int InstanceId = 0;

        public const string SubType = "_sub_type";
        public const string SubTypeMessage = "Message";
        public const string SubTypeNotification = "Notification";

        public const int MaxCharactersInMessage = 256;
        public const int MaxMessages = 100;

        /// <summary>
        /// For instance 3 this gives "ChatRoom3", and LogChannel then gives "ChatRoom3_general" for
        /// a channel named "general", or just "ChatRoom3" when the name is null or empty.
        /// </summary>
        public string LogCategory { get { return "ChatRoom{0}".X(InstanceId); } }
        public string LogChannel
        {
            get
            {
                if (!String.IsNullOrEmpty(ChannelName))
                {
                    return "{0}_{1}".X(LogCategory, ChannelName);
                }
                return LogCategory;
            }
        }

        [SerializeIgnore]
        public Session Session
        {
            get;
            private set;
        }

        /// <summary>
        /// The JsonProperty names are the keys read when a "room_info" line is turned into a
        /// ChatRoom in ParseRoomInfo; MergeRooms then copies the values onto this instance.
        /// </summary>
        [SerializeIgnore]
        [JsonProperty(PropertyName = "cmd_url")]
        public string CommandUrl
        {
            get;
            private set;
        }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "listen_url")]
        public string ListenUrl
        {
            get;
            private set;
        }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "send_quota")]
        public int MaxSendQuotaPerPeriod
        {
            get;
            internal set;
        }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "quota_period")]
        public int SendQuotaPeriodInSeconds
        {
            get;
            internal set;
        }

        /// <summary>
        /// Overwritten by every room_info merge, so a room_info without this key sets it back to
        /// null.
        /// </summary>
        [SerializeIgnore]
        [JsonProperty(PropertyName = "reconnect_key")]
        public string ReconnectKey
        {
            get;
            internal set;
        }

        [SerializeIgnore]
        public ChannelType ChannelType
        {
            get;
            internal set;
        }

        /// <summary>
        /// Not marked SerializeIgnore, unlike the stream and quota fields above; filled from
        /// room_info and copied by MergeRooms.
        /// </summary>
        [JsonProperty(PropertyName = "num_members")]
        public int CurrentNumberOfMembers
        {
            get;
            protected set;
        }

        [JsonProperty(PropertyName = "motd")]
        public string MessageOfTheDay
        {
            get;
            protected set;
        }

        public string Language
        {
            get;
            protected set;
        }

        public string ChannelName
        {
            get;
            protected set;
        }

        /// <summary>
        /// Messages whose DateSent is earlier than this are flagged IsHistorical in ParseMessage.
        /// </summary>
        public DateTimeOffset ConnectedAt
        {
            get;
            set;
        }

        public event ChatMessageReceivedDelegate ChatMessageReceived;
        public event ChangedHandler Changed;
        //status if we have entered the chat channel 
        [SerializeIgnore]
        public bool Listening
        {
            get;
            private set;
        }

        /// <summary>
        /// A read-only enumerable of all ChatMessages for this instance of chat.
        /// Affected by when the client first connects.
        /// </summary>
        public IEnumerable<ChatMessage> ChatMessages
        {
            // Exposes the sorted set directly, so enumeration reflects later adds and removals.
            get { return chatMessages.AsEnumerable<ChatMessage>(); }
        }

        /// <summary>
        /// Linked with each caller's token in StartListening; StopListening cancels it and puts a
        /// new one in its place, so a later StartListening is not cancelled at once.
        /// </summary>
        private CancellationTokenSource listeningCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// ParseMessage treats the first element in this set's order as the one to drop when the
        /// cap is passed.
        /// </summary>
        protected Ixtarex.Collections.SortedSet<ChatMessage> chatMessages = new Ixtarex.Collections.SortedSet<ChatMessage>();

        internal ChatRoom()
        { }

        /// <summary>
        /// data must not be null. The HTTPS listen URL wins when both keys exist; a missing key
        /// leaves the property null.
        /// </summary>
        internal ChatRoom(Session session, DateTimeOffset connectedAt, JObject data, ChannelType channelType, string channelName, string language)
        {
            InstanceId = ++IdCounter;
            this.Session = session;
            this.ConnectedAt = connectedAt;
            this.ChannelType = channelType;
            this.ChannelName = channelName;
            this.Language = language;

            JToken jToken;
            if (data.TryGetValue("cmd_url", out jToken))
            {
                CommandUrl = (string)jToken;
            }

            if (data.TryGetValue("https_listen_url", out jToken))
            {
                ListenUrl = (string)jToken;
            }
            else if (data.TryGetValue("listen_url", out jToken))
            {
                ListenUrl = (string)jToken;
            }
        }

        /// <summary>
        /// Returns Idle on cancellation, DisconnectedReplacedConnection on any other exception, or
        /// whatever a disconnect line produced.
        /// </summary>
        public async Task<ChatRoomState> StartListening(CancellationToken ct)
        {
            Log.Info("{0}.{1}".X(LogChannel, "StartListening"), LogCategory);

            ChatRoomState state = ChatRoomState.Idle;
            Stream stream = null;
            StreamReader reader = null;
            // The linked token fires on either StopListening or the caller's token, and it is
            // disposed when this block ends.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(listeningCancellationSource.Token, ct))
            {
                try
                {
                    HttpResponseMessage response = await Listen(cts.Token);
                    stream = await response.Content.ReadAsStreamAsync(ct);
                    reader = new StreamReader(stream);
                    Listening = true;
                    state = ChatRoomState.Listening;

                    // Each pass reads one line; a disconnect line makes Read return a
                    // non-Listening state, which ends the loop.
                    while (!cts.IsCancellationRequested && state == ChatRoomState.Listening)
                    {
                        state = await Read(reader, cts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A Disconnected state already set by a disconnect line is kept; only a
                    // Listening state is turned into Idle.
                    if (state == ChatRoomState.Listening)
                    {
                        state = ChatRoomState.Idle;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("{0}.{1}".X(LogChannel, "StartListening"), LogCategory, null, e);

                    // Any failure other than cancellation, including a JSON error that ParseLine
                    // does not catch, is reported the same way as a replaced connection.
                    state = ChatRoomState.DisconnectedReplacedConnection;
                }
                finally
                {
                    // Runs on every exit, so Listening is true only while the read loop is active.
                    Listening = false;
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
            return state;
        }

        public void StopListening()
        {
            Log.Info("{0}.{1}".X(LogChannel, "StopListening"), LogCategory);

            MoreAsync.CancelAndRenew(ref listeningCancellationSource);
        }

        /// <summary>
        /// The text is cut to 256 characters, and that cut text is stored under the
        /// original-message key unless the caller already set one. The method returns false only
        /// when the token is cancelled by the time the send completes; otherwise it returns true.
        /// </summary>
        public async Task<bool> SendMessage(ChatUser sender, string message, CustomProperties customParams, CancellationToken ct)
        {
            if (customParams == null)
            {
                customParams = new CustomProperties();
            }

            message = message.Truncate(MaxCharactersInMessage);
            customParams.AddIfNotExists(ChatMessage.OriginalMessageJsonPropertyName, message);
            using (FedRequestMessage request = ChatApi.SendMessage(Session, CommandUrl, sender, message, customParams))
            {
                await Session.Federation.SendRequest(request, ct);
                if (ct.IsCancellationRequested)
                {
                    return false;
                }
            }
            return true;
        }

        public async Task ReportUser(ChatUser sender, ChatUser reported, ReportType reportType, string reportDescription, CancellationToken ct)
        {
            // The local message list, up to MaxMessages entries, is passed with the report.
            using (FedRequestMessage request = ChatApi.ReportUser(Session, sender, reported, Session.Federation.ClientId, Language, ChannelType, ChannelName, reportType, reportDescription, chatMessages))
            {
                await Session.Federation.SendRequest(request, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        public async Task ListUsers(int offset = 0, int limit = 100, CancellationToken ct = default(CancellationToken))
        {
            // Flags callers that leave the token at its default value.
            Log.Assert(ct != default(CancellationToken), null);
            using (FedRequestMessage request = ChatApi.ListUsers(Session, CommandUrl, offset, limit))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                JToken token = response.Token;
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The default duration is 60*60*24 = 86400 seconds, one day; an explicit null is passed on
        /// to ChatApi as it is.
        /// </summary>
        public async Task KickUser(Credential userToKick, string reason, int? durationInSeconds = 60 * 60 * 24, CancellationToken ct = default(CancellationToken))
        {
            Log.Assert(ct != default(CancellationToken), null);
            using (FedRequestMessage request = ChatApi.KickUser(Session, CommandUrl, userToKick, reason, durationInSeconds))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                JToken token = response.Token;
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        public async Task UnkickUser(Credential userToUnkick, CancellationToken ct)
        {
            using (FedRequestMessage request = ChatApi.UnkickUser(Session, CommandUrl, userToUnkick))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                JToken token = response.Token;
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        public async Task MuteUser(Credential userToMute, string reason, int? durationInSeconds = 60 * 60 * 24, CancellationToken ct = default(CancellationToken))
        {
            Log.Assert(ct != default(CancellationToken), null);
            using (FedRequestMessage request = ChatApi.MuteUser(Session, CommandUrl, userToMute, reason, durationInSeconds))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                JToken token = response.Token;
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        public async Task UnmuteUser(Credential userToUnmute, CancellationToken ct)
        {
            using (FedRequestMessage request = ChatApi.UnmuteUser(Session, CommandUrl, userToUnmute))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                JToken token = response.Token;
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Used on the new room after a reconnect. ConnectedAt goes back to the first join, so
        /// messages sent before that stay historical.
        /// </summary>
        public void MergeRoomsFromDisconnection(ChatRoom oldRoom)
        {
            if (oldRoom == null)
            {
                return;
            }

            // Keep the old times when we joined the Chat.
            this.ConnectedAt = oldRoom.ConnectedAt;

            // Make sure to add ALL the old chat messages.
            foreach (ChatMessage message in oldRoom.ChatMessages)
            {
                // These adds skip the MaxMessages cap and do not raise events, so after a merge
                // the set can hold more than 100 entries until ParseMessage adds the next message.
                this.chatMessages.Add(message);
            }
        }

        /// <summary>
        /// Returns null when the token is cancelled by the time the request completes.
        /// </summary>
        private async Task<HttpResponseMessage> Listen(CancellationToken ct)
        {
            HttpResponseMessage result;
            using (FedRequestMessage request = ChatApi.Listen(Session, ListenUrl))
            {
                // The listen request is an open-ended stream, so a normal request timeout would
                // cut it off.
                request.Timeout = AsyncTimeout.NoTimeout;
                // ResponseHeadersRead returns as soon as headers arrive, so the body can be read
                // line by line while the server keeps writing.
                HttpResponseMessage response = await Session.Federation.SendRequest(request, HttpCompletionOption.ResponseHeadersRead, ct);
                result = response;
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
            }
            return result;
        }

        // Reads one line and parses it. Returns the resulting state.
        private async Task<ChatRoomState> Read(StreamReader reader, CancellationToken ct)
        {
            ChatRoomState state = ChatRoomState.Listening;

            try
            {
                // Blank lines are skipped and leave the state Listening.
                string line = await reader.ReadLineAsync(ct);
                if (!String.IsNullOrWhiteSpace(line))
                {
                    state = ParseLine(line, ct);
                }
            }
            catch (OperationCanceledException)
            {
                state = ChatRoomState.Idle;
            }

            return state;
        }

        /// <summary>
        /// Unknown types are ignored. Malformed JSON is logged and keeps the state Listening; only
        /// JsonReaderException is caught here, so other exceptions reach StartListening.
        /// </summary>
        private ChatRoomState ParseLine(string line, CancellationToken ct)
        {
            Log.Debug("{0}.ParseLine(line:{1})".X(LogChannel, line), LogCategory);

            ChatRoomState state = ChatRoomState.Listening;

            try
            {
                JObject obj = JObject.Parse(line);
                string type = (string)obj["type"];
                if (type == "room_info")
                {
                    ParseRoomInfo(obj);
                }
                else if (type == "message")
                {
                    ParseMessage(obj);
                }
                else if (type == "disconnect")
                {
                    state = ParseDisconnect(obj, ct);
                }
            }
            catch (JsonReaderException e)
            {
                Log.Error("{0}.{1}{{line:{2}}}".X(LogChannel, MoreReflection.GetCaller("ParseLine"), line), LogCategory, null, e);
            }

            return state;
        }

        private void ParseRoomInfo(JObject roomInfo)
        {
            // Builds a temporary ChatRoom from the JsonProperty fields; its other fields stay at
            // their defaults.
            ChatRoom room = roomInfo.ToObject<ChatRoom>();

            MergeRooms(room);
        }

        private void ParseMessage(JObject message)
        {
            ChatMessage chatMessage = message.ToObject<ChatMessage>();

            //message was already added then return
            if (this.ChatMessages.Any(x => x.Id == chatMessage.Id))
                return;

            // For example, a backlog line sent a minute before ConnectedAt is marked historical,
            // while a line sent after joining is not.
            chatMessage.IsHistorical = chatMessage.DateSent < ConnectedAt;
            chatMessages.Add(chatMessage);
            // When the 101st message arrives, one element is removed at once, so the set stays at
            // 100.
            if (chatMessages.Count > MaxMessages)
            {
                chatMessages.Remove(chatMessages.First());
            }

            this.ParseMessageSubType(chatMessage);

            // ChatMessageReceived fires before Changed; both run on the listening task.
            this.ChatMessageReceived?.Invoke(this, chatMessage);
            this.Changed?.Invoke(this);
        }

        private void ParseMessageSubType(ChatMessage chatMessage)
        {
            // A message without the sub-type property counts as a plain Message.
            string subType = chatMessage.CustomProperties.Get(SubType, SubTypeMessage);
            switch (subType)
            {
                case SubTypeMessage:
                    break;
                case SubTypeNotification:
                    break;
            }
        }

        private ChatRoomState ParseDisconnect(JObject disconnect, CancellationToken ct)
        {
            JToken jToken;
            // With no reason key the reason stays empty and falls through to
            // DisconnectedReplacedConnection.
            string reason = "";
            if (disconnect.TryGetValue("reason", out jToken))
            {
                reason = (string)jToken;
            }

            Log.Warning("{0}.{1}{{reason:{2}}}".X(LogChannel, "ParseDisconnect", reason), LogCategory);

            // Only these two exact strings count as an idle disconnect; any other text, including
            // different case, means a replaced connection.
            if (reason == "Idle channel" || reason == "Idle room")
            {
                return ChatRoomState.DisconnectedIdleRoom;
            }

            return ChatRoomState.DisconnectedReplacedConnection;
        }

        /// <summary>
        /// Only the two URLs keep their current value when the incoming one is null. Quota, member
        /// count, reconnect key and message of the day are always overwritten, so a missing key
        /// sets them to 0 or null. Changed fires even when nothing differs.
        /// </summary>
        private void MergeRooms(ChatRoom room)
        {
            if (room == null)
            {
                return;
            }

            CommandUrl = room.CommandUrl ?? CommandUrl;
            ListenUrl = room.ListenUrl ?? ListenUrl;

            CurrentNumberOfMembers = room.CurrentNumberOfMembers;
            MaxSendQuotaPerPeriod = room.MaxSendQuotaPerPeriod;
            SendQuotaPeriodInSeconds = room.SendQuotaPeriodInSeconds;
            ReconnectKey = room.ReconnectKey;
            MessageOfTheDay = room.MessageOfTheDay;

            this.Changed?.Invoke(this);
        }
    }
}
