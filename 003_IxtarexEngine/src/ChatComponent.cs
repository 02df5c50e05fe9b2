/*
 * Joins a chat room or public channel for the owning user's session on the server, listens for its
 * messages, and replicates the room, its users and connection results to clients. Synced
 * properties and remote calls carry this data. Clients call SendMessage, ChangeLanguage and
 * RepairConnection, which are routed to the server's matching *Server methods. Connecting runs
 * StartServer, then the shared connect task, then ConnectToChatRoomServer, then ListenServer.
 * chatRoomStateServer records how far that got, and OnConstantUpdate and RepairConnection act on
 * it. Init supplies the room name that each connect attempt subscribes with.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;


using Ixtarex.Util;

namespace Ixtarex.Engine
{
    using Ixtarex.OnlinePlatform;
    using Ixtarex.Templates;
    using Ixtarex.Aspects;

    [Component("Online Platform/Social/Chat", true)]
    [SynchronizedAspect]
    [FastAccess]
    public class ChatComponent : UserComponentBase
    {
        // Server (OWNER) Side:
        private string languageServer; // null language will result in user's language in Storage being used
        /// <summary>
        /// Recreated by every StartServer from Idle and cleared by StopServer. Its credential and
        /// nickname are filled during connect, and its nickname is kept current by
        /// ChatComponentServer_SocialProfileUpdated.
        /// </summary>
        protected ChatUser chatSenderServer; // as long as Client can not spoof a chat sender, use this class
        /// <summary>
        /// Created once per component and reused across restarts, so overlapping StartServer calls
        /// all go through the same instance.
        /// </summary>
        private SharedTask connectToChatRoomTask = new SharedTask();

        private bool isPublicRoom;

        /// <summary>
        /// Chooses SubscribeToChannel over SubscribeToRoom and gates language changes. It is
        /// synced, so a client can reject ChangeLanguage locally for private rooms.
        /// </summary>
        [TemplateIgnore(false)]
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public bool IsPublicRoom { get { return isPublicRoom; } private set { NotifySet(ref isPublicRoom, value); } }


        /// <summary>
        /// Name passed to the chat service on every subscribe. It is not synced.
        /// </summary>
        private string chatRoomNameServer;

        [TemplateIgnore(false)]
        public string ChatRoomNameServer { get { return chatRoomNameServer; } private set { NotifySet(ref chatRoomNameServer, value); } }


        /// <summary>
        /// Most writes go to this field directly and so skip NotifySet and the sync request in
        /// OnPropertyChanged. Only the Listening transition goes through the property.
        /// </summary>
        private ChatRoomState chatRoomStateServer;

        [TemplateIgnore(true)]
        public ChatRoomState ChatRoomState { get { return chatRoomStateServer; } private set { NotifySet(ref chatRoomStateServer, value); } }


        private bool automaticSelfStart;

        [TemplateIgnore(false)]
        public bool AutomaticSelfStart { get { return automaticSelfStart; } private set { NotifySet(ref automaticSelfStart, value); } }


        /// <summary>
        /// Replaced on each successful connect. The previous room is merged into the new one, and
        /// KillServer drops it so nothing is merged.
        /// </summary>
        private ChatRoom chatRoom;

        [TemplateIgnore(true)]
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public ChatRoom ChatRoom { get { return chatRoom; } private set { NotifySet(ref chatRoom, value); } }


        /// <summary>
        /// Updated from each received message. The returned flag reports whether a sender's
        /// username changed.
        /// </summary>
        private ChatUsersManager users = new ChatUsersManager();

        [TemplateIgnore(true)]
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public ChatUsersManager Users { get { return users; } private set { NotifySet(ref users, value); } }



        #region Init

        /// <summary>
        /// Values go through the property setters, so change notification and sync fire. A null or
        /// empty language makes the next connect read the user's language from storage.
        /// </summary>
        internal void Init(string chatRoomName, bool isPublicRoom, string language = null)
        {
            this.IsPublicRoom = isPublicRoom;
            this.ChatRoomNameServer = chatRoomName;
            this.languageServer = language;
        }

        #endregion

        #region Connection Events

        /// <summary>
        /// Raised on the server and then forwarded to the client through OnChatRoomJoined, so
        /// subscribers on both sides see the same result.
        /// </summary>
        public delegate void ChatRoomJoinedHandler(ChatComponent sender, ChatRoom chatRoom, ChatOperationResult result);
        public event EventHandler ChatConnectionError;
        public event EventHandler ChatConnectionSuccess;
        public event ChatRoomJoinedHandler ChatRoomJoined;

        #endregion

        #region Chat events

        public delegate void ChatMessageReceivedHandler(ChatComponent sender, ChatMessage message, bool usernameChanged);
        public event ChatMessageReceivedHandler ChatMessageReceived;

        #endregion

        #region Component Events

        /// <summary>
        /// Server and client attach different handlers. OnStop detaches the same set, so the two
        /// must stay in step.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            if (World.IsServer == true)
            {
                if (Session != null && AutomaticSelfStart)
                {
                    // The following will start the server by logging into chat room.
                    MoreAsync.FireAndForgetTask(StartServer(World.LevelCancellationToken));
                }

                // Without a social service or profile component, nickname updates are simply not
                // tracked.
                SocialProfileComponent spc = World.Social?.GetUserComponent<SocialProfileComponent>(FedId);
                if (spc != null)
                    spc.SocialProfileUpdated += ChatComponentServer_SocialProfileUpdated;
            }
            else if (World.IsServer == false)
            {
                // Clients follow UI language changes and report chat connectivity to tracking.
                // They never touch the connection directly.
                World.Localization.LanguageChanged += Localization_LanguageChanged;
                ChatConnectionSuccess += ChatComponent_ChatConnectionSuccess;
                ChatConnectionError += ChatComponent_ChatConnectionError;
            }
        }

        private void ChatComponent_ChatConnectionSuccess(object sender, EventArgs e)
        {
            TrackingManager.TrackOnlineConnectivity(ConnectivityType.CHAT, ConnectivityStatus.SUCCESS, string.Empty);
        }

        private void ChatComponent_ChatConnectionError(object sender, EventArgs e)
        {
            TrackingManager.TrackOnlineConnectivity(ConnectivityType.CHAT, ConnectivityStatus.FAIL, "Connection Error");
        }

        /// <summary>
        /// While the state is DisconnectedReplacedConnection, a restart is fired. RestartServer's
        /// StopServer sets Idle synchronously before awaiting, so the next tick does not start a
        /// second restart unless the state returns to that value.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (World.IsServer == true && chatRoomStateServer == ChatRoomState.DisconnectedReplacedConnection)
            {
                // Retry connection from time to time
                MoreAsync.FireAndForgetTask(RestartServer(World.LevelCancellationToken));
            }
        }

        /// <summary>
        /// Server-side unsubscription is guarded by Session, Social and IsInitialized, because the
        /// profile component is looked up again here rather than stored.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            if (World.IsServer == true)
            {
                // Stop server
                StopServer();

                if (Session != null && World.Social != null && IsInitialized)
                {
                    SocialProfileComponent spc = World.Social.GetUserComponent<SocialProfileComponent>(this.FedId);
                    if (spc != null)
                        spc.SocialProfileUpdated -= ChatComponentServer_SocialProfileUpdated;
                }
            }
            else if (World.IsServer == false)
            {
                World.Localization.LanguageChanged -= Localization_LanguageChanged;
                ChatConnectionSuccess -= ChatComponent_ChatConnectionSuccess;
                ChatConnectionError -= ChatComponent_ChatConnectionError;
            }
        }

        #endregion

        #region Sync support

        /// <summary>
        /// Every NotifySet-backed property change requests a world sync, but only while the
        /// component is active.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (Active == true)
            {
                World.Synchronization.RequestSynchronization();
            }
        }

        #endregion

        /// <summary>
        /// Uses the component's own token. For private rooms ChangeLanguage returns before any
        /// remote call is made.
        /// </summary>
        private void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
        {
            // new Language from LocalizationComponent may be different from user's language in Storage
            MoreAsync.FireAndForgetTask(this.ChangeLanguage(CancellationToken, to.LanguageCode));
        }

        #region Server interface

        /// <summary>
        /// When routed, a null customParams is sent as an empty CustomProperties. When run on the
        /// server without routing, null is passed on to SendMessageServer unchanged.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public async Task<ChatOperationResult> SendMessage(CancellationToken ct, string message, CustomProperties customParams = null)
        {
            RemoteRequestContext request = this.RemoteRequest();
            if (request.ShouldInvoke)
            {
                // The call will be routed to server here:
                return (ChatOperationResult)await request.InvokeAsync(ct, message, customParams ?? new CustomProperties());
            }

            ChatOperationResult result = await this.SendMessageServer(ct, message, customParams);

            ct.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// The public-room check runs before routing, against the caller's synced copy of
        /// IsPublicRoom.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public async Task<ChatOperationResult> ChangeLanguage(CancellationToken ct, string language)
        {
            if (IsPublicRoom == false)
            {
                return ChatOperationResult.IgnoringLanguageChanges;
            }

            RemoteRequestContext request = this.RemoteRequest();
            if (request.ShouldInvoke)
            {
                // The call will be routed to server here:
                return (ChatOperationResult)await request.InvokeAsync(ct, language);
            }

            ChatOperationResult result = await this.ChangeLanguageServer(ct, language);

            ct.ThrowIfCancellationRequested();
            return result;
        }

        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        private async Task<ChatOperationResult> RepairConnection(CancellationToken ct)
        {
            RemoteRequestContext request = this.RemoteRequest();
            if (request.ShouldInvoke)
            {
                // The call will be routed to server here:
                return (ChatOperationResult)await request.InvokeAsync(ct);
            }

            // Checked after routing, against the state of the side that runs the call. The state
            // field has no sync attribute, so on a client it may not match the server's state.
            if (chatRoomStateServer != ChatRoomState.DisconnectedIdleRoom)
            {
                return ChatOperationResult.Failed;
            }

            ChatOperationResult result = await this.RepairConnectionServer(ct);

            ct.ThrowIfCancellationRequested();
            return result;
        }

        #endregion

        #region Server methods

        /// <summary>
        /// Does nothing unless the state is Idle. A second call while connected or
        /// disconnected-but-not-reset is ignored.
        /// </summary>
        public virtual async Task StartServer(CancellationToken ct)
        {
            if (chatRoomStateServer == ChatRoomState.Idle)
            {
                chatSenderServer = new ChatUser();

                // Ensures only one connection to chat room happens at the same time - This is the only place that is allowed to call ConnectToChatRoomServer
                await connectToChatRoomTask.RunTask(() => ConnectToChatRoomServer(Session, ct));

                ct.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Stops listening and detaches the message handler but keeps ChatRoom, so the next connect
        /// can merge it. The state returns to Idle without a sync request.
        /// </summary>
        public void StopServer()
        {
            chatSenderServer = null;

            if (ChatRoom != null)
            {
                ChatRoom.StopListening();
                ChatRoom.ChatMessageReceived -= ServerSideChatRoom_ChatMessageReceived;
            }

            chatRoomStateServer = ChatRoomState.Idle;
        }

        /// <summary>
        /// StopServer leaves the state Idle, so StartServer's guard always passes and a fresh
        /// connect is attempted.
        /// </summary>
        public async Task RestartServer(CancellationToken ct)
        {
            // Force shut down of server, then try to restart server
            StopServer();
            await StartServer(ct);

            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Clearing ChatRoom means the next connect has no old room, and so nothing is merged.
        /// </summary>
        internal void KillServer()
        {
            StopServer();
            ChatRoom = null;
        }

        /// <summary>
        /// Resolves identity and language, subscribes, swaps in the new room, wires handlers, then
        /// starts listening. Cancellation at any awaited step lands in the catch below.
        /// </summary>
        private async Task ConnectToChatRoomServer(Session session, CancellationToken ct)
        {
            try
            {
                #region Adding User To Room

                // Set authentication keys to the data we have
                SocialProfile socialProfile = await session?.GetService<SocialProfileService>()?.GetSocialProfile(ct, session.Credential);
                ct.ThrowIfCancellationRequested();
                // If no social profile is returned, the nickname becomes null while the credential
                // is still set.
                chatSenderServer.Credential = session.Credential;
                chatSenderServer.Nickname = socialProfile?.Name;

                // if language is not set, get user language from storage
                if (string.IsNullOrEmpty(languageServer))
                {
                    // The storage language is cached in languageServer, so later reconnects reuse
                    // it until ChangeLanguageServer overwrites it.
                    StandardProfile storageProfile = await session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                    ct.ThrowIfCancellationRequested();
                    languageServer = storageProfile.Language;
                }

                // Captured before the subscribe call overwrites ChatRoom, so its contents can be
                // merged into the new room.
                ChatRoom oldRoom = ChatRoom;

                // Open the room
                if (IsPublicRoom == true)
                {
                    // A new GUID string is generated for every subscribe attempt, including each
                    // restart.
                    ChatRoom = await session.GetService<ChatService>().SubscribeToChannel(ChatRoomNameServer, languageServer, Guid.NewGuid().ToString(), ct);
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    ChatRoom = await session.GetService<ChatService>().SubscribeToRoom(ChatRoomNameServer, languageServer, Guid.NewGuid().ToString(), ct);
                    ct.ThrowIfCancellationRequested();
                }

                // ChatRoom has already been set to null at this point, so the previous room is no
                // longer held by the property and a later connect has nothing to merge.
                if (ChatRoom == null)
                {
                    // The connection failed, we don't have a chat room ready to use!
                    chatRoomStateServer = ChatRoomState.Idle;
                    OnChatConnectionError();
                    return;
                }

                // Called only after a non-null room was returned. oldRoom may be null here on a
                // first connect or after KillServer.
                ChatRoom.MergeRoomsFromDisconnection(oldRoom);

                // Now we know room was connected and up
                OnChatRoomJoined(ChatOperationResult.Success);

                ChatRoom.Changed += ChatRoom_Changed;
                ChatRoom.ChatMessageReceived += ServerSideChatRoom_ChatMessageReceived;
                // Written through the property so the change is notified and synced, unlike the
                // other state writes.
                ChatRoomState = ChatRoomState.Listening;

                OnChatConnectionSuccess();

                // The room listens outside the shared connect task, so a restart connects again
                // instead of joining this one while the room still listens.
                MoreAsync.FireAndForgetTask(ListenServer(ChatRoom, ct));

                #endregion
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught. Other exceptions leave the state unchanged and
                // propagate to the shared task. DisconnectedIdleRoom is the one state
                // RepairConnection accepts.
                chatRoomStateServer = ChatRoomState.DisconnectedIdleRoom;
            }
        }

        // The state after a successful join is whatever StartListening reports, unless a restart
        // replaced the room. Failed makes OnConstantUpdate restart the server on its next tick.
        private async Task ListenServer(ChatRoom room, CancellationToken ct)
        {
            // The room parameter is compared below. If a restart replaced ChatRoom with a new room
            // while this one still listened, its result is discarded.
            ChatRoomState state = await room.StartListening(ct);
            if (room == ChatRoom)
                chatRoomStateServer = ct.IsCancellationRequested ? ChatRoomState.DisconnectedIdleRoom : state;
        }

        /// <summary>
        /// Raises the local event first, then forwards the call. On clients this reaches the
        /// tracking handler attached in OnStart.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Any, true)]
        void OnChatConnectionError()
        {
            if (ChatConnectionError != null)
                ChatConnectionError(this, EventArgs.Empty);

            this.RemoteCall(true).CheckAndInvoke();
        }

        /// <summary>
        /// Same pattern as the error path. The client handler records a successful chat connection.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Any, true)]
        void OnChatConnectionSuccess()
        {
            if (ChatConnectionSuccess != null)
                ChatConnectionSuccess(this, EventArgs.Empty);

            this.RemoteCall(true).CheckAndInvoke();
        }

        /// <summary>
        /// Defaults to Failed. A missing room, a false send result, and any exception, including
        /// cancellation, all return Failed instead of throwing.
        /// </summary>
        public virtual async Task<ChatOperationResult> SendMessageServer(CancellationToken ct, string message, CustomProperties customParams)
        {
            ChatOperationResult result = ChatOperationResult.Failed;

            if (ChatRoom == null)
            {
                return result;
            }

            try
            {
                result = (await ChatRoom.SendMessage(chatSenderServer, message, customParams, ct)) ? ChatOperationResult.Success : ChatOperationResult.Failed;
                ct.ThrowIfCancellationRequested();
            }
            catch (Exception e)
            {
            }

            return result;
        }

        /// <summary>
        /// Unlike SendMessageServer, the token is not checked after sending, so a cancelled call
        /// can still report Success.
        /// </summary>
        public virtual async Task<ChatOperationResult> SendNotificationServer(CancellationToken ct, string message, CustomProperties customParams)
        {
            ChatOperationResult result = ChatOperationResult.Failed;

            if (ChatRoom == null)
            {
                return result;
            }

            try
            {
                customParams = customParams ?? new CustomProperties();
                // Marks the message as a notification. When the caller passed a CustomProperties,
                // that same object is modified.
                customParams.AddOrReplace("_sub_type", "Notification");
                result = (await ChatRoom.SendMessage(chatSenderServer, message, customParams, ct)) ? ChatOperationResult.Success : ChatOperationResult.Failed;
            }
            catch (Exception e)
            {
            }

            return result;
        }

        /// <summary>
        /// Requires an existing room. The new language is stored before the restart so the
        /// reconnect subscribes with it.
        /// </summary>
        public virtual async Task<ChatOperationResult> ChangeLanguageServer(CancellationToken ct, string language)
        {
            if (IsPublicRoom == false)
            {
                return ChatOperationResult.IgnoringLanguageChanges;
            }

            ChatOperationResult result = ChatOperationResult.Failed;

            if (ChatRoom == null)
            {
                return result;
            }

            try
            {
                languageServer = language;
                // The restart runs on the level token, not ct. ct is only checked afterwards, and
                // cancellation is then swallowed below as Failed.
                await RestartServer(World.LevelCancellationToken);
                ct.ThrowIfCancellationRequested();
                result = ChatOperationResult.Success;
            }
            catch (Exception e)
            {
            }

            return result;
        }

        /// <summary>
        /// Refuses to repair while the current room still reports that it is listening. Otherwise
        /// it forces a full restart.
        /// </summary>
        public virtual async Task<ChatOperationResult> RepairConnectionServer(CancellationToken ct)
        {
            if (ChatRoom?.Listening == true)
            {
                return ChatOperationResult.Failed;
            }

            ChatOperationResult result = ChatOperationResult.Failed;

            try
            {
                // Restart the server
                await RestartServer(World.LevelCancellationToken);
                ct.ThrowIfCancellationRequested();
                result = ChatOperationResult.Success;
            }
            catch (Exception e)
            {
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Any change in the room triggers a sync, so the synced ChatRoom reaches clients.
        /// </summary>
        void ChatRoom_Changed(ChatRoom sender)
        {
            World.Synchronization.RequestSynchronization();
        }

        void ServerSideChatRoom_ChatMessageReceived(ChatRoom sender, ChatMessage message)
        {
            // Force a sync request, so new chat messages are synchronized
            World.Synchronization.RequestSynchronization();

            // Users is updated before the event is raised, so handlers already see the updated
            // user list.
            bool usernameChanged = Users.OnChatMessageReceived(message);
            OnChatMessageReceived(message, usernameChanged);
        }

        /// <summary>
        /// Renames the local sender and every stored message whose sender credential matches the
        /// profile's. Both sides are cast to string before comparing.
        /// </summary>
        void ChatComponentServer_SocialProfileUpdated(SocialProfileComponent sender,  SocialProfile socialProfile)
        {
            if (chatSenderServer == null || ChatRoom == null) return;

            chatSenderServer.Nickname = socialProfile.Name;

            foreach (ChatMessage message in ChatRoom.ChatMessages)
            {
                if ((string)message.Sender.Credential == (string)socialProfile.Credential)
                {
                    message.Sender.Nickname = socialProfile.Name;
                }
            }
        }

        #region Remote Events

        /// <summary>
        /// Forwards to the client first, then raises the event locally with the current ChatRoom.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        void OnChatRoomJoined(ChatOperationResult result)
        {
            this.RemoteCall(true).CheckAndInvoke(result);

            if (ChatRoomJoined != null)
                ChatRoomJoined(this, ChatRoom, result);
        }

        /// <summary>
        /// The local event fires only while a room is set, although the remote forward happens
        /// regardless.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        void OnChatMessageReceived(ChatMessage message, bool usernameChanged)
        {
            this.RemoteCall(true).CheckAndInvoke(message, usernameChanged);

            if (ChatRoom != null)
            {
                if (ChatMessageReceived != null)
                    ChatMessageReceived(this, message, usernameChanged);
            }
        }

        #endregion
    }
}
