/*
 * Runs the server side of a world's networking: it keeps the list of client connections, ticks
 * them with the ENet socket, the embedded TCP listener and temporary lobby sockets from
 * UpdateNetwork, and answers control requests such as pause, resume, close, automatch and
 * handshake. Clients reach AddClient either from outside or through the embedded listener and
 * ServerManager. AddConnection and RemoveConnection are the only paths that change Connections,
 * and they keep handler registration paired with it. When the last connection leaves, a grace
 * timer disposes the world unless a new connection cancels it first. The matchmaking helpers open
 * a short-lived lobby socket per request to read or update the world's Room.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Ixtarex.OnlinePlatform;
using Lobby = Ixtarex.OnlinePlatform.Lobby;

namespace Ixtarex.Engine
{
    [Component("Network/Server", false)]
    public class ServerComponent : Component, IEnetSocketOwner
    {
		/// <summary>
		/// Setting a different socket moves the SocketDisposing subscription from the old socket to
		/// the new one, so only the current socket can clear the field; assigning the same instance
		/// does nothing.
		/// </summary>
		public EnetSocket? EnetSocket
        {
            set {
                if (this.enetSocket!= value)
                {
                    if(this.enetSocket != null)
                    {
                        this.enetSocket.SocketDisposing -= this.EnetSocket_SocketDisposing;
                    }
                    this.enetSocket = value;
                    if (this.enetSocket != null)
                    {
                        this.enetSocket.SocketDisposing += this.EnetSocket_SocketDisposing;
                    }
                }
            }
            get {
                return this.enetSocket;
            }
        }

        /// <summary>
        /// Runs when the socket disposes itself, so the component stops holding and updating a
        /// socket that is already gone.
        /// </summary>
        private void EnetSocket_SocketDisposing()
        {
            this.enetSocket = null;
        }

        /// <summary>
        /// Counts every listed connection whatever its state, while ConnectedClientCount counts
        /// only opened ones.
        /// </summary>
        public bool IsConnected => this.Connections.Count != 0;
        public bool IsPaused { get; private set; }
        public int NetworkUpdateIntervalDuringLoadingMS { get; set; } = 1000;
        /// <summary>
        /// Seconds OnEmptyConnections waits before DestroyEmptyWorldAfterDelay disposes a world
        /// with no connections.
        /// </summary>
        public int EmptyConnectionsGracePeriodInSeconds => 10;
        public TcpListener? EmbeddedServer => this.embeddedServer;
        public Connections Connections = new Connections();
        public int ConnectedClientCount => this.Connections.OpenedConnectionCount;
		public string? ServerType { 
			get => this.serverType; 
			set => this.NotifySet ( ref this.serverType, value );
		}

        /// <summary>
        /// While true, UpdateNetwork skips all network work; the setter records when the state
        /// began, or resets the time to default when cleared.
        /// </summary>
        public bool SimulateDisconnectionState
        {
            get => this.simulateDisconnectionState;
            set
            {
                simulateDisconnectionState = value;
                this.SimulateDisconnectionStartTime = value ? DateTime.UtcNow : default;
            }
        }
        /// <summary>
        /// Milliseconds after which UpdateNetwork clears a simulated disconnection by itself.
        /// </summary>
        public int SimulateDisconnectionTimeout { get; set; } = 10000;
        public int KeepAliveMaxRetries = 100;
        /// <summary>
        /// Ping interval handed to each new connection in AddConnection: 120000 ms in the editor,
        /// otherwise 4000 ms by default. It is read when the connection is added, so later changes
        /// affect only new connections.
        /// </summary>
        public int KeepAliveRecurrentDelay 
        { 
            get => MainLoop.IsEditor ? this.KeepAliveRecurrentDelayMillisecondsEditor : this.KeepAliveRecurrentDelayMilliseconds; 
        }
        public int KeepAliveRecurrentDelayMilliseconds { get; set; } = 4000;
        public int KeepAliveRecurrentDelayMillisecondsEditor { get; set; } = 120000;
        public int KeepAliveSlowFrameThresholdMilliseconds = 4000;
        public bool KeepAliveIgnoreTimeout { get; set; } = true;
        public int UpdateLobbyDelayMilliseconds { get; set; } = 100;

        public event EventHandler<Connection.DataReceivedEventArgs>? DataReceived;
        public event EventHandler<Connection>? ConnectionOpened;
        public event EventHandler<Connection>? ConnectionClosed;
        public event EventHandler<Connection>? ClosingConnection;
        public event EventHandler<Connection>? PausingServer;
        public event EventHandler<Connection>? ResumingServer;

        public Room? Room { get; set; } = null;

        private EnetSocket? enetSocket;
        /// <summary>
        /// Set while a grace-period countdown is running; AddConnection cancels it so a client
        /// arriving within the grace period keeps the world alive.
        /// </summary>
        private CancellationTokenSource? destroyEmptyWorldCancellationTokenSource;
        protected System.Net.Sockets.TcpListener? embeddedServer;
        protected List<ISocket> pendingSockets = new List<ISocket>();
        /// <summary>
        /// Temporary sockets opened by GetRoomInfo and UpdateRoom; they are listed here so
        /// UpdateLobbySockets can tick them until PopLobbySocket closes them.
        /// </summary>
        private List<AnubisClientSocket> lobbySockets = new List<AnubisClientSocket>();

        private string? serverType;
        private bool simulateDisconnectionState;
        private DateTime SimulateDisconnectionStartTime;

        public void CreateEnetSocket()
        {
            this.EnetSocket = new EnetSocket();
        }

        /// <summary>
        /// Closes the socket before disposing it and then drops the reference.
        /// </summary>
        public void DestroyEnetSocket()
        {
            if (this.enetSocket != null)
            {
                this.enetSocket.Close();
                this.enetSocket.Dispose();
                this.enetSocket = null;
            }
        }

        public override void OnActivate()
        {
            this.World.ExceptionOccured += this.World_ExceptionOccured;
            base.OnActivate();
        }

        public override void OnDeactivate()
        {
            this.World.ExceptionOccured -= this.World_ExceptionOccured;
            base.OnDeactivate();
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            // The component only runs on server worlds; UpdateOnLoad keeps it ticking while a
            // level loads.
            this.Enabled = this.World.IsServer == true;
            this.UpdateOnLoad = true;
            this.ServerType = GameApplication.Instance.Args.ServerType;

            // Requires a P2PServerComponent among the root's components when AllowP2P is set.
            if(GameApplication.Instance.Args.AllowP2P)
			{
                // Enable the p2p server
                this.World.Root
                    .AllComponents
                    .OfType<P2PServerComponent>()
                    .FirstOrDefault()!
                    .Enabled = true;
			}
        }
        /// <summary>
        /// Only while enabled: closes every connection with the world's exception as the error,
        /// then sets Cancel on the event args.
        /// </summary>
        private void World_ExceptionOccured( object sender, World.ExceptionOccuredArgs e )
        {
            if(this.Enabled)
            {
                // Copy list as it can be modified as under exception handling stack unwinding routine lists
                // can be modified by closing the connection (case for EoS layer)
                var connections = this.Connections.ToArray();
                foreach(var connection in connections)
                {
                    this.OnConnectionError(connection, e.Exception);
                }

                e.Cancel = true;
            }
        }
        
        /// <summary>
        /// Each lobby socket uses the world's current authentication session and stays listed until
        /// PopLobbySocket.
        /// </summary>
        private AnubisClientSocket PushLobbySocket()
		{
            var lobbySocket = new AnubisClientSocket(this.World.Authentication.Session);

            this.lobbySockets.Add(lobbySocket);

            return lobbySocket;
		}

        /// <summary>
        /// Removes the socket from the list before closing it, so UpdateLobbySockets no longer
        /// ticks it; a null argument is ignored.
        /// </summary>
        private void PopLobbySocket(AnubisClientSocket lobbySocket)
		{
            if (lobbySocket != null)
            {
                this.lobbySockets.Remove(lobbySocket);

                lobbySocket.Close();
                lobbySocket = null;
            }
        }

        /// <summary>
        /// Works on a copy because async lobby requests can push or pop sockets while this runs. An
        /// exception from one socket's Update is discarded so the remaining sockets still get their
        /// update.
        /// </summary>
        private void UpdateLobbySockets()
        {
            if (this.lobbySockets.Any())
            {
                var lobbySockets = this.lobbySockets.ToArray();

                foreach (var lobbySocket in lobbySockets)
                {
                    if (lobbySocket != null)
                    { 
                        try
                        {
                            lobbySocket.Update();
                        }
                        catch(Exception)
                        { 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ticks lobby sockets every lobbySocketUpdateDelay milliseconds until the token is
        /// cancelled; cancellation during the delay ends the task with OperationCanceledException.
        /// </summary>
        protected async Task UpdateLobbySocketAsync(int lobbySocketUpdateDelay, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                this.UpdateLobbySockets();

                await Task.Delay(lobbySocketUpdateDelay, ct);
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            this.UpdateNetwork();
        }

        /// <summary>
        /// Order per tick: connections, ENet socket, one pending embedded accept, then lobby
        /// sockets. The connection list is copied because an update may close a connection and so
        /// remove it from Connections.
        /// </summary>
        public void UpdateNetwork()
        {
            if (!this.SimulateDisconnectionState)
            {
                var connections = this.Connections.ToArray();
                foreach(var connection in connections)
                {
                    try
                    { 
                        connection.Update();
					}
                    catch(Exception e)
                    {
                        // Socket and control-request errors close just that connection; any other
                        // exception is rethrown and leaves the rest of the connections un-updated
                        // for this tick.
                        if (e is SocketException or IControlRequestException)
                            this.OnConnectionError(connection, e);
                        else
                            throw;
                    }
                }

                this.EnetSocket?.Update();

                // Pending is checked first, so the accept below is started only when a client is
                // already waiting and never on an idle listener.
                if (this.embeddedServer?.Pending() == true)
                {
                    _=this.EmbeddedServerAcceptClient(this.CancellationToken).FireAndForgetTask();
                }

                this.UpdateLobbySockets();
            }
            else
            {
                // Example: with the default 10000 ms timeout, a simulation started at time 0 ends
                // on the first tick after 10.0 s, and normal updates resume on the next tick.
                if ((DateTime.UtcNow - this.SimulateDisconnectionStartTime).TotalMilliseconds > this.SimulateDisconnectionTimeout)
                {
                    this.SimulateDisconnectionState = false;
                }
            }
        }

        protected override void OnDestroy()
        {
            // Each RemoveConnection call deletes the first entry from Connections, so the loop
            // ends once the list is empty.
            base.OnDestroy();

            // Remove all connection objects, as this has to done BEFORE we break down the network
            while(this.Connections.Count != 0)
            {
                this.RemoveConnection(this.Connections[0]);
            }

            this.embeddedServer?.Stop();
            this.embeddedServer = null;

            // The listener and ENet socket are torn down only after every connection has been
            // removed.
            this.DestroyEnetSocket();
        }

        /// <summary>
        /// Returns the byte count from the connection, or 0 when a SocketException occurred, in
        /// which case the connection has already been closed through OnConnectionError.
        /// </summary>
        public int Send(ArraySegment<byte> segment, TransportProtocol transportProtocol, Connection connection)
        {
            int sent = 0;

            try
            {
                sent = connection.Send(segment, transportProtocol);
            }
            catch (SocketException e)
            {
                this.OnConnectionError(connection, e);
            }

            return sent;
        }

        protected virtual void OnConnectionError(Connection connection, Exception e)
        {
            connection.CloseOnError(e);
        }

        public event EventHandler<Connection>? ConnectionAdded;
        /// <summary>
        /// Raises ConnectionAdded before registering the handshake handler; OnConnectionClosed
        /// unregisters the same handler.
        /// </summary>
        protected virtual void OnConnectionAdded(Connection connection)
        {
            this.ConnectionAdded?.Invoke(this, connection);

            connection.RegisterControlMessageDelegate(Connection.RequestName.Handshake, Handshake);
        }
        
        /// <summary>
        /// Always reports success. The reply gets EnableCrashlytics from the CRM setting only when
        /// that value is a boolean; a non-boolean value leaves the field unset, and any failure,
        /// cancellation included, sets it to false.
        /// </summary>
        private async Task<bool> Handshake(Connection connection, JObject request, JObject reply, CancellationToken ct)
        {
            try
            {
                var jToken = await CrmSection.GetCrmConfig(
                        connection.Session,
                        "game.CrashlyticsParams.Enable",
                        ct);
                ct.ThrowIfCancellationRequested();

                if (jToken.Type == JTokenType.Boolean)
                {
                    reply["EnableCrashlytics"] = (bool)jToken;
                }
            }
            catch
            {
                reply["EnableCrashlytics"] = false;
            }

            return true;
        }
       

        protected virtual void OnReconnection(Connection connection)
        {
           
        }
    
        protected virtual bool IsNewClientAccepted(Credential fedId)
        {
            return true;
        }

        /// <summary>
        /// A client with the same fed id replaces its previous connection, which is removed first.
        /// A rejected client gets no connection, and if none are left the empty-world countdown
        /// starts.
        /// </summary>
        public void AddClient(Credential fedId, Credential credential, ITcpSocket socket)
        {
            var connection = this.Connections.ByFedId( fedId );
            if(this.IsNewClientAccepted(fedId))
            {
                if (connection != null)
                {
                    this.RemoveConnection(connection);
                }

                this.AddConnection(new Connection(this, socket, this.World.Authentication, credential, fedId, this.ServerType));
            }
            else
            {
                if(this.Connections.Empty())
                {
                    this.OnEmptyConnections();
                }
            }
        }

        /// <summary>
        /// Starts the countdown without awaiting it, so callers return at once.
        /// </summary>
        protected virtual void OnEmptyConnections()
        {
            using(var scope = GameApplication.Instance.Context.Scope())
            { 
                _=this.DestroyEmptyWorldAfterDelay(TimeSpan.FromSeconds(this.EmptyConnectionsGracePeriodInSeconds), this.CancellationToken).FireAndForgetTask();
            }
        }

        /// <summary>
        /// The grace countdown. If it is cancelled by AddConnection or by the component's token,
        /// Task.Delay throws and the world is kept. Otherwise, after 10 s by default, the world's
        /// slot is removed, the world is taken out of the application's list and disposed. The
        /// finally clears the field in both cases.
        /// </summary>
        private async Task DestroyEmptyWorldAfterDelay(TimeSpan delay, CancellationToken ct)
        {
            try
            {
                using (this.destroyEmptyWorldCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    await Task.Delay(delay, this.destroyEmptyWorldCancellationTokenSource.Token);

                    // Checks cancellation again after the delay, in case a connection arrived
                    // right as the delay completed.
                    if (this.destroyEmptyWorldCancellationTokenSource?.IsCancellationRequested == false)
                    {
                        ServerManager.RemoveSlotInfo(this.World);
                        GameApplication.Instance.Worlds.Remove(this.World);
                        this.World.Dispose();
                    }
                }
            }
            finally
            {
                this.destroyEmptyWorldCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Handlers are attached before the connection is listed, so any request or state change
        /// raised after this call finds the component ready to handle it.
        /// </summary>
        protected void AddConnection( Connection connection )
        {
            connection.RegisterControlMessageDelegate(Connection.RequestName.PauseServer, this.PauseServer);
            connection.RegisterControlMessageDelegate(Connection.RequestName.ResumeServer, this.ResumeServer);
            connection.RegisterControlMessageDelegate(Connection.RequestName.CloseConnection, this.CloseConnection);
            connection.RegisterControlMessageDelegate(Connection.RequestName.Automatch, this.Automatch);

            connection.DataReceived += this.Connection_DataReceived;
            connection.StateChanged += this.Connection_StateChanged;

            this.Connections.Add(connection);
            this.OnConnectionAdded(connection);

            // Start the ping after Manually call the OnConnectionAdded as we may want to register other callback for the start of the ping
            connection.StartPing(this.KeepAliveRecurrentDelay, KeepAliveMaxRetries, KeepAliveSlowFrameThresholdMilliseconds);

            // A new connection stops a running empty-world countdown.
            this.destroyEmptyWorldCancellationTokenSource?.Cancel();
        }

        protected void RemoveConnection( Connection connection )
        {
            // The state handler is detached before the connection is closed, so the Closed state
            // change it raises does not remove the connection a second time.
            connection.StateChanged -= this.Connection_StateChanged;
            // Close runs before the data handler and control delegates are detached.
            connection.Close();

            connection.DataReceived -= this.Connection_DataReceived;

            connection.UnRegisterControlMessageDelegate(Connection.RequestName.PauseServer, this.PauseServer);
            connection.UnRegisterControlMessageDelegate(Connection.RequestName.ResumeServer, this.ResumeServer);
            connection.UnRegisterControlMessageDelegate(Connection.RequestName.CloseConnection, this.CloseConnection);
            connection.UnRegisterControlMessageDelegate(Connection.RequestName.Automatch, this.Automatch);

            this.Connections.Remove(connection);
            // Also tell everybody the connection was closed
            this.OnConnectionClosed(connection);

            // Every removal that leaves the list empty starts a new countdown, including the
            // removals done in OnDestroy.
            if (this.Connections.Empty())
            {
                // Start a grace period before destroying the world in case connections will come back
                this.OnEmptyConnections();
            }
        }

        protected virtual Task<bool> DoPauseServer(Connection connection, JObject args, JObject reply, CancellationToken ct)
        {
            this.OnPausingConnection(connection);
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// Only the first pause request changes state and reaches DoPauseServer; repeated requests
        /// while paused still succeed but raise no PausingServer event.
        /// </summary>
        private Task<bool> PauseServer( Connection connection, JObject args, JObject reply, CancellationToken ct  )
        {
            if (!this.IsPaused)
            { 
                this.IsPaused = true;

                return this.DoPauseServer(connection, args, reply, ct);
            }

            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// Unlike pausing, every resume raises ResumingServer, even when the server is not paused.
        /// </summary>
        protected virtual Task<bool> ResumeServer( Connection connection, JObject args, JObject reply, CancellationToken ct )
        {
            this.OnResumingConnection(connection);
            this.IsPaused = false;

            return Task.FromResult<bool>(true);
        }

        protected virtual Task<bool> CloseConnection( Connection connection, JObject args, JObject reply, CancellationToken ct  )
        {
            this.OnClosingConnection(connection);
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// On success the matched room goes into the reply under "room"; any exception,
        /// cancellation included, makes the request report failure.
        /// </summary>
        protected virtual async Task<bool> Automatch(Connection connection, JObject args, JObject reply, CancellationToken ct)
        {
            try
            {
                var room = await this.World.Matchmaking.DoAutomatch(connection.Session, ct);
                ct.ThrowIfCancellationRequested();

                reply["room"] = room.ToJObject();

                return true;
			}
            catch (Exception)
            {
                return false;
			}
        }

        /// <summary>
        /// Depends on the listener existing; the id is built from its bound port, as in
        /// createEmbededSlotID.
        /// </summary>
        private string EmbeddedSlotId => createEmbededSlotID(this.embeddedServer!);

        /// <summary>
        /// Binds the listener, starts it with the given backlog and registers the world under the
        /// slot id derived from the bound port. If any step fails, the listener is stopped and
        /// cleared before the exception is rethrown, so EmbeddedServer stays null.
        /// </summary>
        public void StartEmbeddedServer(int port, int backlog)
        {
            try
            {
                this.embeddedServer = new System.Net.Sockets.TcpListener(port);
                this.embeddedServer.Start(backlog);

                ServerManager.RegisterSlotInfo(this.EmbeddedSlotId, this.World);
            }
            catch(Exception e)
            {
                this.embeddedServer?.Stop();
                this.embeddedServer = null;
                throw e;
            }
        }

        /// <summary>
        /// AcceptSocket blocks, but UpdateNetwork calls this only after Pending reported a waiting
        /// client. The client must complete the socket's connection step before it is handed to
        /// ServerManager with this server's slot id and the fed id and credential it sent.
        /// </summary>
        protected async Task EmbeddedServerAcceptClient(CancellationToken ct)
        {
            var socket = this.embeddedServer!.AcceptSocket();
            var anubisSocket = new AnubisServerSocket(new TcpSocket(socket));

            await anubisSocket.WaitForClientConnection(ct);
            if (ct.IsCancellationRequested)
                return;

            await ServerManager.AddClientAsync(new ClientConnectionData()
                                               {
                                                   Slot = this.EmbeddedSlotId,
                                                   Credential = anubisSocket.Credential.ToString(),
                                                   FedId = new Credential( CredentialType.fed_id, anubisSocket.FedId)
                                               },
                                               anubisSocket,
                                               ct);
        }

        protected virtual void OnConnectionOpened( Connection connection )
        {
            this.ConnectionOpened?.Invoke(this, connection);
        }

        protected virtual void OnConnectionClosed( Connection connection )
        {
            connection.UnRegisterControlMessageDelegate(Connection.RequestName.Handshake, this.Handshake);

            this.ConnectionClosed?.Invoke(this, connection);
        }

        protected virtual void OnResumingConnection( Connection connection )
        {
            this.ResumingServer?.Invoke(this, connection);
        }

        protected virtual void OnClosingConnection( Connection connection )
        {
            this.ClosingConnection?.Invoke(this, connection);
        }

        protected virtual void OnPausingConnection( Connection connection )
        {
            this.PausingServer?.Invoke(this, connection);
        }

        /// <summary>
        /// A Closed state on a listed connection removes it; this is the path for connections that
        /// close themselves. An Opened state raises ConnectionOpened.
        /// </summary>
        private void Connection_StateChanged(object connectionObj, Connection.ConnectionState previousState, Connection.ConnectionState newState)
        {
            var connection = connectionObj as Connection;

            // RemoveConnection detaches this handler before it closes the connection; the
            // Contains check skips a connection that is no longer listed.
            if (newState == Connection.ConnectionState.Closed && this.Connections.Contains(connection!))
            {
                this.RemoveConnection(connection!);
            }

            if (newState == Connection.ConnectionState.Opened)
            {
                this.OnConnectionOpened(connection!);
            }
        }

        private void Connection_DataReceived(object? sender, Connection.DataReceivedEventArgs e)
        {
            this.DataReceived?.Invoke(this, e);
        }

        public int GetEmbededServerPort()
        {
            return ((System.Net.IPEndPoint)EmbeddedServer!.LocalEndpoint).Port;
        }

        /// <summary>
        /// Example: a listener bound to port 7777 gives "EmbeddedServer_7777".
        /// </summary>
        public static string createEmbededSlotID(TcpListener embeddedServer)
        {
            return $"EmbeddedServer_{((System.Net.IPEndPoint)embeddedServer.LocalEndpoint).Port}";
        }

        /// <summary>
        /// Loads the start level and logs how long that took. Cancellation and any other failure
        /// are only logged, so the returned task completes without an exception either way.
        /// </summary>
        public virtual async Task InitWorld(CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                var arguments = await this.GetStartLevelArguments(ct);
                if (ct.IsCancellationRequested)
                    return;

                await this.World.LoadLevel(arguments, ct);

                Ixtarex.Log.Info($"[DediServer] LoadLevel Time to init World/end of FirstLevelStartTime = {sw.ElapsedMilliseconds} ms", "ServerComponent");
            }
            catch (OperationCanceledException)
            {
                Ixtarex.Log.Info($"[DediServer] {this.World.Name} Failed to init due to OperationCanceled!", "ServerComponent");
                return;
            }
            catch (Exception e)
            {
                Ixtarex.Log.Error($"[DediServer]{this.World.Name} Failed to init due unknown exception : {e.SelectMessage()}", "ServerComponent", null, e);
                return;
            }
            finally
            {

            }
            
        }

        /// <summary>
        /// An empty or null roomId gives null without any request. Otherwise a game server session
        /// is opened if there is none, and the matchmaker is asked for at most one room whose id
        /// equals roomId. Cancellation, errors, no match and an invalid room all give null.
        /// </summary>
        public virtual async Task<Room?> FindRoom(string? serverType, string? roomId, CancellationToken ct)
        {
            Room? room = null;

            if (!String.IsNullOrEmpty(roomId))
            {
                var sw = Stopwatch.StartNew();

                try
                {
                    if (this.World.Authentication.Session == null)
                    {
                        await this.World.Authentication.OpenGameServerSession(ct);
                        ct.ThrowIfCancellationRequested();
                    }

                    var roomFilters = new Dictionary<string, object?>
                    {
                        { "id", new RoomFilter(roomId, RoomFilter.OperatorEnum.Equal) }
                    };

                    var rooms = await this.World.Authentication.Session.GetService<MatchmakerService>().FindRooms(serverType, roomFilters, 1, ct);
                    ct.ThrowIfCancellationRequested();

                    room = rooms?.FirstOrDefault();
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (Exception e)
                {
                    Ixtarex.Log.Error($"[Matchmaker] Error getting the room Information GsId : {this.World.Authentication.Session.FedId} serverType : {serverType} roomId : {roomId}", "DSHandler", null, e);
                    return null;
                }
                finally
                {
                    Ixtarex.Log.Info($"[Matchmaker] Get room info in total time : {sw.ElapsedMilliseconds} ms", "Statistics");
                }

                if (room == null)
                    return null;

                if (!room.IsValid)
                    return null;
            }

            return room;
        }

        /// <summary>
        /// A null room gives null, and an invalid room is returned as it is without any request.
        /// For a valid room, lobby sockets are ticked in the background every
        /// UpdateLobbyDelayMilliseconds (100 ms by default) while GetRoomInfo fetches fresh data,
        /// and the background loop is cancelled once the fetch returns.
        /// </summary>
        public virtual async Task<Room?> RefreshRoom(Room? room, CancellationToken ct)
        {
            const string strAM = "Matchmaker";
            const string strSM = "DSHandler";

            if (room != null && room.IsValid)
            {
                var sw = Stopwatch.StartNew();

                try
                {
                    if (this.World.Authentication.Session == null)
                    {
                        await this.World.Authentication.OpenGameServerSession(ct);
                        ct.ThrowIfCancellationRequested();
                    }

                    using (var lobbyUpdateCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        _ = this.UpdateLobbySocketAsync(this.UpdateLobbyDelayMilliseconds, lobbyUpdateCancelTokenSource.Token).FireAndForgetTask();

                        // The fresh Room replaces the argument; null or invalid data makes the
                        // method return null below.
                        room = await this.GetRoomInfo(room, ct);
                        ct.ThrowIfCancellationRequested();

                        lobbyUpdateCancelTokenSource.Cancel();
                    }
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (Exception e)
                {
                    Ixtarex.Log.Error($"[{strAM}] Error getting the Room Information GsId : {this.World.Authentication.Session.FedId} serverType : {this.ServerType} roomId : {room?.Id}", strSM, null, e); 
                    return null;
                }
                finally
                {
                    Ixtarex.Log.Info($"[{strAM}] Refresh room info in total time : {sw.ElapsedMilliseconds} ms", "Statistics");
                }

                if (room == null)
                    return null;

                if (!room.IsValid)
                    return null;
            }

            return room;
        }

        /// <summary>
        /// Opens a temporary lobby socket, logs in to the room's lobby host and port and asks for
        /// the room by id. A new Room is built from the "room" field of the response. The finally
        /// closes and unlists the socket on every path. Cancellation or errors give null.
        /// </summary>
        protected virtual async Task<Room?> GetRoomInfo(Room? room, CancellationToken ct)
        {
            const string strAM = "Matchmaker";
            const string strSM = "DSHandler";

            if (room != null && room.IsValid)
            {
                var sw = Stopwatch.StartNew();

                var lobbySocket = this.PushLobbySocket();
                try
                {
                    await lobbySocket.Login(room.LobbyHost!, room.LobbyPort, new RoomUser(), ct);
                    ct.ThrowIfCancellationRequested();

                    var response = await lobbySocket.SendAnubisRequest(Lobby.LobbyApi.GetRoomInfo(room.Id!), ct);
                    ct.ThrowIfCancellationRequested();

                    return new Room(response["room"]);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (Exception e)
                {
                    Ixtarex.Log.Error($"[{strAM}] Error getting the Room Information GsId : {this.World.Authentication.Session.FedId} serverType : {this.ServerType} roomId : {room.Id}", strSM, null, e);
                    return null;
                }
                finally
                {
                    this.PopLobbySocket(lobbySocket);

                    Ixtarex.Log.Info($"[{strAM}] Get room info in total time : {sw.ElapsedMilliseconds} ms", "Statistics");
                }
            }

            return null;
        }

        /// <summary>
        /// Requires Room to be set. It sends roomInfo to the room's lobby, applies it to the local
        /// Room, then re-reads the room and replaces Room with the lobby's copy. If the re-read
        /// fails, Room keeps the local update.
        /// </summary>
        protected virtual async Task UpdateRoom(Dictionary<string, object> roomInfo, CancellationToken ct)
        {
            const string strAM = "Matchmaker";
            const string strSM = "DSHandler";
            var sw = Stopwatch.StartNew();

            var lobbySocket = this.PushLobbySocket();
            try
            {
                await lobbySocket.Login(this.Room!.LobbyHost!, this.Room.LobbyPort, new RoomUser(), ct);
                ct.ThrowIfCancellationRequested();

                await lobbySocket.SendAnubisRequest(Lobby.LobbyApi.UpdateRoom(this.Room.Id!, roomInfo), ct);
                ct.ThrowIfCancellationRequested();

                this.Room.Update(roomInfo);

                var response = await lobbySocket.SendAnubisRequest(Lobby.LobbyApi.GetRoomInfo(this.Room.Id!), ct);
                ct.ThrowIfCancellationRequested();

                this.Room = new Room(response["room"]);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                Ixtarex.Log.Error($"[{strAM}] Error updating the Room Information GsId : {this.World.Authentication.Session.FedId} serverType : {this.ServerType} roomId : {this.Room?.Id}", strSM, null, e);
                return;
            }
            finally
            {
                this.PopLobbySocket(lobbySocket);

                Ixtarex.Log.Info($"[{strAM}] Update room info in total time : {sw.ElapsedMilliseconds} ms", "Statistics");
            }
        }

        /// <summary>
        /// A level file given in the start arguments takes priority; otherwise the level at index 0
        /// is used. Nothing here awaits real work.
        /// </summary>
        protected virtual async Task<LevelArguments?> GetStartLevelArguments(CancellationToken ct)
        {
            LevelArguments? arguments = null;
            if (!string.IsNullOrEmpty(GameApplication.Instance.Args.Level))
            {
                arguments = LevelArguments.FromFile(GameApplication.Instance.Args.Level);
            }
            else
            {
                arguments = LevelArguments.FromIndex(0);
            }

            return await Task.FromResult(arguments);
        }
    }
}
