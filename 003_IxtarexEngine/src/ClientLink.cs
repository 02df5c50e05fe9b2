/*
 * Manages one client's route from lobby to game server. Lobby work (create, join, launch, update,
 * leave or delete a room) goes over LobbySocket, and each call that changes a room re-reads it
 * through GetRoomInfo into Room. Once Room carries controller host and port, ConnectToServer logs
 * in over a controller socket and builds a Connection, and Handshake then opens channels on it.
 * Update must be called repeatedly to pump the connection and sockets. Stop tears the connection
 * down and puts Settings back to the snapshot taken by SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Ixtarex;
using Ixtarex.OnlinePlatform;
using Ixtarex.OnlinePlatform.Lobby;
using System.Threading;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    public class ClientLink
    {
        /// <summary>
        /// Snapshot of Settings taken at construction or by SaveSettings. RestoreSettings copies it
        /// back, so Stop undoes any change made to Settings during a session.
        /// </summary>
        [Browsable(true)]
        private ClientSettings SavedSettings = new ClientSettings();

        [Browsable(true)]
        public ClientSettings Settings { get; set; } = new ClientSettings();

        public bool Exclusive { get; set; } = true;

        /// <summary>
        /// Owner stays null here. Connect, Disconnect, FindRooms and every member that reads
        /// Authentication need Owner to be set first.
        /// </summary>
        public ClientLink()
        {
            SaveSettings();
        }

        public ClientLink(ClientComponent owner, string id)
        {
            this.Owner = owner;
            this.Id = id;
            SaveSettings();
        }

        [Browsable(true)]
        public string Id { get; set; }

        [Browsable(true)]
        [TemplateIgnore(true)]
        public Room Room { get; set; }

        /// <summary>
        /// True only when a room with a known owner exists and that owner's FedId equals the
        /// authenticated user's FedId.
        /// </summary>
        [Browsable(true)]
        [TemplateIgnore(true)]
        public bool IsRoomOwner
        {
            get {
                if (Room == null)
                    return false;
                if (Room.Owner == null)
                    return false;
                return Room.Owner.FedId == Authentication.FedId;
            }
        }

        [Browsable(false)]
        public List<Room> AvailableRooms { get; set; }

        /// <summary>
        /// Builds a new RoomInfo list on every read. It is null when AvailableRooms is null.
        /// </summary>
        [Browsable(true)]
        public List<RoomInfo> AvailableRoomInfos => AvailableRooms?.Select(x => new RoomInfo(x.Id, x.LobbyHost, x.LobbyPort)).ToList();

        [Browsable(false)]
        [TemplateIgnore(true)]
        public Connection Connection { get; set; }

        [Browsable(false)]
        [TemplateIgnore(true)]
        public ClientComponent Owner { get; internal set; }


        public bool Ephemeral { get; set; }

        public event EventHandler<Connection.DataReceivedEventArgs> DataReceived;
        public event EventHandler<Exception> ConnectionFailed;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        [EnabledIf(nameof(IsDisconnected))]
        [Verb]
        public void Connect()
        {
            // Starts Owner.Connect without awaiting it, so the verb returns at once and no failure
            // reaches the caller through this method.
            MoreAsync.FireAndForgetTask(Owner.Connect(this, CancellationToken.None));
        }

        public void SaveSettings()
        {
            SavedSettings.CopyFrom(Settings);
        }
        
        public void RestoreSettings()
        {
            Settings.CopyFrom(SavedSettings);
            // The settings are copied even when Owner or World is null; in that case only the
            // SettingsRestored event is skipped.
            Owner?.World?.RaiseEvent(SettingsRestored, new EventArgs(this));
        }

        [EnabledIf(nameof(IsConnected))]
        [Verb]
        public void Disconnect()
        {
            Owner.Disconnect(this);
        }

        [EnabledIf(nameof(IsDisconnected))]
        [Verb]
        public void FindRooms()
        {
            MoreAsync.FireAndForgetTask(Owner.FindRooms(this, CancellationToken.None));
        }

        [Browsable(true)]
        public bool IsConnected => Connection?.IsConnected ?? false;

        [Browsable(true)]
        [TemplateIgnore(true)]
        public bool IsReady { get; set; } = false;

        [Browsable(false)]
        public bool IsDisconnected => !IsConnected;

        [Browsable(true)]
        public long RTT => Connection?.RTT ?? 0;

        public int ActionPhaseRTT => Connection?.ActionPhaseRTT ?? 0;

        public int PingRetryCount => Connection?.PingRetryCount ?? 0;

        public int PingMaxRetries => Settings.PingMaxRetries;

        [Browsable(true)]
        public long LastServerTimeDelta => Connection?.LastServerTimeDelta ?? 0;

        /// <summary>
        /// Gives an empty string when there is no Connection, while CurrentTime below gives null in
        /// the same case.
        /// </summary>
        [Browsable(true)]
        public string ServerTime => Connection?.ServerTime.ToString() ?? "";

        [Browsable(true)]
        public string CurrentTime => Connection?.CurrentTime.ToString();

        [Browsable(true)]
        public int SimulateCheatDeltaTime
        {
            get { return Connection?.SimulateCheatDeltaTimeSeconds ?? 0; }
            // The setter has no null check, so it may only be used while a Connection exists.
            set { Connection.SimulateCheatDeltaTimeSeconds = value; }
        }

        /// <summary>
        /// Read through Owner on every access, so it follows any change to the owner's
        /// authentication component.
        /// </summary>
        private AuthenticationComponent Authentication
        {
            get { return Owner.Authentication; }
        }

        public static RoutedEvent<EventArgs> SettingsRestored = new RoutedEvent<EventArgs>();
        /// <summary>
        /// This nested type hides System.EventArgs inside ClientLink, so every bare EventArgs in
        /// this class means this type.
        /// </summary>
        public class EventArgs : RoutedEventArgs
        {
            public ClientLink ClientLink;

            public EventArgs(ClientLink clientLink)
            {
                this.ClientLink = clientLink;
            }
        }

        public static RoutedEvent<BannedFrom> UserBanned = new RoutedEvent<BannedFrom>();

        public static RoutedEvent<EventArgs> UpgradeRequired = new RoutedEvent<EventArgs>();

        /// <summary>
        /// Each part is pumped only if present, so this is safe to call before connecting and after
        /// Stop.
        /// </summary>
        public void Update()
        {
            Connection?.Update();
            LobbySocket?.Update();
            ControllerSocket?.Update();
        }

        public AnubisClientSocket ControllerSocket;

        public AnubisClientSocket LobbySocket;

        /// <summary>
        /// Room must already hold the controller host and port. GetRoomInfo fills these in once the
        /// game has started. Exceptions propagate to the caller. The finally block clears the field
        /// whether or not this succeeds, and the Connection keeps the socket it was given.
        /// </summary>
        public async Task ConnectToServer(CancellationToken ct)
        {
            try {
                ControllerSocket = new AnubisClientSocket(Authentication.Session);
                await ControllerSocket.Login(Room.ControllerHost, Room.ControllerPort, Settings.RoomUser, ct);
                ct.ThrowIfCancellationRequested();
                await ControllerSocket.SendAnubisRequest(LobbyApi.ConnectGame(Room.Id), ct);
                ct.ThrowIfCancellationRequested();
                CreateConnection();
            }
            finally {
                ControllerSocket = null;
            }
        }

        protected void CreateConnection()
        {
            // The handlers attached here are the same three that Stop detaches, so the two must
            // stay in step.
            Connection = new Connection(Owner, ControllerSocket, Authentication, Authentication.Session.Credential, 
                Authentication.FedId, Settings.ServerType, Settings);
            Connection.Session = Authentication.Session;
            Connection.StateChanged += Connection_StateChanged;
            Connection.DataReceived += Connection_DataReceived;
            Connection.ConnectionFailed += Connection_ConnectionFailed;
            Connection.StartPing(Settings.PingRecurringDelay, Settings.PingMaxRetries, Settings.PingSlowFrameThresholdMilliseconds);
        }

        /// <summary>
        /// Requires the Connection made by ConnectToServer. The opened channels are not kept here.
        /// Connected fires only after every enabled step completes. A ban is turned into the
        /// UserBanned routed event and swallowed. Control-request and socket errors are logged and
        /// swallowed by the filter, while everything else, cancellation included, propagates with
        /// its stack intact.
        /// </summary>
        public async Task Handshake(CancellationToken ct)
        {
            try {
                await Connection.DoHandshaking(ct);
                ct.ThrowIfCancellationRequested();

                if (Settings.EnableReliableChannel) {
                    var reliableIChannel = await Connection.OpenChannel(TransportProtocol.Reliable, ct);
                    ct.ThrowIfCancellationRequested();
                }
                if (Settings.EnableUnreliableChannel) {
                    var unreliableIChannel = await Connection.OpenChannel(TransportProtocol.Unreliable, ct);
                    ct.ThrowIfCancellationRequested();
                }
                this.Connected?.Invoke(this, null);
            }
            catch (UserBannedException ex) {
                Owner.World.RaiseEvent(UserBanned, ex.BanInfo);
            }
            catch (Exception x) when (ProcessHandshakeException(x, Id)) {
            }
        }

        private bool ProcessHandshakeException(Exception e, string Id)
        {
            // The exception is swallowed only when ErrorWhen reports true for one of the two
            // exception kinds.
            if (Log.ErrorWhen(e is IControlRequestException || e is System.Net.Sockets.SocketException,
                $"Connection to server failed after handshake for link to {Id}.", null, null, e))
                return true;
            // Cancellation is only logged here; returning false lets the filter reject it, so it
            // still propagates.
            Log.InfoWhen(e is OperationCanceledException, "Handshake cancelled");
            return false;
        }

        /// <summary>
        /// Handlers are detached before Close, so a Closed state raised while closing cannot call
        /// back into Stop through Connection_StateChanged. Disconnected fires only if a connection
        /// existed, but settings are restored on every call. LobbySocket is left as it is.
        /// </summary>
        public void Stop()
        {
            IsReady = false;
            if (this.Connection != null) {
                Connection.DataReceived -= Connection_DataReceived;
                Connection.ConnectionFailed -= Connection_ConnectionFailed;
                Connection.StateChanged -= Connection_StateChanged;
                Connection.Close();
                Connection = null;
                Disconnected?.Invoke(this, null);
            }
            RestoreSettings();
        }

        /// <summary>
        /// Returns -1 when not connected; otherwise it returns whatever Connection.Send reports.
        /// </summary>
        public int Send(ArraySegment<byte> segment, TransportProtocol transportProtocol)
        {
            if (IsConnected)
                return Connection.Send(segment, transportProtocol);
            return -1;
        }

        public int Send(List<ArraySegment<byte>> segments, TransportProtocol transportProtocol)
        {
            if (IsConnected)
                return Connection.Send(segments, transportProtocol);
            return -1;
        }

        /// <summary>
        /// Opens or closes the unreliable channel depending on given state.
        /// </summary>
        /// <param name="needUnreliableChannel">True if the channel must be open, false otherwise</param>
        /// <param name="ct">Cancellation token</param>
        public async Task ToggleUnreliableChannel(bool needUnreliableChannel, CancellationToken ct)
        {
            if (Connection != null)
                await Connection.ToggleUnreliableChannel(needUnreliableChannel, ct);
        }

        /// <summary>
        /// Replaces LobbySocket on every call. The lobby address comes from the federation lookup,
        /// and new Uri throws if that result is not an absolute URI. Room ends up null if the
        /// follow-up room lookup fails with a lobby request error.
        /// </summary>
        public async Task CreateRoom(CancellationToken ct)
        {
            LobbySocket = new AnubisClientSocket(Authentication.Session);
            var url = await Authentication.Session.Federation.LocateService(OnlineService.Lobby, Ixtarex.OnlinePlatform.Federation.Protocol.Unspecified, ct);
            ct.ThrowIfCancellationRequested();
            var uri = new Uri(url);
            await LobbySocket.Login(uri.Host, uri.Port, Settings.RoomUser, ct);
            ct.ThrowIfCancellationRequested();
            var response = await LobbySocket.SendAnubisRequest(LobbyApi.CreateRoom(Settings.ServerType, Settings.RoomInfo), ct);
            ct.ThrowIfCancellationRequested();
            string roomId = response["room_id"].ToString();
            this.Room = await GetRoomInfo(roomId, ct);
        }

        /// <summary>
        /// Needs LobbySocket and Room from CreateRoom or JoinRoom. Room is re-read afterwards so
        /// that, once the game has started, it carries the controller address ConnectToServer
        /// needs.
        /// </summary>
        public async Task LaunchGame(CancellationToken ct)
        {
            await LobbySocket.SendAnubisRequest(LobbyApi.LaunchGame(this.Room.Id), ct);
            ct.ThrowIfCancellationRequested();
            await GetRoomInfo(ct);
        }

        /// <summary>
        /// Unlike CreateRoom, this takes the lobby address and room id from Settings instead of a
        /// federation lookup.
        /// </summary>
        public async Task JoinRoom(CancellationToken ct)
        {
            // Connect to lobby:
            LobbySocket = new AnubisClientSocket(Authentication.Session);
            await LobbySocket.Login(Settings.LobbyHost, Settings.LobbyPort, Settings.RoomUser, ct);
            ct.ThrowIfCancellationRequested();

            // Send join req.
            await LobbySocket.SendAnubisRequest(LobbyApi.JoinRoom(Settings.RoomId), ct);
            ct.ThrowIfCancellationRequested();

            // Retrieve room information
            this.Room = await GetRoomInfo(Settings.RoomId, ct);
        }

        /// <summary>
        /// A null updateRoomInfo is passed on to LobbyApi.UpdateRoom unchanged.
        /// </summary>
        public async Task UpdateRoom(Dictionary<string,object> updateRoomInfo = null, CancellationToken ct = default)
        {
            await LobbySocket.SendAnubisRequest(LobbyApi.UpdateRoom(this.Room.Id, updateRoomInfo), ct);
            ct.ThrowIfCancellationRequested();
            await GetRoomInfo(ct);
        }

        public async Task UpdateUser(RoomUser user, CancellationToken ct)
        {
            await LobbySocket.SendAnubisRequest(LobbyApi.UpdateUser(this.Room.Id, user), ct);
            ct.ThrowIfCancellationRequested();
            await GetRoomInfo(ct);
        }

        /// <summary>
        /// Room is cleared only after the request succeeds, and LobbySocket stays open for later
        /// lobby calls.
        /// </summary>
        public async Task LeaveRoom(CancellationToken ct)
        {
            await LobbySocket.SendAnubisRequest(LobbyApi.LeaveRoom(this.Room.Id), ct);
            ct.ThrowIfCancellationRequested();
            Room = null;
        }

        /// <summary>
        /// Like LeaveRoom, this clears Room only after the request returns without cancellation.
        /// </summary>
        public async Task DeleteRoom(CancellationToken ct)
        {
            await LobbySocket.SendAnubisRequest(LobbyApi.DeleteRoom(this.Room.Id), ct);
            ct.ThrowIfCancellationRequested();
            Room = null;
        }

        /// <summary>
        /// When the room reports game_started, a second request fetches the game controller, and
        /// its host and TCP port are written into the room JSON before Room is built. Returns null
        /// on a lobby request error; any other exception propagates.
        /// </summary>
        public async Task<Room> GetRoomInfo(string roomId, CancellationToken ct)
        {
            try {
                var response = await LobbySocket.SendAnubisRequest(LobbyApi.GetRoomInfo(roomId), ct);
                ct.ThrowIfCancellationRequested();
                if (response["room"]["game_started"].ToObject<bool>()) {
                    var gameController = await LobbySocket.SendAnubisRequest(LobbyApi.GetGameController(roomId), ct);
                    ct.ThrowIfCancellationRequested();
                    response["room"]["controller_host"] = gameController["controller_host"];
                    response["room"]["controller_tcp_port"] = gameController["controller_tcp_port"];
                }
                return new Room(response["room"]);
            }
            catch (Exception x) when (x is IAnubisRequestException) {
                return null;
            }
        }

        /// <summary>
        /// Room must be non-null on entry. A failed lookup sets Room to null.
        /// </summary>
        public async Task GetRoomInfo(CancellationToken ct)
        {
            this.Room = await GetRoomInfo(Room.Id, ct);
        }

        /// <summary>
        /// Re-raised with this link as sender, so listeners never see the Connection itself.
        /// </summary>
        private void Connection_DataReceived(object sender, Connection.DataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }
        /// <summary>
        /// A Closed state from the connection runs Stop, which detaches handlers, raises
        /// Disconnected and restores settings.
        /// </summary>
        private void Connection_StateChanged(object connection, Connection.ConnectionState oldState,
            Connection.ConnectionState newState)
        {
            if (newState == Connection.ConnectionState.Closed)
            {
                Stop();
            }
        }

        /// <summary>
        /// Forwarded with this link as sender; no cleanup is done here.
        /// </summary>
        private void Connection_ConnectionFailed(object sender, Exception e)
        {
            ConnectionFailed?.Invoke(this, e);
        }
    }
}
