/*
 * Manages the client side of the network: a list of ClientLink objects, one of which is current,
 * plus a shared EnetSocket. On create it gives every link this component as owner, picks the
 * current link from DefaultServerId and applies command-line overrides. Each enabled update may
 * start one auto-connect and then updates every link and the socket. Connect authenticates for
 * online modes, gets a room according to the link's ClientMode, then ConnectToServer connects,
 * handshakes and hooks link events that keep CurrentClientLink and the Connected/Disconnected
 * events in step. Known network exceptions are turned into events and returned as results, while
 * others are rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Per-frame network work is gated by Enabled, which OnCreate sets only on a world whose
    /// IsServer is known and false.
    /// </summary>
    [Component("Network/Client", false)]
    public class ClientComponent : Component, IEnetSocketOwner, IFastAccess
    {
        /// <summary>
        /// Token table shared by all instances, mapping each member name to a number from 1 to 24.
        /// It is built lazily inside the synchronized GetFastToken.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokens;

        #region properties

        /// <summary>
        /// Writing this field directly, as fast-access token 1 does, skips the SocketDisposing
        /// subscription that the property setter manages.
        /// </summary>
        EnetSocket enetSocket;

        [Browsable(false)]
        public EnetSocket EnetSocket
        {
            get { return enetSocket; }
            // On a change, the SocketDisposing handler moves from the old socket to the new one,
            // so only the socket currently held can clear this property. Assigning the same
            // instance does nothing, which keeps the handler from being subscribed twice.
            set
            {
                if (enetSocket != value)
                {
                    if (enetSocket != null)
                    {
                        enetSocket.SocketDisposing -= EnetSocket_SocketDisposing;
                    }

                    enetSocket = value;

                    if (enetSocket != null)
                    {
                        enetSocket.SocketDisposing += EnetSocket_SocketDisposing;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the property here also unsubscribes this handler from the disposing socket
        /// through the setter.
        /// </summary>
        void EnetSocket_SocketDisposing()
        {
            EnetSocket = null;
        }

        public void CreateEnetSocket()
        {
            EnetSocket = new EnetSocket();
        }

        /// <summary>
        /// Close runs before Dispose. Setting null afterwards detaches the handler through the
        /// setter; if disposal already cleared the property, the setter sees no change and does
        /// nothing.
        /// </summary>
        public void DestroyEnetSocket()
        {
            if (EnetSocket != null)
            {
                EnetSocket.Close();
                EnetSocket.Dispose();
                EnetSocket = null;
            }
        }

        /// <summary>
        /// GetCurrentClientLinkAsync waits for a PropertyChanged named "CurrentClientLink", so
        /// changes meant to wake it must go through the property, not this field.
        /// </summary>
        ClientLink currentClientLink;
        [Category("Links")]
        public ClientLink CurrentClientLink
        {
            get => currentClientLink;
            protected set => NotifySet(ref currentClientLink, value);
        }

        /// <summary>
        /// Holds the configured links plus ephemeral ones added by ConnectLink. Because Disconnect
        /// can remove ephemeral links, loops that disconnect iterate over a ToArray copy.
        /// </summary>
        [Category("Links")]
        public List<ClientLink> Links { get; set; } = new List<ClientLink>();

        /// <summary>
        /// Gets round trip times, estimated from measurements since connection was made.
        /// </summary>
        public long RTT => CurrentClientLink?.RTT ?? 0;

        /// <summary>
        /// Like RTT, this falls back to 0 when no link is current.
        /// </summary>
        public int ActionPhaseRTT => CurrentClientLink?.ActionPhaseRTT ?? 0;

        /// <summary>
        /// ConnectToServer raises Connected when this count is exactly 1 after a connect, and
        /// Link_Disconnected raises Disconnected when it reaches 0.
        /// </summary>
        [Category("Links")]
        [Browsable(true)]
        public int ActiveConnectionCount => Links.Count(c => c.IsConnected);

        /// <summary>
        /// PauseCurrentLink checks CurrentClientLink for null before it reads this.
        /// </summary>
        public bool IsConnected => CurrentClientLink.IsConnected;

        [Choice("Server_Names")]
        [Category("Servers")]
        public string CurrentServerId
        {
            // The getter returns an empty string when no link is current. The setter takes the
            // first link whose Id matches, so an unknown id sets the current link to null.
            get => CurrentClientLink == null ? "" : CurrentClientLink.Id;
            set => CurrentClientLink = Links.FirstOrDefault(x => x.Id == value);
        }

        [Choice("Server_Names")]
        [Category("Servers")]
        public string DefaultServerId { get; set; }

        [Category("Servers")]
        [Browsable(true)]
        public bool AutoConnect { get; set; }

        /// <summary>
        /// DoAutoConnect sets this before it awaits, so OnUpdate starts only one auto-connect
        /// attempt, even if that attempt fails.
        /// </summary>
        [Browsable(false)]
        public bool AutoConnected { get; set; }

        [Browsable(true)]
        public AuthenticationComponent Authentication => World.Authentication;

        public int UpdateNetworkDelayDuringLoadingMS { get; set; } = 1000;

        public event EventHandler<Connection.DataReceivedEventArgs> DataReceived;
        public event EventHandler<ClientLink> LinkReady;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<Exception> ConnectionFailed;
        public event EventHandler<Exception> OnlineFailed;
        /// <summary>
        /// OnBeginConnectToServer raises this just before link.ConnectToServer, after the room is
        /// known and any previous link has been paused.
        /// </summary>
        public event Action<object, ClientLink> BeginConnectToServer;

        #endregion

        /// <summary>
        /// Returns Offline both when no link is current and when the link's mode is Undefined. For
        /// example, a link left at Undefined reports Offline, so OnUpdate never auto-connects it.
        /// </summary>
        public ClientMode CurrentClientMode
        {
            get
            {
                ClientMode clientMode = CurrentClientLink?.Settings.ClientMode ?? ClientMode.Offline;
                return clientMode == ClientMode.Undefined ? ClientMode.Offline : clientMode;
            }
        }

        #region Service subscription

        protected override void OnCreate()
        {
            base.OnCreate();

            // A null IsServer leaves the client disabled as well.
            Enabled = World.IsServer.HasValue && !World.IsServer.Value;

            // PostCreate must run before InitLinkSettings because it picks CurrentClientLink,
            // which the command-line overrides then write into. If DefaultServerId matches no
            // link, the overrides are skipped.
            PostCreate();
            InitLinkSettings();

            UpdateOnLoad = true;

            // OnDestroy removes this subscription.
            World.AppFocusGained += OnEnterForeground;
        }

        /// <summary>
        /// Overrides apply only to the current link. Undefined for the mode and null for the
        /// address or port mean the value was not given, and the link keeps its own setting.
        /// </summary>
        private void InitLinkSettings()
        {
            GameApplication.Arguments commandLineArgs = GameApplication.Instance.Args;

            if (CurrentClientLink == null)
            {
                return;
            }

            if (commandLineArgs.ClientMode != ClientMode.Undefined)
            {
                CurrentClientLink.Settings.ClientMode = commandLineArgs.ClientMode;
            }

            if (commandLineArgs.RemoteIp != null)
            {
                CurrentClientLink.Settings.ServerIp = commandLineArgs.RemoteIp;
            }
            if (commandLineArgs.Port != null)
            {
                // Port was checked for null just above, so this yields the port that was passed.
                CurrentClientLink.Settings.ServerPort = commandLineArgs.Port.GetValueOrDefault();
            }
            // The command line's settings are the ones a stopped link goes back to.
            CurrentClientLink?.SaveSettings();
        }

        /// <summary>
        /// Gives every link this component as owner and a saved settings baseline, then picks the
        /// current link by DefaultServerId, or null if none matches. Running it again resets
        /// CurrentClientLink the same way.
        /// </summary>
        public void PostCreate()
        {
            Links.ForEach(x =>
            {
                x.Owner = this;
                x.SaveSettings();
            });

            CurrentClientLink = Links.FirstOrDefault(x => x.Id == DefaultServerId);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            World.AppFocusGained -= OnEnterForeground;

            // A copy is iterated because Disconnect removes ephemeral links from Links.
            foreach (var link in Links.ToArray())
                Disconnect(link);

            DestroyEnetSocket();
        }

        #endregion

        /// <summary>
        /// An auto-connect starts only when the world is not loading, AutoConnect is on, no attempt
        /// has been made yet and the mode is not Offline. UpdateNetwork runs on every enabled frame
        /// either way.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (Enabled)
            {
                if (World.PlayMode != PlayMode.Loading && AutoConnect && !AutoConnected && CurrentClientMode != ClientMode.Offline)
                {
                    // Don't wait for to finish, as blocking now could cause a deadlock.
                    MoreAsync.FireAndForgetTask(DoAutoConnect(CancellationToken));
                }

                UpdateNetwork();
            }
        }

        /// <summary>
        /// Connect already turns known network exceptions into a result. This catch reports
        /// whatever else escapes, including cancellation, as ConnectionFailed for the current link.
        /// </summary>
        async Task DoAutoConnect(CancellationToken ct)
        {
            try
            {
                AutoConnected = true;
                await Connect(ct);
            }
            catch (Exception e)
            {
                OnConnectionError(CurrentClientLink, e);
            }
        }

        /// <summary>
        /// Each link is updated inside its own try, so a known network exception on one link is
        /// reported and the loop moves on. Any other exception stops the loop and the socket update
        /// for that frame. The socket is updated after all links.
        /// </summary>
        protected void UpdateNetwork()
        {
            foreach (ClientLink link in Links.ToArray())
            {
                try
                {
                    link.Update();
                }
                catch (Exception e)
                {
                    if (ShouldCatchException(e))
                    {
                        ProcessException(link, e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            EnetSocket?.Update();
        }

        /// <summary>
        /// GetRoom calls this only when the link has no RoomUser yet. It builds the user from the
        /// current authentication session's credential and FedId.
        /// </summary>
        protected virtual RoomUser MakeRoomUser()
        {
            return new RoomUser(Authentication.Session.Credential, Authentication.FedId);
        }

        /// <summary>
        /// Sends over the current link. The returned count is whatever that link's Send reports.
        /// </summary>
        public int Send(ArraySegment<byte> segment, TransportProtocol transportProtocol)
        {
            return CurrentClientLink.Send(segment, transportProtocol);
        }

        public int Send(List<ArraySegment<byte>> segments, TransportProtocol transportProtocol)
        {
            return CurrentClientLink.Send(segments, transportProtocol);
        }

        /// <summary>
        /// Does the same teardown as OnDestroy but keeps the focus subscription, so the component
        /// stays usable afterwards.
        /// </summary>
        public virtual void DisconnectFromServers()
        {
            foreach (var link in Links.ToArray())
                Disconnect(link);

            DestroyEnetSocket();
        }

        /// <summary>
        /// Undefined marks a mode that was not set, and CurrentClientMode reads it as Offline.
        /// GetRoom has no case for Undefined, Alpha, BuildMachine or Tunneling, so a link in one of
        /// these modes throws ConnectionException there.
        /// </summary>
        public enum ClientMode
        {
            Undefined,
            Offline,
            QuickLaunch,
            Automatch,
            Embedded,
            Remote,
            Alpha,
            BuildMachine,
            Tunneling,
            SSH,
            CreateRoom,
            JoinRoom,
            Reconnect,
        }

        /// <summary>
        /// Order: all links are disconnected and the socket is destroyed, then authentication is
        /// dropped, then Connect runs on whatever link is current after those removals.
        /// </summary>
        public async Task<ResultWithException> Reconnect(CancellationToken ct)
        {
            DisconnectFromServers();
            Authentication.Disconnect();
            return await Connect(ct);
        }

        /// <summary>
        /// A link that is not yet listed is added and marked Ephemeral, so a later Disconnect
        /// removes it from Links again.
        /// </summary>
        public void ConnectLink(ClientLink link)
        {
            if (CurrentClientMode == ClientMode.Offline)
            {
                // Update templates before creating Scene Components
                // (Templatize could change the 'Enabled' property of some scenecomponents)
                World.SceneComponents.Template.ApplyTo(World.SceneComponents);

                // This runs only when the current mode is Offline, so the client is enabled before
                // the link connects.
                World.Client.Enabled = true;
            }

            if (!Links.Contains(link))
            {
                Links.Add(link);
                link.Ephemeral = true;
            }
            link.Connect();
        }

        /// <summary>
        /// Tells DetermineCurrentClientLinkConnected whether it is choosing a link after a connect
        /// or after a disconnect.
        /// </summary>
        protected enum LinkEvent { Connected, Disconnected }

        #region events
        protected virtual void OnDisconnected()
        {
            Disconnected?.Invoke(this, null);
        }

        /// <summary>
        /// Overrides receive the failing link; the base event carries only the exception.
        /// </summary>
        protected virtual void OnConnectionError(ClientLink link, Exception e)
        {
            ConnectionFailed?.Invoke(this, e);
        }

        protected virtual void OnOnlineError(Exception e)
        {
            // Forwards to the two-argument overload with no link.
            OnOnlineError(e, null);
        }

        protected virtual void OnOnlineError(Exception e, ClientLink link)
        {
            OnlineFailed?.Invoke(this, e);
        }

        protected virtual void OnConnected()
        {
            Connected?.Invoke(this, null);
        }

        /// <summary>
        /// Returns false when there is no link or the link is not connected, and true at once for
        /// an Offline link. Otherwise it sends a lifesign check and waits. Any control message on
        /// the connection yields true, the link disconnecting yields false, and cancellation
        /// throws.
        /// </summary>
        private async Task<bool> WaitForLifesign(CancellationToken ct)
        {
            var link = CurrentClientLink;
            if (link == null)
            {
                return false;
            }
            if (link.Settings.ClientMode == ClientMode.Offline)
            {
                return true;
            }
            if (!link.IsConnected)
            {
                return false;
            }

            // Both handlers use TrySetResult, so the first event decides the result and later
            // events are ignored.
            var tcs = new TaskCompletionSource<bool>();
            var connection = World.Client.CurrentClientLink.Connection;

            void errorFunc(object sender, EventArgs args)
            {
                tcs.TrySetResult(false);
            }

            void lifesignFunc(object sender, JObject reply)
            {
                tcs.TrySetResult(true);
            }

            try
            {
                // The handlers are attached before CheckLifesign starts, so a reply that arrives
                // immediately is not lost.
                connection.ControlMessageReceived += lifesignFunc;
                link.Disconnected += errorFunc;

                MoreAsync.FireAndForgetTask(connection.CheckLifesign(ct));

                // The registration cancels the task so the await ends on cancellation. The
                // following check covers a result that arrived just as the token was cancelled.
                using (ct.Register(() => tcs.TrySetCanceled()))
                {
                    await tcs.Task;
                    ct.ThrowIfCancellationRequested();
                    return tcs.Task.Result;
                }
            }
            finally
            {
                // The handlers are detached on every exit path, including cancellation.
                link.Disconnected -= errorFunc;
                connection.ControlMessageReceived -= lifesignFunc;
            }
        }

        /// <summary>
        /// Returns the current link as soon as it answers a lifesign. Otherwise it waits either for
        /// the original link to raise Connected, which returns the link current at that time, or
        /// for CurrentClientLink to change. After a change it calls itself again to test the new
        /// link. This repeats until some link responds or the token is cancelled.
        /// </summary>
        public async Task<ClientLink> GetCurrentClientLinkAsync(CancellationToken ct)
        {
            if (await WaitForLifesign(ct))
            {
                return CurrentClientLink;
            }

            var tcs = new TaskCompletionSource<ClientLink>();
            var originalLink = currentClientLink;

            void LinkHandler(Component obj, string name)
            {
                if (name == "CurrentClientLink")
                {
                    // Null here means "the current link changed, check again", not a final result.
                    tcs.TrySetResult(null);
                }
            }

            void ConnectedHandler(object obj, EventArgs evt)
            {
                tcs.TrySetResult(CurrentClientLink);
            }

            // If currentClientLink is null here, only the change of the current link is awaited,
            // since WaitForLifesign returned false without a link.
            if (originalLink != null)
                originalLink.Connected += ConnectedHandler;
            PropertyChanged += LinkHandler;

            try
            {
                using (ct.Register(() => tcs.TrySetCanceled()))
                {
                    var result = await tcs.Task;
                    ct.ThrowIfCancellationRequested();

                    // Only a null result, meaning the link changed, leads to the recursive check.
                    return result ?? (await GetCurrentClientLinkAsync(ct));
                }
            }
            finally
            {
                if (originalLink != null)
                    originalLink.Connected -= ConnectedHandler;
                PropertyChanged -= LinkHandler;
            }
        }

        #endregion

        /// <summary>
        /// Links not in the list are ignored. The link is stopped, then this component's handlers
        /// are removed from it. Only ephemeral links leave the list. If the removed link was
        /// current, the DefaultServerId link becomes current, or null if none matches. A
        /// non-ephemeral link stays in Links and stays current.
        /// </summary>
        public void Disconnect(ClientLink link)
        {
            if (Links.Contains(link))
            {
                link.Stop();

                link.Disconnected -= Link_Disconnected;
                link.DataReceived -= Link_DataReceived;
                link.ConnectionFailed -= Link_ConnectionFailed;

                if (link.Ephemeral && Links.Contains(link))
                {
                    Links.Remove(link);
                    if (CurrentClientLink == link)
                    {
                        CurrentClientLink = DetermineCurrentClientLinkConnected(link, LinkEvent.Disconnected);
                    }
                }
            }
        }

        /// <summary>
        /// Connects whichever link is current at the time of the call.
        /// </summary>
        public async Task<ResultWithException> Connect(CancellationToken ct) => await Connect(CurrentClientLink, ct);

        public virtual Task<ResultWithException> CloseConnection(ClientLink link, CancellationToken ct)
        {
            return CloseConnection(link, new JObject(), ct);
        }

        /// <summary>
        /// Asks the connection to close with the given request when a connection exists, then
        /// always runs the local Disconnect. If CloseAsync throws, Disconnect is skipped and the
        /// caught exception becomes the result.
        /// </summary>
        public virtual async Task<ResultWithException> CloseConnection(ClientLink link, JObject request, CancellationToken ct)
        {
            try
            {
                if (link.Connection != null)
                {
                    await link.Connection.CloseAsync(request, ct);
                }
                Disconnect(link);

                return true;
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    return ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Cancellation is checked first, so it is always rethrown even if the exception also
        /// implements one of the listed types. Only the six listed kinds are caught.
        /// </summary>
        protected bool ShouldCatchException(Exception e)
        {
            return
                !(e is OperationCanceledException) &&
                (
                    e is IControlRequestException ||
                    e is RemoteRequestException ||
                    e is SocketException ||
                    e is IOnlineRequestException ||
                    e is IAnubisRequestException ||
                    e is ConnectionException
                );
        }

        /// <summary>
        /// Sends connection-level exceptions to ConnectionFailed and online or service exceptions
        /// to OnlineFailed. The banned and upgrade branches are reached only for exceptions of none
        /// of those kinds, such as a failed ping result that PingOnce passes here without
        /// ShouldCatchException. The exception itself is always returned as the result.
        /// </summary>
        protected ResultWithException ProcessException(ClientLink link, Exception e)
        {
            if (e is IControlRequestException || e is RemoteRequestException || e is SocketException || e is ConnectionException)
            {
                OnConnectionError(link, e);
            }
            else if (e is IOnlineRequestException || e is IAnubisRequestException)
            {
                OnOnlineError(e, link);
            }
            else if (e is UserBannedException)
            {
                World.RaiseEvent(ClientLink.UserBanned, ((UserBannedException)e).BanInfo);
            }
            else if (e is UpgradeRequiredException)
            {
                World.RaiseEvent(ClientLink.UpgradeRequired, new ClientLink.EventArgs(link));
            }

            return e;
        }

        public virtual Task<ResultWithException> ResumeServer(ClientLink link, CancellationToken ct)
        {
            return ResumeServer(link, new JObject(), ct);
        }

        /// <summary>
        /// Returns true without sending anything when the link has no connection.
        /// </summary>
        public virtual async Task<ResultWithException> ResumeServer(ClientLink link, JObject request, CancellationToken ct)
        {
            try
            {
                if (link.Connection != null)
                {
                    await link.Connection.Resume(request, ct);
                }

                return true;
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    return ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        public Task<ResultWithException> PauseServer(ClientLink link, CancellationToken ct)
        {
            return PauseServer(link, new JObject(), ct);
        }

        /// <summary>
        /// Wraps PauseServerInternal. PauseCurrentLink calls the same method directly, so
        /// overriding PauseServerInternal changes both paths.
        /// </summary>
        public async Task<ResultWithException> PauseServer(ClientLink link, JObject request, CancellationToken ct)
        {
            try
            {
                await PauseServerInternal(link, request, ct);
                return true;
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    return ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        protected virtual async Task PauseServerInternal(ClientLink link, JObject request, CancellationToken ct)
        {
            if (link.Connection != null)
            {
                await link.Connection.Pause(request, ct);
            }
        }

        /// <summary>
        /// Authentication runs only for online modes. A failed authentication result is thrown so
        /// that it goes through the same catch as other errors. The room from GetRoom is stored on
        /// the link before connecting. Cancellation seen between steps returns false, but
        /// cancellation thrown inside a step is rethrown by the catch filter.
        /// </summary>
        public virtual async Task<ResultWithException> Connect(ClientLink link, CancellationToken ct)
        {
            try
            {
                if (link.Settings.ClientMode.IsOnlineMode()) //Do the authentication only if Online
                {
                    var error = await Authentication.Connect(ct);
                    if (!error)
                    {
                        throw error.Exception;
                    }
                }

                // A null port makes Remote mode use the port from the link's settings.
                link.Room = await GetRoom(link, null, ct);

                if (ct.IsCancellationRequested)
                {
                    return false;
                }

                await ConnectToServer(link, ct);

                if (ct.IsCancellationRequested)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    return ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The connection checked and passed to matchmaking belongs to the current link, while the
        /// room is stored on the given link.
        /// </summary>
        public virtual async Task Automatch(ClientLink link, CancellationToken ct)
        {
            if (CurrentClientLink.Connection == null)
            {
                throw new ConnectionException($"Cannot get room for client mode {link.Settings.ClientMode} because a valid connection is needed.");
            }

            link.Room = await World.Matchmaking.Automatch(CurrentClientLink.Connection, ct);
        }

        /// <summary>
        /// GetRoom still launches the game afterwards if the room reports that it has not started.
        /// </summary>
        public virtual async Task CreateRoom(ClientLink link, CancellationToken ct)
        {
            await link.CreateRoom(ct);

            ct.ThrowIfCancellationRequested();

            if (link.Settings.AutoLaunchGame)
            {
                await link.LaunchGame(ct);
            }
        }

        public virtual async Task JoinRoom(ClientLink link, CancellationToken ct)
        {
            await link.JoinRoom(ct);
        }

        public virtual async Task LeaveRoom(ClientLink link, CancellationToken ct)
        {
            await link.LeaveRoom(ct);
        }

        public virtual async Task DeleteRoom(ClientLink link, CancellationToken ct)
        {
            await link.DeleteRoom(ct);
        }

        public virtual async Task UpdateRoom(ClientLink link, Dictionary<string, object> updateRoomInfo = null, CancellationToken ct = default(CancellationToken))
        {
            // CancellationToken.None equals default, so passing it explicitly also gets the
            // component's token instead.
            if (ct == default(CancellationToken))
                ct = CancellationToken;

            await link.UpdateRoom(updateRoomInfo, ct);
        }

        public virtual async Task UpdateUser(ClientLink link, RoomUser user, CancellationToken ct)
        {
            await link.UpdateUser(user, ct);
        }

        public virtual async Task GetRoomInfo(ClientLink link, CancellationToken ct)
        {
            await link.GetRoomInfo(ct);
        }

        public virtual async Task FindRooms(ClientLink link, CancellationToken ct)
        {
            // The filter value is the current tick count, so the filter set differs on every call.
            // It uses NotEqual, so rooms are not actually narrowed by it.
            link.Settings.FindRoomFilters["randomPseudoFilter"] = new RoomFilter(DateTime.Now.Ticks.ToString(), RoomFilter.OperatorEnum.NotEqual);
            var rooms = await Authentication.Session.GetService<MatchmakerService>().FindRooms(link.Settings.ServerType, link.Settings.FindRoomFilters, link.Settings.FindRoomLimit, ct);
            // The result is stored on the link only if the search was not cancelled.
            ct.ThrowIfCancellationRequested();
            link.AvailableRooms = rooms;
        }

        /// <summary>
        /// Also subscribes to StateChanged, so the control-message handler added in Handshaking is
        /// removed once the connection closes.
        /// </summary>
        protected virtual void OnLinkConnected(ClientLink link)
        {
            link.IsReady = true;
            LinkReady?.Invoke(this, link);

            if (link.Connection != null)
            {
                link.Connection.StateChanged += Connection_StateChanged;
            }
        }

        public async Task<Room> GetRoom(ClientLink link, int? port, CancellationToken ct)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The RoomUser is filled in once and kept on the link settings for later calls.
                if (link.Settings.RoomUser == null)
                {
                    link.Settings.RoomUser = MakeRoomUser();
                }

                switch (link.Settings.ClientMode)
                {
                    case ClientMode.Offline:
                        return null;

                    case ClientMode.CreateRoom:
                        // An existing room is reused. Whether the room was created or reused, it
                        // is launched here if it has not started.
                        if (link.Room == null)
                        {
                            await CreateRoom(link, ct);
                            ct.ThrowIfCancellationRequested();
                        }

                        if (!link.Room.GameStarted)
                        {
                            await link.LaunchGame(ct);
                            ct.ThrowIfCancellationRequested();
                        }

                        return link.Room;

                    case ClientMode.JoinRoom:
                        if (link.Room == null)
                        {
                            await JoinRoom(link, ct);
                            ct.ThrowIfCancellationRequested();
                        }
                        return link.Room;

                    // Unlike JoinRoom mode, this joins again even when the link already has a
                    // room.
                    case ClientMode.Reconnect:
                        await JoinRoom(link, ct);
                        ct.ThrowIfCancellationRequested();
                        return link.Room;

                    case ClientMode.SSH:
                        return null;

                    case ClientMode.Embedded:
                        {
                            // Each call creates a new embedded room and starts the server scene
                            // for the current level path.
                            var room = new EmbeddedRoom(link);
                            await room.StartServerScene(World.CurrentLevelPath, ct);
                            ct.ThrowIfCancellationRequested();
                            return room;
                        }

                    case ClientMode.QuickLaunch:
                        return await Authentication.Session.GetService<MatchmakerService>().QuickLaunch(link.Settings.ServerType, ct);

                    case ClientMode.Automatch:
                        // A room the link already has is reused.
                        if (link.Room == null)
                        {
                            await Automatch(link, ct);
                        }
                        return link.Room;

                    case ClientMode.Remote:
                        // With a null port and a ServerPort of 7777, the room uses ServerIp:7777
                        // and is named "Remote-7777".
                        return new Room(link.Settings.ServerIp, port ?? link.Settings.ServerPort, string.Format("{0}-{1}", link.Settings.ClientMode, port ?? link.Settings.ServerPort), "", link.Settings.RoomUser);

                    default:
                        throw new ConnectionException($"Cannot get room for client mode {link.Settings.ClientMode}");
                }
            }
            finally
            {
            }
        }

        protected virtual void OnBeginConnectToServer(ClientLink link)
        {
            BeginConnectToServer?.Invoke(this, link);
        }

        protected virtual Task Handshaking(ClientLink link, CancellationToken ct)
        {
            // The handler is attached before the handshake, so control messages sent during it are
            // seen. Connection_StateChanged removes it when the connection closes.
            link.Connection.ControlMessageReceived += ControlMessageReceived;
            return link.Handshake(ct);
        }

        private void ControlMessageReceived(object sender, JObject message)
        {
            // The type name is parsed ignoring case. A message without "messageType" or "action",
            // or with an unknown type name, makes this throw inside the event handler.
            Connection.MessageType messageType = (Connection.MessageType)Enum.Parse(typeof(Connection.MessageType), message["messageType"].ToString(), true);
            ControlMessageReceived(sender, message, messageType, message["action"].ToString());
        }

        /// <summary>
        /// Extension point for subclasses; the base version does nothing.
        /// </summary>
        protected virtual void ControlMessageReceived(object sender, JObject message, Connection.MessageType messageType, string requestName)
        {
        }

        private void Connection_StateChanged(object sender, Connection.ConnectionState oldState, Connection.ConnectionState newState)
        {
            var connection = sender as Connection;

            // Only the Closed state detaches the handlers. Other state changes leave them in
            // place.
            if (newState == Connection.ConnectionState.Closed)
            {
                connection.ControlMessageReceived -= ControlMessageReceived;
                connection.StateChanged -= Connection_StateChanged;
            }
        }

        /// <summary>
        /// In Offline mode, the previous link is paused and this link becomes current, with no
        /// connection or events. Any other mode needs a valid room. Reconnect mode skips the pause.
        /// After that the steps run in order: connect, open an anonymous session, an optional
        /// receipt check, attach handlers, handshake, make the link current, OnLinkConnected, and
        /// Connected for the first active link.
        /// </summary>
        public async Task ConnectToServer(ClientLink link, CancellationToken ct)
        {
            if (link.Settings.ClientMode == ClientMode.Offline)
            {
                await PauseCurrentLink(link, ct);
                CurrentClientLink = link;
                return;
            }

            if (link.Room == null || !link.Room.IsValid)
            {
                throw new ConnectionException("Failed to obtain a valid room");
            }

            if (link.Settings.ClientMode != ClientMode.Reconnect)
            {
                await PauseCurrentLink(link, ct);
                ct.ThrowIfCancellationRequested();
            }

            OnBeginConnectToServer(link);

            Stopwatch stopwatch = Stopwatch.StartNew();
            await link.ConnectToServer(ct);
            ct.ThrowIfCancellationRequested();

            await Authentication.OpenAnonymousSession(ct);
            ct.ThrowIfCancellationRequested();

            if (GameApplication.Instance.Args.PerformIapCheck)
            {
                await IapStoreComponent.CheckAppReceipt(Authentication.Session, ct);
                ct.ThrowIfCancellationRequested();
            }

            // The failure and disconnect handlers are attached before the handshake so a drop
            // during it is reported. Data is forwarded only after the handshake completes.
            link.ConnectionFailed += Link_ConnectionFailed;
            link.Disconnected += Link_Disconnected;

            Stopwatch stopwatch2 = Stopwatch.StartNew();

            await Handshaking(link, ct);
            ct.ThrowIfCancellationRequested();

            link.DataReceived += Link_DataReceived;

            CurrentClientLink = DetermineCurrentClientLinkConnected(link, LinkEvent.Connected);

            OnLinkConnected(link);

            // If a second link connects while the first is still connected, the count is 2 and
            // Connected is not raised again.
            if (ActiveConnectionCount == 1)
            {
                OnConnected();
            }
        }

        /// <summary>
        /// After a connect the new link always becomes current. After a disconnect the
        /// DefaultServerId link is chosen, which can be the link that just dropped or null.
        /// </summary>
        protected virtual ClientLink DetermineCurrentClientLinkConnected(ClientLink link, LinkEvent linkEvent)
        {
            if (linkEvent == LinkEvent.Connected)
            {
                return link;
            }
            else
            {
                return Links.FirstOrDefault(x => x.Id == DefaultServerId);
            }
        }

        /// <summary>
        /// Pauses the previously current link only when it exists, is connected and is not the link
        /// being connected. Caught errors are reported against the new link and swallowed, so the
        /// connect goes on.
        /// </summary>
        async Task PauseCurrentLink(ClientLink link, CancellationToken ct)
        {
            try
            {
                if (CurrentClientLink != null && IsConnected && CurrentClientLink != link)
                {
                    Stopwatch stopwatch2 = Stopwatch.StartNew();
                    await PauseServerInternal(CurrentClientLink, new JObject(), ct);
                }
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        protected void Link_Disconnected(object link, EventArgs e)
        {
            // The DefaultServerId link becomes current even when the link that dropped was not the
            // current one.
            CurrentClientLink = DetermineCurrentClientLinkConnected(link as ClientLink, LinkEvent.Disconnected);

            if (ActiveConnectionCount == 0)
            {
                OnDisconnected();
            }
        }

        protected void Link_DataReceived(object sender, Connection.DataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }

        protected void Link_ConnectionFailed(object sender, Exception e)
        {
            OnConnectionError(sender as ClientLink, e);
        }

        /// <summary>
        /// Each link gets a fire-and-forget ping inside the application context scope. PingOnce
        /// skips links that are not connected.
        /// </summary>
        protected void OnEnterForeground()
        {
            foreach (ClientLink link in Links.ToArray())
            {
                using (GameApplication.Instance.Context.Scope())
                {
                    MoreAsync.FireAndForgetTask(PingOnce(link, CancellationToken));
                }
            }
        }

        /// <summary>
        /// Links with no open connection count as success. A failed ping result goes to
        /// ProcessException directly, and thrown exceptions pass through the usual filter.
        /// </summary>
        protected async Task<ResultWithException> PingOnce(ClientLink link, CancellationToken ct)
        {
            try
            {
                if (link?.Connection != null && link.Connection.IsConnected)
                {
                    var result = await link.Connection.PingOnce(ct);
                    if (!result)
                    {
                        return ProcessException(link, result.Exception);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                if (ShouldCatchException(e))
                {
                    return ProcessException(link, e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Supplies the choices for the two server-id properties. Dictionary.Add throws on a
        /// repeated key, so link Ids must be unique.
        /// </summary>
        [TemplateIgnore(true)]
        public Dictionary<string, string> Server_Names
        {
            get
            {
                var values = new Dictionary<string, string>();
                Links.ForEach(x => { values.Add(x.Id, x.Id); });
                return values;
            }
        }

        /// <summary>
        /// A non-zero level is forwarded to the base with one level removed. Tokens for read-only
        /// members (13–16, 21, 23, 24) are ignored. Tokens 1 and 2 write the backing fields and
        /// skip the socket subscription and change notification, while 11 and 12 go through the
        /// properties. Tokens 3–9 replace the whole event delegate.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else switch (token)
            {
                case 13:
                case 14:
                case 15:
                case 16:
                case 21:
                case 23:
                case 24:
                    break;
                case 1:
                    enetSocket = (EnetSocket)value;
                    break;
                case 2:
                    currentClientLink = (ClientLink)value;
                    break;
                case 3:
                    DataReceived = (EventHandler<Connection.DataReceivedEventArgs>)value;
                    break;
                case 4:
                    LinkReady = (EventHandler<ClientLink>)value;
                    break;
                case 5:
                    Connected = (EventHandler)value;
                    break;
                case 6:
                    Disconnected = (EventHandler)value;
                    break;
                case 7:
                    ConnectionFailed = (EventHandler<Exception>)value;
                    break;
                case 8:
                    OnlineFailed = (EventHandler<Exception>)value;
                    break;
                case 9:
                    BeginConnectToServer = (Action<object, ClientLink>)value;
                    break;
                case 10:
                    Links = (List<ClientLink>)value;
                    break;
                case 11:
                    EnetSocket = (EnetSocket)value;
                    break;
                case 12:
                    CurrentClientLink = (ClientLink)value;
                    break;
                case 17:
                    CurrentServerId = (string)value;
                    break;
                case 18:
                    DefaultServerId = (string)value;
                    break;
                case 19:
                    AutoConnect = (bool)value;
                    break;
                case 20:
                    AutoConnected = (bool)value;
                    break;
                case 22:
                    UpdateNetworkDelayDuringLoadingMS = (int)value;
                    break;
                default:
                    throw new FastAccessException(token);
            }
        }

        /// <summary>
        /// Uses the same numbering as SetFastValue. Read-only members can be read here. An unknown
        /// token at level 0 throws FastAccessException.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level)
        {
            return level != 0 ? base.GetFastValue(token, level - 1) : token switch
            {
                1 => (object)enetSocket,
                2 => currentClientLink,
                3 => DataReceived,
                4 => LinkReady,
                5 => Connected,
                6 => Disconnected,
                7 => ConnectionFailed,
                8 => OnlineFailed,
                9 => BeginConnectToServer,
                10 => Links,
                11 => EnetSocket,
                12 => CurrentClientLink,
                13 => RTT,
                14 => ActionPhaseRTT,
                15 => ActiveConnectionCount,
                16 => IsConnected,
                17 => CurrentServerId,
                18 => DefaultServerId,
                19 => AutoConnect,
                20 => AutoConnected,
                21 => Authentication,
                22 => UpdateNetworkDelayDuringLoadingMS,
                23 => CurrentClientMode,
                24 => Server_Names,
                _ => throw new FastAccessException(token),
            };
        }

        /// <summary>
        /// The lock makes sure the shared table is built only once even when several threads call
        /// this at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens is null)
            {
                fastTokens = new Dictionary<FastTokenKey, int>(24)
                {
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", "enetSocket")] = 1,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", "currentClientLink")] = 2,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(DataReceived))] = 3,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(LinkReady))] = 4,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(Connected))] = 5,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(Disconnected))] = 6,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(ConnectionFailed))] = 7,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(OnlineFailed))] = 8,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(BeginConnectToServer))] = 9,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(Links))] = 10,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(EnetSocket))] = 11,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(CurrentClientLink))] = 12,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(RTT))] = 13,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(ActionPhaseRTT))] = 14,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(ActiveConnectionCount))] = 15,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(IsConnected))] = 16,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(CurrentServerId))] = 17,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(DefaultServerId))] = 18,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(AutoConnect))] = 19,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(AutoConnected))] = 20,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(Authentication))] = 21,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(UpdateNetworkDelayDuringLoadingMS))] = 22,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(CurrentClientMode))] = 23,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ClientComponent", nameof(Server_Names))] = 24,
                };
            }

            // A found id carries the level in its bits from 24 upward. For example, Links at level
            // 0 gives 10, and CurrentClientLink at level 1 gives 12 | (1 << 24) = 16777228. Names
            // not in the table go to Component.GetFastToken with the level raised by one.
            return fastTokens.TryGetValue(fastTokenKey, out int id) ? (id |= (level << 24)) : Component.GetFastToken(fastTokenKey, level + 1);
        }
    }
}
