/*
 * Runs one network link between a client and a server. A TCP control socket carries JSON requests,
 * replies and plain messages, while UDP channels on an ENet socket, reached through the owner,
 * carry game data. An outgoing request gets a fresh token and waits on ControlMessageReceived for
 * the reply that echoes that token. An incoming request is parsed, dispatched to a handler that
 * runs the delegates registered for its name, and answered with a reply echoing its action and
 * token. State goes from Closed to Handshaking on Open, to Opened after a successful handshake,
 * then through Closing to Closed on teardown, which stops pings and alerts and closes the channels
 * and sockets. A ping loop keeps the link alive and feeds the round-trip samples and the server
 * clock offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

using Ixtarex.Util;
using static Ixtarex.Log;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    #region Connection
    public class Connection
    {
        /// <summary>
        /// Sent as the "messageType" field and parsed back case-insensitively; an incoming Request
        /// is dispatched to a handler, while Reply and Message are both raised through
        /// ControlMessageReceived.
        /// </summary>
        public enum MessageType
        {
            Message,
            Request,
            Reply,
        }

        /// <summary>
        /// Open sets Handshaking, a successful handshake sets Opened, and both close paths pass
        /// through Closing to Closed; the close, error and data paths treat Closing and Closed
        /// alike and do nothing in either.
        /// </summary>
        public enum ConnectionState
        {
            Closing,
            Closed,
            Handshaking,
            Opened,
        }

        /// <summary>
        /// Each name goes on the wire as its ToString text in the "action" field. Incoming actions
        /// that parse to a name without a dedicated handler, and actions that do not parse at all,
        /// both go to the custom-request path.
        /// </summary>
        public enum RequestName
        {
            Handshake,          // Establishes the Session.
            
            StartEnetSocket,    // Start a new EnetSocket on the server.
            OpenChannel,        // Open a new channel.
            CloseChannel,       // Close a channel.
            PauseServer,
            ResumeServer,
            CloseConnection,    // Close the connection.
            Ping,
            ServerError,
                        
            SetAgeAndGender,
            RegisterPNTransport,

            Automatch,

            CustomRequest,
        }

        /// <summary>
        /// Picks the synchronization context an incoming request is processed in: the
        /// application's, the world's, or, for Any, none at all.
        /// </summary>
        public enum RequestContext
        {
            Application,
            World,
            Any,
        }

        /// <summary>
        /// Keys are lower-case request names; only ping is seeded, and any name not listed runs in
        /// the World context.
        /// </summary>
        Dictionary<string, RequestContext> contexts = new Dictionary<string, RequestContext>()
        {
            { "ping", RequestContext.Application },
        };

        public void SetExecutionContext( RequestName requestName, RequestContext context )
        {
            SetExecutionContext(requestName.ToString(), context);
        }

        public void SetExecutionContext( string requestName, RequestContext context )
        {
            // Lower-casing makes lookups case-insensitive, so setting RequestName.Ping stores
            // under "ping" and also matches an incoming "PING" action.
            contexts[requestName.ToLowerInvariant()] = context;
        } 

        public RequestContext GetExecutionContext( RequestName requestName )
        {
            return GetExecutionContext(requestName.ToString());
        }

        public RequestContext GetExecutionContext( string requestName )
        {
            // Unknown names fall back to World, so a request must be registered here to run
            // outside the world's context.
            if(!contexts.TryGetValue(requestName.ToLowerInvariant(), out RequestContext context) )
            {
                context = RequestContext.World;
            }

            return context;
        }
         
        /// <summary>
        /// Passed to StartServer when this side starts the ENet socket as a server.
        /// </summary>
        public const uint MaxEnetConnections   = 20u;
        /// <summary>
        /// Id of the control channel; generated UDP channel ids count up from 0, so this maximum
        /// value keeps them apart.
        /// </summary>
        public const uint ControlChannelId     = 0xffffffffu;
        /// <summary>
        /// Next id handed out by GenerateChannelId on the side that creates channels.
        /// </summary>
        uint ChannelIdGenerator = 0;

        public uint GenerateChannelId()
        {
            // Post-increment returns the current value, so the first three calls yield 0, 1 and 2.
            return ChannelIdGenerator++;
        }

        public static uint DefaultChannelCount
        {
            get
            {
                // One ENet channel per EnetSocket.PacketType value; OpenChannel passes this count
                // to StartClientAsync.
                return (uint) Enum.GetValues(typeof(EnetSocket.PacketType)).Length;
            }
        }
        
        /// <summary>
        /// Set by Open and cleared by CloseSockets, so it is null after any close.
        /// </summary>
        public IChannel ControlChannel                      { get; private set; }

        IEnetSocketOwner Owner;

        /// <summary>
        /// Read through the owner on each access, so it stays null until some connection of that
        /// owner calls CreateEnetSocket.
        /// </summary>
        EnetSocket       EnetSocket                         { get { return Owner.EnetSocket; } }
        // This connection's peer on the owner's ENet socket, which the owner's other links share.
        int              enetPeerId                         = UdpSocket.InvalidPeerId;
        /// <summary>
        /// Source of World; the timeout, ping, close and RTT paths all call World.IsServer, so they
        /// need this to be set.
        /// </summary>
        AuthenticationComponent Authentication;

        World World                                         {  get { return Authentication?.World; } }
        CancellationTokenSource cancellationTokenSource;
        public CancellationToken CancellationToken
        {
            get
            {
                // Once the token source is gone, callers get the default token, which is never
                // cancelled.
                return cancellationTokenSource?.Token ?? default(CancellationToken);
            }
        }

        ConnectionState state = ConnectionState.Closed;
        public ConnectionState State
        {
            get { return state; }
            protected set
            {
                // Only a real change raises StateChanged, passing the old and the new state;
                // setting the same value again is silent.
                if( state != value )
                {
                    var oldState = state;
                    state = value;
                    StateChanged?.Invoke(this, oldState, state);
                }
            }
        }

        public bool IsConnected
        {
            // Only Opened counts as connected; Handshaking does not.
            get { return State == ConnectionState.Opened; }
        }

        public event Action<object, ConnectionState, ConnectionState> StateChanged;
        public event EventHandler<JObject> ControlMessageReceived;
        public event EventHandler<Exception> ConnectionFailed;

        [System.ComponentModel.Browsable( true )]
        public Credential Credential { get; private set; }
        [System.ComponentModel.Browsable( false )]
        public Session Session { get; set; }
        [System.ComponentModel.Browsable( true )]
        public Credential FedId { get; set; }
        [System.ComponentModel.Browsable( true )]
        public string ServerType { get; set; }
        /// <summary>
        /// On a client, filled from the handshake reply; ServerDlcSlot below is null when the reply
        /// omits it.
        /// </summary>
        public string ServerClientId;
        public string ServerDlcSlot;

        [System.ComponentModel.Browsable( false )]
        public EndPoint LocalEndPoint
        {
            // Valid only between Open and Close, and only when the control socket is an
            // ITcpSocket, since it reads through ControlChannel.Socket.
            get { return (ControlChannel.Socket as ITcpSocket).LocalEndPoint; }
        }
        [System.ComponentModel.Browsable( false )]
        public EndPoint RemoteEndPoint
        {
            get { return (ControlChannel.Socket as ITcpSocket).RemoteEndPoint; }
        }

        /// <summary>
        /// Next slot to write in the RTTSamples ring buffer; UpdateRTT advances it modulo
        /// Settings.RTTSampleCount.
        /// </summary>
        int rttSampleIndex      = 0;
        /// <summary>
        /// Created on the first client reply and filled with -1, so unused slots are ignored by the
        /// RTT average.
        /// </summary>
        long[] RTTSamples;

        public long Timestamp
        {
            get
            {
                // Ticks of CurrentTime, so the simulated offset is included; SendControlMessage
                // stamps this into every message, and UpdateRTT compares it with the peer's stamp.
                return CurrentTime.Ticks;
            }
        }

        public long RTT
        {
            get
            {
                // Only samples above zero are averaged: with slots [40, 60, -1, -1] the result is
                // 50 ms, and with none filled yet it is 0.
                if( RTTSamples == null )
                {
                    return 0;
                }

                // No positive sample yet (or only 0 ms ones, as on loopback) averages to 0.
                return Convert.ToInt64( RTTSamples.Where(x => x > 0).DefaultIfEmpty().Average(), CultureInfo.InvariantCulture );
            }
        }

        public int ActionPhaseRTT
        {
            get
            {
                // Measured by the UDP socket itself rather than from control requests. Passing
                // false to GetChannel keeps the reliable channel from being substituted, and the
                // result is 0 when there is no unreliable channel.
                if( !HasChannel( TransportProtocol.Unreliable ) )
                {
                    return 0;
                }
                var socket = GetChannel(TransportProtocol.Unreliable, false).Socket as UdpSocket;

                return socket != null ? socket.RoundTripTime : 0;
            }
        }

        /// <summary>
        /// Consecutive counted ping failures in PingTask; reset to 0 when the loop starts and after
        /// each successful ping.
        /// </summary>
        public int PingRetryCount { get; set; }
        /// <summary>
        /// Offset in ticks from local to server time, rewritten by UpdateRTT after each reply on a
        /// client.
        /// </summary>
        public long LastServerTimeDelta { get; set; } = 0;

        public DateTime ServerTime
        {
            get
            {
                // Local time shifted by the last measured offset; for example, a 5.05 s delta puts
                // it 5.05 s ahead of CurrentTime.
                return CurrentTime.AddTicks( LastServerTimeDelta );
            }
        }

        public DateTime CurrentTime
        {
            get
            {
                // Shifting by SimulateCheatDeltaTimeSeconds moves Timestamp and ServerTime as
                // well, so a nonzero value makes this side report a skewed clock.
                return DateTime.UtcNow.AddSeconds( SimulateCheatDeltaTimeSeconds );
            }
        }

        public int SimulateCheatDeltaTimeSeconds { get; set; } = 0;

        /// <summary>
        /// In milliseconds. It is the server's timeout for every control request, the server's
        /// fallback window, and the cap on flushing the control socket while closing.
        /// </summary>
        int DefaultTimeout = 4000;
        
        int GetControlRequestTimeout(RequestName requestName)
        {
            return GetControlRequestTimeout(requestName.ToString());
        }

        int GetControlRequestTimeout(string requestName)
        {
            // Clients read Settings, so it must be set. A matching CustomControlRequestTimeout
            // entry wins, compared by exact name such as "Ping", and a negative value clamps to 0,
            // which SendControlRequest treats as no timeout. Servers always use DefaultTimeout.
            if( !World.IsServer() )
            {
                if( Settings.CustomControlRequestTimeout.Exists( x => x.RequestName == requestName ) )
                {
                    var timeout = Settings.CustomControlRequestTimeout.Find( x => x.RequestName == requestName ).Timeout;
                    return Math.Max( 0, timeout );
                }
                return Settings.DefaultControlRequestTimeout;
            }
            else
            {
                return DefaultTimeout;
            }
        }

        public int ChannelFallbackTimeout
        {
            get
            {
                // Length of the window in which GetChannel hands out the reliable channel in place
                // of a missing unreliable one.
                if( World.IsServer() )
                {
                    return DefaultTimeout;
                }
                return Settings.ChannelFallbackTimeout;
            }
        }

        /// <summary>
        /// Every socket that teardown closes; a channel's socket can stay here after the channel is
        /// gone, when other UDP channels still exist.
        /// </summary>
        List<ISocket> Sockets = new List<ISocket>();
        /// <summary>
        /// Searched from the end, so the newest channel of a protocol is the one used.
        /// </summary>
        List<IChannel> Channels = new List<IChannel>();

        public class DataReceivedEventArgs : EventArgs
        {
            public DataReceivedEventArgs( IChannel channel, ArraySegment<byte> data )
            {
                this.Channel = channel;
                this.Data = data;
            }

            public IChannel Channel { get; private set; }
            public ArraySegment<byte> Data { get; private set; }
        }

        /// <summary>
        /// Raised for data on any channel, except while Closing or Closed.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Threshold for marking a slow frame; StartPing overwrites it with its slowFrameThreshold.
        /// </summary>
        TimeSpan highDeltaTime = TimeSpan.FromMilliseconds(1000);
        DateTime lastUpdateTime = default(DateTime);

        public int Send( ArraySegment<byte> segment, TransportProtocol transportProtocol)
        {
            try
            {
                // The channel lookup may substitute the reliable channel, or throw when no channel
                // exists. Only a SocketException is turned into ConnectionFailed, with 0 bytes
                // reported; anything else propagates.
                return GetChannel(transportProtocol).Send(segment);
            }
            catch(SocketException e)
            {
                ConnectionFailed?.Invoke(this, e);
                return 0;
            }
        }

        /// <summary>
        /// Same lookup, fallback and error rules as the single-segment overload.
        /// </summary>
        public int Send( List<ArraySegment<byte>> segments, TransportProtocol transportProtocol )
        {

            try
            {
                return GetChannel(transportProtocol).Send(segments);
            }
            catch(SocketException e)
            {
                ConnectionFailed?.Invoke(this, e);
                return 0;
            }
        }

        /// <summary>
        /// Start of the current fallback window, in ServerTime; the default value means no window
        /// is open.
        /// </summary>
        DateTime ChannelFallbackStartTime = default(DateTime);
        public IChannel GetChannel(TransportProtocol transportProtocol, bool fallbackOnReliableChannel = true)
        {
            var channel = Channels.FindLast(x =>x.TransportProtocol == transportProtocol);
            if (channel == null && transportProtocol == TransportProtocol.Unreliable && fallbackOnReliableChannel)
            {
                // Example with a 4000 ms window: the first miss opens the window, and misses
                // within 4000 ms get the reliable channel. The first miss after it resets the
                // start and throws, and the next miss opens a fresh window.
                if( ChannelFallbackStartTime == default(DateTime) )
                {
                    ChannelFallbackStartTime = ServerTime;
                }
                if( (ServerTime - ChannelFallbackStartTime).TotalMilliseconds < ChannelFallbackTimeout )
                {
                    return GetChannel(TransportProtocol.Reliable);
                }
                ChannelFallbackStartTime = default(DateTime);
            }
            else if( channel != null && ChannelFallbackStartTime != default(DateTime) )
            {
                // Finding the channel again closes any open window, so the next loss starts with a
                // full window.
                ChannelFallbackStartTime = default(DateTime);
            }
            if(channel == null)
            {
                // Reached when no channel matches, including when the fallback window has expired;
                // Send and the other callers let this propagate.
                throw MoreReflection.SocketNotSupportedExtension();
            }

            return channel;
        }

        public bool HasChannel(TransportProtocol transportProtocol)
        {
            // Unlike GetChannel, this never falls back and never throws.
            var channel = Channels.FindLast(x =>x.TransportProtocol == transportProtocol);

            return channel != null;
        }

        public void Update()
        {
            // Iterates a copy because a socket update can raise events that close the connection
            // and empty Sockets during the loop.
            foreach( var socket in Sockets.ToArray() )
            {
                try
                {
                    socket.Update();
                }
                catch( Exception e )
                {
                    // ProcessUpdateException returns true to swallow the error, and false to
                    // rethrow it with its stack trace kept.
                    if(!ProcessUpdateException(socket, e))
                    {
                        throw;
                    }
                }
            }

            // Slow-frame detection only runs while a ping loop exists.
            if(PingCancellationTokenSource != null)
            {
                CheckSlowFrame();
            }
        }

        void CheckSlowFrame()
        {
            // The first call only records the time. Later, a gap over highDeltaTime sets
            // slowFrame; for example, calls 1500 ms apart with a 1000 ms threshold. Only PingTask
            // and StartPing clear it.
            if( lastUpdateTime != default(DateTime) && DateTime.UtcNow - lastUpdateTime > highDeltaTime)
            {
                slowFrame = true;
            }
            lastUpdateTime = DateTime.UtcNow;
        }

        bool ProcessUpdateException(ISocket socket, Exception e)
        {
            // While closing, every socket error is ignored.
            if(State == ConnectionState.Closed || State == ConnectionState.Closing)
            {
                return true;
            }
            // A control-request or socket error on a data socket closes just that socket and is
            // swallowed. The same error on the control socket, and any other exception type, is
            // rethrown to the caller of Update.
            if(e is IControlRequestException || e is SocketException)
            {
                if(socket == ControlChannel.Socket)
                {
                    return false;
                }
                else
                {
                    socket.Close();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens on the control socket right away, so the new connection is already Handshaking;
        /// with this overload Settings stays null.
        /// </summary>
        public Connection( IEnetSocketOwner owner, ISocket controlSocket, AuthenticationComponent authentication, Credential credential, Credential fedId, string serverType )
        {
            this.Authentication = authentication;
            this.Credential     = credential;
            this.FedId          = fedId;
            this.Owner          = owner;
            this.ServerType     = serverType;

            Open( controlSocket );
        }

        public Connection( IEnetSocketOwner owner, ISocket controlSocket, AuthenticationComponent authentication, Credential credential, Credential fedId, string serverType, ClientSettings settings )
            : this( owner, controlSocket, authentication, credential, fedId, serverType )
        {
            // Assigned after Open has run; client-side timeouts, the fallback window and RTT
            // tracking all read Settings.
            Settings = settings;
        }

        [System.ComponentModel.Browsable( false )]
        private ClientSettings Settings { get; set; }

        /// <summary>
        /// The loop waits while the world loads or the connection handshakes, pings once TotalTime
        /// passes delay, and counts a failure only when no slow frame was seen during that attempt.
        /// With maxRetries 3, failures raise PingRetryCount to 1, 2 and 3, and the fourth counted
        /// failure throws, unless this is a server with KeepAliveIgnoreTimeout. A success resets
        /// the count and feeds the network watchdog.
        /// </summary>
        async Task PingTask( int delay, int maxRetries, CancellationToken ct )
        {
            // Do nothing if in editor
            if(MainLoop.IsEditor)
            {
                return;
            }

            try
            {
                PingRetryCount = 0;
                // The interval is never shorter than the ping's own timeout; for example, delay
                // 2000 with a 4000 ms timeout gives a 4000 ms wait between pings.
                delay = Math.Max( delay, GetControlRequestTimeout( RequestName.Ping ) );
                while( !ct.IsCancellationRequested )
                {
                    if( World.PlayMode != PlayMode.Loading && State != ConnectionState.Handshaking )
                    {
                        // TotalTime.Milliseconds is the world's whole running time in ms.
                        if( World.TotalTime.Milliseconds > delay )
                        {
                            // Cleared before each ping, so only stalls during this attempt excuse
                            // its failure.
                            slowFrame = false;
                            // r holds true when a reply came, or the control-request or socket
                            // exception that made the ping fail; any other exception leaves the
                            // loop through the catch below.
                            var r = await DoPing( PingRetryCount, maxRetries, ct );
                            if( ct.IsCancellationRequested )
                            {
                                break;
                            }

                            if( r )
                            {
                                PingRetryCount = 0;
                                Watchdog.NetworkTimer.KeepAlive();
                            }
                            else
                            {
                                // Records this frame's gap too, then rechecks the loading and
                                // handshake conditions, since either may have changed while the
                                // ping was pending.
                                CheckSlowFrame();
                                if( World.PlayMode != PlayMode.Loading && State != ConnectionState.Handshaking )
                                {
                                    if( World.TotalTime.Milliseconds > delay )
                                    {
                                        if( !slowFrame )
                                        {
                                            if( PingRetryCount < maxRetries )
                                            {
                                                PingRetryCount++;
                                            }
                                            else if(!World.IsServer() || !World.Server.KeepAliveIgnoreTimeout)
                                            {
                                                // Ends the loop; the catch below turns this into
                                                // CloseOnError on a server, or ConnectionFailed on a
                                                // client.
                                                throw r.Exception;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The wait takes no token, so a stop is noticed at the next loop check.
                    await Task.Delay( delay );
                }
            }
            catch( OperationCanceledException )
            {
                //Ignore
            }
            catch( Exception e )
            {
                if(World.IsServer())
                {
                    CloseOnError(e);
                }
                else
                {
                    ConnectionFailed?.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Also gates slow-frame tracking in Update, and makes StartPing a no-op while a loop is
        /// running.
        /// </summary>
        CancellationTokenSource PingCancellationTokenSource;
        /// <summary>
        /// Probe started by ControlSocketDisconnectionDetected; a new probe starts only after this
        /// one completes.
        /// </summary>
        Task disconnectionDetectedPingTask;

        public void StopPing()
        {   
            if (PingCancellationTokenSource != null)
            {
                // Cancels the loop's token and drops the source, so a later StartPing can start a
                // new loop.
                MoreAsync.CancelAndDispose(ref PingCancellationTokenSource);
            }
        }

        public async Task<ResultWithException> PingOnce(CancellationToken ct)
        {
            // Sends a single ping with retry count 0 only when the connection has a token source,
            // is not closing or closed, and is outside the editor; otherwise it reports false
            // without sending.
            if (cancellationTokenSource != null && State != ConnectionState.Closed && State != ConnectionState.Closing && !MainLoop.IsEditor)
            {
                // Linked so that either the caller or connection teardown cancels the ping.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, ct);

                return await DoPing(0, 0, cts.Token);
            }
            return false;
        }

        bool slowFrame = false;

        public void StartPing( int delay, int maxRetries, int slowFrameThreshold )
        {
            if( PingCancellationTokenSource == null )
            {
                // Resets slow-frame tracking, so a gap from before the loop started is not
                // counted.
                lastUpdateTime = default(DateTime);
                highDeltaTime = TimeSpan.FromMilliseconds(slowFrameThreshold);
                slowFrame = false;
                PingCancellationTokenSource = new CancellationTokenSource();

                // The loop is started inside the application context's scope rather than the
                // world's.
                using(GameApplication.Instance.Context.Scope())
                {
                    MoreAsync.FireAndForgetTask(
                        PingTask(delay, maxRetries, PingCancellationTokenSource.Token)
                    );
                }
            }
        }

        async Task<ResultWithException> DoPing(int pingRetryCount, int maxRetries, CancellationToken ct)
        {
            try
            {
                // The fields carry the retry state and the sender's UTC clock in millisecond
                // format. No reply handler is passed, so success only means the peer answered with
                // result true.
                JObject request          = new JObject();
                request["retryCount"]    = pingRetryCount;
                request["maxRetries"]    = maxRetries;
                request["datetime"]      = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                await SendControlRequest(RequestName.Ping, request, null, ct);
                return true;
            }
            catch ( Exception e )
            {
                // Expected failures come back as a value for the caller to count; anything else,
                // cancellation included, is rethrown.
                if (e is IControlRequestException || e is SocketException)
                {
                    return e;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the finalizer thread, and closes only if no close has run yet.
        /// </summary>
        ~Connection()
        {
            Close();
        }

        /// <summary>
        /// Opens the connection on the given control socket and starts the handshaking state.
        /// </summary>
        /// <param name="controlSocket">TCP socket for control messages.</param>      
        public void Open( ISocket controlSocket )
        {
            // Tears down any previous sockets and channels first; on a new instance the state is
            // Closed, so this returns at once.
            Close();
            // Each open gets a fresh token source, which every pending request and handler links
            // to.
            cancellationTokenSource = new CancellationTokenSource();

            Sockets.Add( controlSocket );
            // Only a TCP socket delivers control messages and disconnect notices; CloseSockets
            // removes these handlers again.
            if( controlSocket is ITcpSocket )
            {
                (controlSocket as ITcpSocket).ControlMessageReceived    += Connection_ControlMessageReceived;
                (controlSocket as ITcpSocket).Disconnected              += ControlSocketDisconnected;
                (controlSocket as ITcpSocket).DisconnectionDetected     += ControlSocketDisconnectionDetected;
            }

            ControlChannel = new Channel( ControlChannelId, controlSocket, this );
            AddChannel( ControlChannel );
            // Opened is set later, by DoHandshaking on a client or by ProcessHandshake on a
            // server.
            State = ConnectionState.Handshaking;
        }

        /// <summary>
        /// Synchronous teardown that does not tell the peer.
        /// </summary>
        public void Close()
        {
            if( State == ConnectionState.Closing || State == ConnectionState.Closed )
            {
                return;
            }
            // Setting Closing first makes re-entrant calls return early, such as RemoveChannel on
            // the control channel or a Disconnected event raised while closing.
            State = ConnectionState.Closing;

            StopPing();

            CloseSockets();
            StopAlerts();
            // Cancelling after the sockets are closed fails any request still waiting for a reply.
            if( cancellationTokenSource != null )
            {
                MoreAsync.CancelAndDispose( ref cancellationTokenSource );
            }

            State = ConnectionState.Closed;
        }

        public Task CloseAsync( CancellationToken ct, Exception exception = null )
        {
            return CloseAsync( new JObject(), ct, exception );
        }

        /// <summary>
        /// Graceful close. A client asks the peer with CloseConnection and waits for its reply; a
        /// server instead reports the given exception to the client. Both then flush and close the
        /// sockets.
        /// </summary>
        public async Task CloseAsync( JObject request, CancellationToken ct, Exception exception = null )
        {
            if(State == ConnectionState.Closing || State == ConnectionState.Closed)
            {
                return;
            }
            State = ConnectionState.Closing;
            
            StopPing();

            if( !World.IsServer() )
            {
                try
                {
                    // A source of its own, so the wait can be cut short without cancelling the
                    // caller's token.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource( new CancellationToken[]{ ct } );
                    Action<object, ConnectionState, ConnectionState> handler = ( x, y, newState )=>
                    { 
                        // Cancels the pending CloseConnection reply if State reaches Closed in the
                        // meantime.
                        if( newState == ConnectionState.Closed )
                        {
                            cts.Cancel();
                        }
                    };
                    StateChanged    += handler;
                    try
                    {
                        // The reply body is ignored; only whether the peer answered matters.
                        await SendControlRequest( RequestName.CloseConnection, request, ( reply, innerCt ) =>
                        { 
                            return Task.FromResult(true);
                        }, cts.Token );
                    }
                    catch( Exception e )
                    {
                        // Control-request and socket failures are expected on a dying link. Other
                        // exceptions rethrown here are still caught by the empty catch around this
                        // block, so closing always continues.
                        if( !( e is IControlRequestException ) && !( e is SocketException ) )
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        StateChanged    -= handler;
                    }
                }
                catch{}
            }
            else
            {
                if( exception != null )
                {
                    // Sent as a ServerError message without waiting for it; it runs on the world's
                    // token.
                    MoreAsync.FireAndForgetTask(
                        SendException( exception, World.CancellationToken ) 
                    );
                }
            }

            try
            {
                // If the caller's token is already cancelled, the sockets close at once without
                // waiting for pending bytes.
                if( !ct.IsCancellationRequested )
                {
                    await CloseSocketsAsync( ct );
                }
                else
                {
                    CloseSockets();
                }
            }
            catch {}

            if( cancellationTokenSource != null )
            {
                MoreAsync.CancelAndDispose( ref cancellationTokenSource );
            }

            State = ConnectionState.Closed;
        }

        /// <summary>
        /// Detaches the control handlers before closing, so the socket's Disconnected event cannot
        /// call back into Close.
        /// </summary>
        void CloseSockets()
        {
            if( ControlChannel != null )
            {
                if( ControlChannel.Socket != null )
                {
                    (ControlChannel.Socket as ITcpSocket).ControlMessageReceived    -= Connection_ControlMessageReceived;
                    (ControlChannel.Socket as ITcpSocket).Disconnected              -= ControlSocketDisconnected;
                    (ControlChannel.Socket as ITcpSocket).DisconnectionDetected     -= ControlSocketDisconnectionDetected;
                }
                // Cleared before the loop, so RemoveChannel treats the control channel as an
                // ordinary one and does not call Close again.
                ControlChannel = null;
            }
            // Each call removes Channels[0], so the loop ends; any sockets RemoveChannel keeps are
            // closed in the loop below.
            while( Channels.Count > 0 )
            {
                RemoveChannel( Channels[ 0 ] );
            }
            while( Sockets.Count > 0 )
            {
                var socket = Sockets[ 0 ];
                Sockets.Remove( socket );
                socket.Close();
            }
        }

        /// <summary>
        /// Flushes the control socket before closing. When bytes are queued and the socket is
        /// connected, it waits for SendBufferEmpty, for at most DefaultTimeout or until the caller
        /// or the connection is cancelled.
        /// </summary>
        async Task CloseSocketsAsync( CancellationToken ct )
        {
            // ControlChannel may be corrupted because of the error.
            if( ControlChannel != null && ControlChannel.Socket != null && (ControlChannel.Socket as ITcpSocket).BytesToSend > 0 && ControlChannel.Socket.IsConnected && cancellationTokenSource != null )
            {
                var tcs         = new TaskCompletionSource<bool>();
                using var cts   = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationTokenSource.Token);
                using var ctr   = cts.Token.Register(()=>
                {
                    tcs.TrySetCanceled();
                });
                // Caps the wait at DefaultTimeout, 4000 ms.
                cts.CancelAfter( new AsyncTimeout( DefaultTimeout ) );
                // Skips setting the result once cancellation has won the race.
                EventHandler handler = ( s, e ) => { if( !tcs.Task.IsCanceled ) { tcs.SetResult( true ); } };
                (ControlChannel.Socket as ITcpSocket).SendBufferEmpty += handler;
                try
                {
                    await tcs.Task;
                }
                catch(SocketException) //The socket is already disconnected ?
                {
                    // continue to close others sockets
                }
                finally
                {
                    (ControlChannel.Socket as ITcpSocket).SendBufferEmpty -= handler;
                }
            }
            CloseSockets();
        }

        /// <summary>
        /// A delegate may fill reply, and returns false to refuse the request.
        /// </summary>
        public delegate Task<bool> ControlMessageDelegate( Connection connection, JObject args, JObject reply, CancellationToken ct );
        /// <summary>
        /// Keyed by exact request text. Known names arrive in their enum spelling, so an incoming
        /// "ping" action runs the delegates under "Ping", while custom actions keep their raw text.
        /// </summary>
        Dictionary<string, List<ControlMessageDelegate>> ControlMessagesDelegates = new Dictionary<string, List<ControlMessageDelegate>>();
        public void RegisterControlMessageDelegate( RequestName request, ControlMessageDelegate controlMessageDelegate )
        {
            RegisterControlMessageDelegate(request.ToString(), controlMessageDelegate);
        }
        
        public void RegisterControlMessageDelegate( string request, ControlMessageDelegate controlMessageDelegate )
        {
            // The list is created on first use; the same delegate may be added twice and will then
            // run twice.
            if( !ControlMessagesDelegates.ContainsKey( request ) )
            {
                ControlMessagesDelegates[request] = new List<ControlMessageDelegate>();
            }
            ControlMessagesDelegates[request].Add( controlMessageDelegate );
        }
        
        public void UnRegisterControlMessageDelegate( RequestName request, ControlMessageDelegate controlMessageDelegate )
        {
            UnRegisterControlMessageDelegate(request.ToString(), controlMessageDelegate);
        }
        
        public void UnRegisterControlMessageDelegate( string request, ControlMessageDelegate controlMessageDelegate )
        {
            if( ControlMessagesDelegates.ContainsKey( request ) )
            {
                // List.Remove drops one occurrence, and an unknown request is ignored.
                ControlMessagesDelegates[request].Remove( controlMessageDelegate );
            }
        }

        /// <summary>
        /// Runs on outgoing messages in SendControlMessage, keyed by their "action" field, before
        /// the message is serialized.
        /// </summary>
        public delegate Task<bool> ControlMessagePostProcessDelegate( Connection connection, JObject args, CancellationToken ct );
        Dictionary<string, List<ControlMessagePostProcessDelegate>> ControlMessagePostProcessDelegates = new Dictionary<string, List<ControlMessagePostProcessDelegate>>();
        public void RegisterControlMessagePostProcessorDelegate( RequestName request, ControlMessagePostProcessDelegate controlMessageDelegate )
        {
            RegisterControlMessagePostProcessorDelegate(request.ToString(), controlMessageDelegate);
        }
        
        public void RegisterControlMessagePostProcessorDelegate( string request, ControlMessagePostProcessDelegate controlMessageDelegate )
        {
            if( !ControlMessagePostProcessDelegates.ContainsKey( request ) )
            {
                ControlMessagePostProcessDelegates[request] = new List<ControlMessagePostProcessDelegate>();
            }
            ControlMessagePostProcessDelegates[request].Add( controlMessageDelegate );
        }
        
        public void UnRegisterControlMessagePostProcessorDelegate( RequestName request, ControlMessagePostProcessDelegate controlMessageDelegate )
        {
            UnRegisterControlMessagePostProcessorDelegate(request.ToString(), controlMessageDelegate);
        }
        
        public void UnRegisterControlMessagePostProcessorDelegate( string request, ControlMessagePostProcessDelegate controlMessageDelegate )
        {
            if( ControlMessagePostProcessDelegates.ContainsKey( request ) )
            {
                ControlMessagePostProcessDelegates[request].Remove( controlMessageDelegate );
            }
        }

        /// <summary>
        /// Runs the delegates in registration order and stops, returning false, at the first one
        /// that returns false or after which the token is cancelled. With [A true, B false, C], C
        /// never runs. No delegates at all yields true, and a throwing delegate propagates.
        /// </summary>
        async Task<bool> ExecuteControlMessageDelegate( string request, Connection connection, JObject obj, JObject reply, CancellationToken ct )
        {
            if( ControlMessagesDelegates.ContainsKey( request ) )
            {
                // Linked to the connection token, so this needs an open token source.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource( ct, cancellationTokenSource.Token );
                foreach( var d in ControlMessagesDelegates[request] )
                {
                    if ( await d( connection, obj, reply, cts.Token ) )
                    {
                        if( !cts.Token.IsCancellationRequested )
                        {
                            continue;
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only asks the peer to close; unlike Close(), it changes no local state and closes no
        /// socket.
        /// </summary>
        public Task Close( CancellationToken ct )
        {
            return Close( new JObject(), ct );
        }
        
        public async Task Close( JObject request, CancellationToken ct )
        {
            await SendControlRequest( RequestName.CloseConnection, request, null, ct );
        }

        public Task Pause( CancellationToken ct )
        {
            return Pause( new JObject(), ct );
        }

        /// <summary>
        /// Like the other wrappers, this fails with the control-request exceptions of
        /// SendControlRequest.
        /// </summary>
        public async Task Pause( JObject request, CancellationToken ct )
        {
            await SendControlRequest( RequestName.PauseServer, request, null, ct );
        }

        public Task Resume( CancellationToken ct )
        {
            return Resume( new JObject(), ct );
        }

        public async Task Resume( JObject request, CancellationToken ct )
        {
            await SendControlRequest( RequestName.ResumeServer, request, null, ct );
        }

        public Task<Room> Automatch( CancellationToken ct )
        {
            return Automatch( new JObject(), ct );
        }

        /// <summary>
        /// Returns the room built from the reply's "room" field; it stays null when
        /// SendControlRequest returns without sending, for example after the token source is gone.
        /// </summary>
        public async Task<Room> Automatch( JObject request, CancellationToken ct )
        {
            Room room = null;
            try
            {
                await SendControlRequest( RequestName.Automatch, request, ( reply, innerCt ) =>
                {
                    room = new Room( reply[ "room" ] );
                    return System.Threading.Tasks.Task.FromResult( true );
                }, ct );
            }
            catch( Exception e )
            {
                // ProcessAutomatchException only logs and returns false, so every failure is
                // rethrown.
                if( !ProcessAutomatchException( e ) )
                {
                    throw;
                }
            }
            return room;
        }

        bool ProcessAutomatchException( Exception e )
        {
            // Failures are logged as errors with the exception, and cancellations as info; other
            // exception types are not logged here.
            ErrorWhen( e is IControlRequestException, $"Automatch failed { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, null, e );
            InfoWhen( e is OperationCanceledException, $"Automatch cancelled { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            return false;
        }

        /// <summary>
        /// Opens or closes the unreliable channel so its presence matches needUnreliableChannel;
        /// when it already matches, nothing is sent.
        /// </summary>
        public async Task ToggleUnreliableChannel( bool needUnreliableChannel, CancellationToken ct )
        {
            bool hasUnreliableChannel = HasChannel( TransportProtocol.Unreliable );
            if( needUnreliableChannel && !hasUnreliableChannel )
            {
                await OpenChannel( TransportProtocol.Unreliable, ct );
            }
            else if( !needUnreliableChannel && hasUnreliableChannel )
            {
                var channel = GetChannel( TransportProtocol.Unreliable, false );
                await CloseChannel( channel, ct );
            }
        }

        public Task DoHandshaking( CancellationToken ct )
        {
            return DoHandshaking( new JObject(), ct );
        }

        /// <summary>
        /// Client side of the handshake. Session must be set beforehand, because the request
        /// carries its credential, device id and client id.
        /// </summary>
        public async Task DoHandshaking( JObject request, CancellationToken ct )
        {
            request = request ?? new JObject();
            request[ "credential" ] = Session.Credential.ToString();
            request[ "deviceId" ]   = Session.DeviceId;
            request[ "clientId" ]   = Session.ClientId;
            try
            {
                await SendControlRequest( RequestName.Handshake, request, ( reply, innerCt ) =>
                {
                    // ServerClientId must be present in the reply, while a missing ServerDlcSlot
                    // leaves null.
                    this.ServerClientId = reply[ "ServerClientId" ].ToString();
                    this.ServerDlcSlot = reply[ "ServerDlcSlot" ]?.ToString();
                    return Task.FromResult(true);          
                }, ct );
            }
            catch( Exception e )
            {
                if( !ProcessHandshakeException( e ) )
                {
                    throw;
                }
            }
            // Opened is reached only after a successful handshake; every failure is rethrown before
            // this line.
            State = ConnectionState.Opened;
        }

        bool ProcessHandshakeException( Exception e )
        {
            ErrorWhen( e is IControlRequestException || e is SocketException, $"Handshake failed. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            InfoWhen(  e is OperationCanceledException, $"Handshaking cancelled { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            return false;
        }

        /// <summary>
        /// Client side of opening a channel. It makes sure the shared ENet socket exists, connects
        /// this connection's peer through StartEnetSocket if needed, then asks for the channel with
        /// OpenChannel and wraps the returned ids in a UdpSocket.
        /// </summary>
        public async Task<IChannel> OpenChannel( TransportProtocol type, CancellationToken ct )
        {
            // The ENet socket is created lazily on the first channel; while this connection has
            // no peer of its own on it, the server starts its end and reports the port.
            if( this.EnetSocket == null )
            {
                Owner.CreateEnetSocket();
            }

            if( !this.EnetSocket.IsPeerConnected( enetPeerId ) )
            {
                var request = new JObject();
                // The peer that connects now is this connection's own.
                var enetSocket = this.EnetSocket;
                // Captures the peer id raised while StartClientAsync connects.
                EventHandler<int> peerConnected = ( sender, peerId ) => enetPeerId = peerId;
                enetSocket.Connected += peerConnected;
                try
                {
                    await SendControlRequest( RequestName.StartEnetSocket, request, ( reply, innerCt ) =>
                    {
                        if(innerCt.IsCancellationRequested)
                        {
                            return Task.FromResult(false);              
                        }
                        
                        // Connects to the control socket's remote address at the port from the
                        // reply, with one ENet channel per packet type; processReply awaits this
                        // but ignores its boolean result.
                        return EnetSocket.StartClientAsync( ( RemoteEndPoint as IPEndPoint ).Address.ToString(), int.Parse( reply[ "port" ].ToString() ), Connection.DefaultChannelCount, innerCt );
                    }, ct );
                }
                catch( Exception e )
                {
                    if( !ProcessStartEnetSocketException( e, type ) )
                    {
                        throw;
                    }
                }
                finally
                {
                    // Detached in every case, so a later peer cannot overwrite enetPeerId.
                    enetSocket.Connected -= peerConnected;
                }
            }

            JObject request1           = new JObject();
            // The protocol is sent as its integer value in text; the server reads it back with
            // int.Parse.
            request1[ "type" ]         = EnumExtensions.ToInt( type ).ToString(); 

            UInt32 channelId           = 0;
            Guid socketId              = Guid.Empty;
            try
            {
                await SendControlRequest( RequestName.OpenChannel, request1, ( reply, innerCt ) =>
                {
                    channelId   = reply[ "channelId" ].ToObject<UInt32>();               
                    socketId    = new Guid( reply[ "socketId" ].ToString() );
                    return Task.FromResult(true);          
                }, ct );
            }
            catch( Exception e )
            {
                if( !ProcessOpenChannelException( e, type ) )
                {
                    throw;
                }
            }

            // Uses the server's channel id and socket id with this connection's peer, and sends
            // the identification message right away; the server side adds its channel only after
            // its own socket reports Connected.
            var udpSocket = new UdpSocket( EnetSocket, type, channelId, enetPeerId, socketId );
            udpSocket.SendIdentificationMessage();
            Sockets.Add( udpSocket );

            IChannel channel = new Channel( channelId, udpSocket, this );
            AddChannel( channel );

            return channel;
        }

        bool ProcessStartEnetSocketException( Exception e, TransportProtocol type )
        {
            ErrorWhen( e is IControlRequestException, $"startEnetSocket failed { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, null, e );
            InfoWhen( e is OperationCanceledException, $"startEnetSocket cancelled { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            return false;
        }

        bool ProcessOpenChannelException( Exception e, TransportProtocol type )
        {
            ErrorWhen( e is IControlRequestException, $"OpenChannel {type.ToString()} failed { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, null, e );
            InfoWhen( e is OperationCanceledException, $"OpenChannel {type.ToString()} cancelled { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            return false;
        }

        public Task CloseChannel( IChannel channel, CancellationToken ct )
        {
            return CloseChannel( channel, new JObject(), ct );
        }

        /// <summary>
        /// Tells the peer first, then removes the channel locally; a failure is rethrown before the
        /// local removal.
        /// </summary>
        public async Task CloseChannel( IChannel channel, JObject request, CancellationToken ct )
        {
            request                     = request ?? new JObject();
            request[ "channelId" ]      = channel.Id;
            try
            {
                await SendControlRequest( RequestName.CloseChannel, request, null, ct );
            }
            catch( Exception e )
            {
                if( !ProcessCloseChannelException( e, channel.Id ) )
                {
                    throw;
                }
            }

            RemoveChannel( channel );
        }

        bool ProcessCloseChannelException( Exception e, UInt32 channelId )
        {
            ErrorWhen( e is IControlRequestException, $"CloseChannel {channelId} failed { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, null, e );
            InfoWhen( e is OperationCanceledException, $"CloseChannel {channelId} cancelled { ServerType }, { FedId }, { Credential }, in state { State.ToString() }" );
            return false;
        }

        /// <summary>
        /// Sends one ping. Only exceptions that DoPing rethrows, such as cancellation, reach
        /// CloseOnError, since DoPing returns control-request and socket failures as a value.
        /// </summary>
        public async Task CheckLifesign( CancellationToken ct )
        {
            try
            {
                await DoPing(0, 0, ct);
            }
            catch( Exception e )
            {
                CloseOnError( e );
            }
        }

        void AddChannel( IChannel channel )
        {
            Channels.Add( channel );
            channel.DataReceived += channel_DataReceived;
            channel.Disconnected += Channel_Disconnected;
        }

        private void Channel_Disconnected(object sender, EventArgs e)
        {
        }

        void RemoveChannel( IChannel channel )
        {
            // Removing the control channel closes the whole connection; a channel that is not in
            // the list is ignored.
            if( channel == ControlChannel )
            {
                Close();
            }
            else if( Channels.Contains( channel ) )
            {
                channel.DataReceived -= channel_DataReceived;
                channel.Disconnected -= Channel_Disconnected;
                Channels.Remove( channel );
                // Its socket goes with it, unless another UDP channel of this connection still
                // uses the ENet peer that closing a UDP socket disconnects.
                if( !Channels.Exists( x => x.Socket is UdpSocket ) )
                {
                    Sockets.Remove( channel.Socket );
                    channel.Socket?.Close();
                }
            }
        }

        /// <summary>
        /// A dropped control socket closes the connection without contacting the peer.
        /// </summary>
        void ControlSocketDisconnected( object sender, EventArgs e )
        {
            Close();
        }

        void ControlSocketDisconnectionDetected( object sender, EventArgs eventArgs )
        {
            // Probes with a single ping, at most one at a time; only a timeout of that ping closes
            // the connection.
            if( (disconnectionDetectedPingTask?.IsCompleted ?? true) )
            {
                Func<Task> pingTask = async () =>
                {
                    try
                    {
                        await SendControlRequest(RequestName.Ping, null, null, World.LevelCancellationToken);
                    }
                    catch(ControlRequestTimeoutException)
                    {
                        Close();
                    }
                };
                disconnectionDetectedPingTask = pingTask();
            }

        }

        void channel_DataReceived( object sender, ItemEventArgs<ArraySegment<Byte>> e )
        {
            // Data that arrives while closing is dropped.
            if(State == ConnectionState.Closed || State == ConnectionState.Closing)
            {
                return;
            }

            try
            {
                // Exceptions from subscribers are rethrown to the channel, since
                // ProcessDataReceivedException returns false.
                DataReceived?.Invoke( this, new DataReceivedEventArgs( sender as IChannel, e.Item ) );
            }
            catch( Exception exception )
            {
                if(!ProcessDataReceivedException( exception ))
                {
                    throw;
                }
            }
        }

        bool ProcessDataReceivedException( Exception exception )
        {
            return false;
        }

        /// <summary>
        /// Notify the web service about erroneous disconnection and close the connection.
        /// </summary>
        public void CloseOnError( Exception e )
        {
            // Fire-and-forget form that uses the connection's own token; it is skipped once the
            // connection is closing or closed.
            if( State != Connection.ConnectionState.Closed && State != Connection.ConnectionState.Closing )
            {
                MoreAsync.FireAndForgetTask( _CloseOnError( e, cancellationTokenSource.Token ) );
            }
        }

        /// <summary>
        /// Notify the web service about erroneous disconnection and close the connection.
        /// </summary>
        public async Task CloseOnError( Exception e, CancellationToken ct )
        {
            if( State != Connection.ConnectionState.Closed && State != Connection.ConnectionState.Closing )
            {
                await _CloseOnError( e, ct );
            }
        }

        /// <summary>
        /// Notify the web service about erroneous disconnection and close the connection.
        /// </summary>
        async Task _CloseOnError( Exception e, CancellationToken ct )
        {
            // A socket failure, direct or wrapped, closes at once. Any other error goes through
            // CloseAsync, which on a server reports it to the client first.
            if( e is SocketException || e.InnerException is SocketException )
            {
                Close();
            }
            else
            {
                await CloseAsync(ct, e);
            }
        }

        async Task SendException( Exception exception, CancellationToken ct, bool showErrorToClient = false, bool fatalError = false )
        {
            // Sent as a plain Message, so no reply is awaited; the client receives the stack
            // trace, message, type name and the two flags.
            JObject errorMessage                = new JObject();
            errorMessage.Add( "action", RequestName.ServerError.ToString() );
            errorMessage.Add( "stackTrace", exception.ToString() );
            errorMessage.Add( "message", exception.Message );
            errorMessage.Add( "title", exception.GetType().Name );
            errorMessage.Add( "showErrorToClient", showErrorToClient );
            errorMessage.Add( "fatalError", fatalError );
            errorMessage.Add( "exceptionType", exception.GetType().GetShortAssemblyQualifiedName() );
            // A banned user gets a one-element BannedFroms array with the ban info, and an upgrade
            // error adds a flag. A client newer than the server gets fixed title and message keys,
            // with the stack trace blanked.
            if( exception is UserBannedException )
            {
                var bannedsFrom = new List<BannedFrom>();
                bannedsFrom.Add( ( exception as UserBannedException ).BanInfo );
                errorMessage.Add( "BannedFroms", JArray.FromObject(bannedsFrom)  );
            }
            else if(exception is UpgradeRequiredException)
            {
                errorMessage.Add( "UpgradeRequired", true );
            }
            else if(exception is ClientGameVersionIsGreaterThanServerGameVersionException)
            {
                errorMessage[ "stackTrace" ]   = "";
                errorMessage[ "title" ]        = "tech.ReqUpgradeTitle";
                errorMessage[ "message" ]      = "tech.UgradeDeviceConflict";
            }
            try
            {                                  
                await SendControlMessage( MessageType.Message, errorMessage, ct );
            }
            catch( Exception e )
            {
                // Control-request failures are swallowed; other exceptions propagate.
                if( !( e is IControlRequestException ) )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Entry point for every control message. It decodes UTF-8, parses the JSON and reads
        /// messageType case-insensitively. Requests are dispatched in the context chosen by
        /// GetExecutionContext; replies and messages are raised for the handlers SendControlRequest
        /// is waiting on. Any exception, malformed input included, is caught and the message
        /// dropped.
        /// </summary>
        private void Connection_ControlMessageReceived( object sender, ItemEventArgs<ArraySegment<Byte>> eventArgs )
        {
            try
            {
                // A message arriving after the token source is gone throws here and is dropped by
                // the catch below.
                var ct      = cancellationTokenSource.Token;
                var socket  = sender as ITcpSocket;
                var str = new string(Encoding.UTF8.GetChars(eventArgs.Item.Array, eventArgs.Item.Offset, eventArgs.Item.Count));
                var jsonMessage = Json.LoadObject( str );

                MessageType messageType = (MessageType) Enum.Parse( typeof( MessageType ), jsonMessage[ "messageType" ].ToString(), true );
                if( messageType == MessageType.Request )
                {
                    string requestName = jsonMessage[ "action" ].ToString();
                    var context = GetExecutionContext(requestName);
                    GameSynchronizationContext asyncContext = null;
                    if(context == RequestContext.Application)
                    {
                        asyncContext = GameApplication.Instance.Context;
                    }
                    else if(context == RequestContext.World)
                    {
                        asyncContext = World.Context;
                    }
                    // With Any the scope is null, and using on null is allowed, so the request
                    // runs with no context change.
                    using(asyncContext?.Scope())
                    {
                        // Processing is not awaited, so several requests may be in flight at once.
                        MoreAsync.FireAndForgetTask(
                            ProcessRequest( requestName, socket, jsonMessage, ct )
                        );
                    }
                }
                else
                {
                    ControlMessageReceived?.Invoke( this, jsonMessage );
                }
            }
            catch( OperationCanceledException )
            {
                //Silent
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Parses the action case-insensitively. Handshake, StartEnetSocket, OpenChannel,
        /// CloseChannel and CloseConnection have dedicated handlers; every other name, known or
        /// not, goes to ProcessCustomRequest. Exceptions are swallowed, so a failed handler can
        /// leave the requester without a reply.
        /// </summary>
        async Task ProcessRequest( string requestName, ITcpSocket socket, JObject jsonMessage, CancellationToken ct )
        {
            try
            {
                RequestName request = RequestName.CustomRequest;
                if( Enum.TryParse( requestName, true, out request ) )
                {
                    switch( request )
                    {
                        case RequestName.Handshake:
                            await ProcessHandshake( request, socket, jsonMessage, ct );
                            return;

                        case RequestName.StartEnetSocket:
                            await ProcessStartEnetSocket( request, socket, jsonMessage, ct );
                            return;

                        case RequestName.OpenChannel:
                            await ProcessOpenChannel( request, socket, jsonMessage, ct );
                            return;

                        case RequestName.CloseChannel:
                            await ProcessCloseChannel( request, socket, jsonMessage, ct );
                            return;

                        case RequestName.CloseConnection:
                            await ProcessCloseConnection( request, socket, jsonMessage, ct );
                            return;

                        default:
                            // Passes the enum spelling; for example, an "automatch" action becomes
                            // "Automatch".
                            await ProcessCustomRequest( request.ToString(), socket, jsonMessage, ct ); 
                            return;
                    }
                }
                else
                {
                    await ProcessCustomRequest( jsonMessage[ "action" ].ToString(), socket, jsonMessage, ct );
                }
            }
            catch( OperationCanceledException )
            {
                //Silent
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Server side. Once the delegates agree, it creates and starts the ENet server if none
        /// exists, or starts an existing one whose Port is still 0, then replies with the port. An
        /// already started socket is reused, so its existing port is sent again.
        /// </summary>
        async Task<bool> ProcessStartEnetSocket( RequestName requestName, ITcpSocket sender, JObject jsonMessage, CancellationToken ct )
        {
            var result = false;
            JObject jsonReply = new JObject();
            try
            {
                result = await ExecuteControlMessageDelegate( requestName.ToString(), this, jsonMessage, jsonReply, ct );
                ct.ThrowIfCancellationRequested();
            }
            catch( Exception )
            {
                throw;
            }

            if( result && this.EnetSocket == null )
            {
                Owner.CreateEnetSocket();
                result = EnetSocket.StartServer( MaxEnetConnections, 0, 0 );
            }
            else if( result && EnetSocket.Port == 0 )
            {
                result = EnetSocket.StartServer( MaxEnetConnections, 0, 0 );
            }
            
            if(result)
            {
                jsonReply[ "port" ] = EnetSocket.Port;
            }
            await SendControlReply( jsonMessage, jsonReply, result, ct );

            return result;
        }

        async Task<bool> ProcessOpenChannel( RequestName requestName, ITcpSocket sender, JObject jsonMessage, CancellationToken ct )
        {
            if( this.EnetSocket == null )
            {
                // Thrown before any reply is sent; ProcessRequest swallows it, so the requester
                // gets no reply.
                throw new ControlRequestFailedException( $"OpenChannel failed: EnetSocket not started. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, jsonMessage, null );
            }

            IChannel channel        = null;
            JObject jsonReply       = new JObject();
            try
            {
                if( await ExecuteControlMessageDelegate( requestName.ToString(), this, jsonMessage, jsonReply, ct ) )
                {
                    TransportProtocol type = (TransportProtocol) int.Parse( jsonMessage[ "type" ].ToString(), CultureInfo.InvariantCulture );
                    // Only the ENet server creates channels; on a client the reply carries no ids
                    // and its result is false.
                    if( this.EnetSocket.IsServer )
                    {
                        channel = DoOpenChannel( type );
                        jsonReply[ "channelId" ]    = channel.Id;
                        jsonReply[ "socketId" ]     = ( channel.Socket as UdpSocket ).SocketId.ToString();
                    }
                }
                if( ct.IsCancellationRequested )
                {
                    return false;
                }
            }
            catch( Exception )
            {
                throw;
            }

            // The result is whether a channel was built; the ids in the reply let the peer create
            // its matching UdpSocket.
            await SendControlReply( jsonMessage, jsonReply, channel != null, ct );

            if( ct.IsCancellationRequested )
            {
                return false;
            }

            if( channel != null )
            {           
                // Waits for the peer to connect this socket, with no timeout of its own, only
                // until the connection token is cancelled; the channel joins Sockets and Channels
                // only once connected.
                if( !channel.Socket.IsConnected )
                {
                    var tcs = new TaskCompletionSource<bool>();
                    
                    EventHandler handler = ( s, e ) => { if( !tcs.Task.IsCanceled ) { tcs.SetResult( true ); } };
                    using var ctr = ct.Register(()=>
                    {
                        tcs.TrySetCanceled();
                    });
                    channel.Socket.Connected += handler;
                    try
                    {
                        await tcs.Task;                  
                    }
                    finally
                    {
                        channel.Socket.Connected -= handler;
                    }
                    if( ct.IsCancellationRequested )
                    {
                        return false;
                    }
                    if( !tcs.Task.IsCompleted )
                    {
                        channel = null;
                    }
                }

                if( channel.Socket.IsConnected )
                {
                    Sockets.Add( channel.Socket );
                    AddChannel( channel );
                }
            }
            return channel != null;
        }

        /// <summary>
        /// No peer id is known yet, and a fresh Guid identifies the socket to the client.
        /// </summary>
        IChannel DoOpenChannel( TransportProtocol type )
        {
            var id = GenerateChannelId();
            var channelSocket = new UdpSocket( EnetSocket, type, id, -1, Guid.NewGuid() );
            var channel = new Channel( id, channelSocket, this );
            return channel;
        }

        /// <summary>
        /// Removes the channel whose id matches the request, and replies true even if none matches;
        /// delegates that refuse yield a false reply and no removal.
        /// </summary>
        async Task<bool> ProcessCloseChannel( RequestName requestName, ITcpSocket sender, JObject jsonMessage, CancellationToken ct )
        {
            var result        = false;
            JObject jsonReply = new JObject();
            try
            {
                if( await ExecuteControlMessageDelegate( requestName.ToString(), this, jsonMessage, jsonReply, ct ) )
                {
                    var channelId = jsonMessage[ "channelId" ].ToObject<int>();
                    var channel = Channels.Find( x => x.Id == channelId );
                    if( channel != null )
                    {
                        RemoveChannel( channel );
                    }
                    result = true;
                }
                if( ct.IsCancellationRequested )
                {
                    return false;
                }
            }
            catch( Exception )
            {
                throw;
            }
            await SendControlReply( jsonMessage, jsonReply, result, ct );

            return result;
        }

        /// <summary>
        /// Runs the delegates but ignores their answer and always replies true; it does not close
        /// this connection itself.
        /// </summary>
        async Task<bool> ProcessCloseConnection( RequestName requestName, ITcpSocket sender, JObject jsonMessage, CancellationToken ct )
        {
            JObject jsonReply = new JObject();
            try
            {
                await ExecuteControlMessageDelegate( requestName.ToString(), this, jsonMessage, jsonReply, ct );
            }
            catch( Exception )
            {
                throw;
            }

            await SendControlReply( jsonMessage, true, ct );
            return true;
        }

        /// <summary>
        /// Profile field whose ".result" subfield holds the verification outcome; the status field
        /// is deleted after every check.
        /// </summary>
        static string InstallVerified = "install_verified_status";
        static string InstallVerifiedResult = $"{InstallVerified}.result";
        
        /// <summary>
        /// Reads the result field: "1" means verified, and any other value, or a Forbidden or
        /// NotFound response, means not verified. The status field is deleted in every case,
        /// ignoring the same two statuses. An unverified install throws only when PerformIapCheck
        /// is on.
        /// </summary>
        async Task ValidateInstall(CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationTokenSource.Token);
            
            var valid = true;
            
            try
            {
                try
                {
                    var result = await Session.GetService<Ixtarex.OnlinePlatform.StorageService>().GetProfileField(InstallVerifiedResult, cts.Token);
                    valid = result == "1";
                }
                catch(Ixtarex.OnlinePlatform.OnlineRequestFailedException e) when (e.Response.StatusCode == System.Net.HttpStatusCode.Forbidden || e.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    valid = false;
                }
            }
            finally
            {
                try
                {
                    await Session.GetService<Ixtarex.OnlinePlatform.StorageService>().DeleteProfileField(InstallVerified, cts.Token);
                }
                catch(Ixtarex.OnlinePlatform.OnlineRequestFailedException e) when (e.Response.StatusCode == System.Net.HttpStatusCode.Forbidden || e.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                }
            }
            
            if(!valid)
            {
                var exceptionMessage = "Failed to authenticate the installation. Likely a hack attempt.";
                if(GameApplication.Instance.Args.PerformIapCheck)
                {
                    throw new InvalidInstallationException(exceptionMessage);
                }
            }
        }
        
        /// <summary>
        /// Server side of the handshake. It adopts the request's credential unless one is already
        /// valid, opens a session with the server scopes, optionally checks the install, starts the
        /// alert listener, and runs the delegates unless the user is fully banned. The reply
        /// carries this side's client id and DLC slot. After a ban or version exception the error
        /// goes out as a ServerError message instead of a reply, and the method still throws
        /// because result stays false.
        /// </summary>
        async Task<bool> ProcessHandshake( RequestName requestName, ITcpSocket sender, JObject request, CancellationToken ct )
        {
            var result      = false;
            Credential u    = new Credential( request[ "credential" ].ToString() );
            var deviceId    = request.SafeGetString( "deviceId" );
            var clientId    = request.SafeGetString( "clientId" );

            if( Credential == null || !Credential.IsValid )
            {
                Credential  = u;
            }

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationTokenSource.Token);
                Session = await Authentication.OpenSessionForUser( Credential, deviceId, clientId, Authentication.InitialScopesServer, cts.Token );

                if( Session != null )
                {
                    // Reading IsFullyBanned here lets any exception its getter raises surface
                    // inside this try, before the install check and the alerts.
                    _ = Session.IsFullyBanned;
                }

                if( GameApplication.Instance.Args.PerformIapCheck )
                {
                    await ValidateInstall( cts.Token );
                }

                // Alerts start whether or not the user is banned; Close stops them again.
                StartAlerts();
                var reply = new JObject();
                if( Session != null && !Session.IsFullyBanned )
                {
                    result      = await ExecuteControlMessageDelegate( requestName.ToString(), this, request, reply, cts.Token );
                }
                reply[ "ServerClientId" ] = GameApplication.Instance.ClientId;
                reply[ "ServerDlcSlot" ] = GameApplication.Instance.DlcSlot;
                await SendControlReply( request, reply, result, cts.Token );
            }
            catch( UserBannedException e )
            {
                MoreAsync.FireAndForgetTask(
                    SendException( e, ct ) 
                );
            }
            catch( ClientGameVersionIsGreaterThanServerGameVersionException e )
            {
                // The version conflict is flagged both as shown to the client and as fatal.
                MoreAsync.FireAndForgetTask(
                    SendException( e, ct, true, true ) 
                );
            }
            catch( Exception )
            {
                throw;
            }

            if( result )
                State = ConnectionState.Opened;
            else
                throw new ControlRequestFailedException( $"Handshake failed. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, request, null );

            return result;
        }
  
        AlertListener alertListener = null;

        /// <summary>
        /// Replaces any previous listener and requests only Connection alerts; each one closes this
        /// connection with a MultipleConnectionException.
        /// </summary>
        void StartAlerts()
        {
            StopAlerts();

            if( Session != null )
            {
                alertListener = Session.GetService<AlertService>().GetAlert();
                alertListener.AlertReceived += AlertListener_AlertReceived;
                alertListener.StartListening( new List<AlertType>() { AlertType.Connection } );
            }
        }
        void StopAlerts()
        {
            if( alertListener != null )
            {
                // Stopping is not awaited, but the handler is detached at once, so later alerts
                // are ignored.
                MoreAsync.FireAndForgetTask( alertListener.StopListening( CancellationToken.None ) );
                alertListener.AlertReceived -= AlertListener_AlertReceived;
                alertListener = null;
            }
        }

        private void AlertListener_AlertReceived( object sender, Alert e )
        {
            if( e.Type == AlertType.Connection )
            {
                this.CloseOnError( new MultipleConnectionException( $"Multiple connection detected for user { FedId }" ) );
            }
        }
        /// <summary>
        /// Replies with the delegates' verdict; with none registered, the reply is result true with
        /// an empty body.
        /// </summary>
        async Task<bool> ProcessCustomRequest( string request, ITcpSocket sender, JObject jsonMessage, CancellationToken ct )
        {
            JObject jsonReply = new JObject();
            var result = await ExecuteControlMessageDelegate( request, this, jsonMessage, jsonReply, ct );
            await SendControlReply( jsonMessage, jsonReply, result, ct );
            return true;
        }

        /// <summary>
        /// Returns 0 without sending when the token source or the control channel is gone.
        /// Otherwise it stamps the type, Timestamp ticks and process id, runs the post-process
        /// delegates for the message's "action", which must be present, and sends the compact JSON
        /// as UTF-8.
        /// </summary>
        public async Task<int> SendControlMessage( MessageType messageType, JObject message, CancellationToken ct )
        {
            ct.ThrowIfCancellationRequested();
            if( cancellationTokenSource == null )
            {
                return 0;
            }
            if( message == null )
            {
                message = new JObject();
            }
            message[ "messageType" ] = messageType.ToString();
            message[ "timestamp" ]   = Timestamp;
            message[ "pid" ]         = System.Diagnostics.Process.GetCurrentProcess().Id;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource( ct, cancellationTokenSource.Token );
            // Delegates run after the stamping and before serialization, so their edits to message
            // are what gets sent.
            if( ControlMessagePostProcessDelegates.TryGetValue( message[ "action" ].ToString(), out List<ControlMessagePostProcessDelegate> delegates ) )
            {
                foreach( var d in delegates )
                {
                    await d.Invoke( this, message, cts.Token );
                    cts.Token.ThrowIfCancellationRequested();
                }
            }

            Byte[] msg = System.Text.Encoding.UTF8.GetBytes( message.ToCompactString() );
            if(ControlChannel == null || ControlChannel.Socket == null)
            {
                return 0;
            }
            try
            {
                // A socket error becomes ControlRequestFailedException, which callers treat as an
                // expected control failure.
                return (ControlChannel.Socket as ITcpSocket).SendControlMessage( msg );
            }
            catch( SocketException e )
            {
                throw new ControlRequestFailedException( $"SendControlMessage { message.ToCompactString() } socket failed { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, message, e );
            }
        }

        public delegate Task<bool> ReplyHandler( JObject reply, CancellationToken ct );

        public async Task SendControlRequest( RequestName requestName, JObject request = null, ReplyHandler replyHandler = null, CancellationToken ct = default( CancellationToken ) )
        {
            await SendControlRequest( requestName.ToString(), request, replyHandler, ct );
        }

        /// <summary>
        /// Request and reply round trip. It stamps the action and a new token, arms the timeout,
        /// sends, waits for the reply carrying the same token, then hands that reply to
        /// processReply. It returns silently without sending when there is no token source or the
        /// merged token is already cancelled.
        /// </summary>
        public async Task SendControlRequest( string requestName, JObject request = null, ReplyHandler replyHandler = null, CancellationToken ct = default( CancellationToken ) )
        {
            ct.ThrowIfCancellationRequested();
            if( cancellationTokenSource == null )
            {
                return;
            }
            var connectionToken = cancellationTokenSource.Token;

            if( request == null )
            {
                request = new JObject();
            }
            request[ "action" ] = requestName.ToString();

            Guid token          = Guid.NewGuid();
            request[ "token" ]  = token.ToString();

            var chronometer     = System.Diagnostics.Stopwatch.StartNew();
            var tcs             = new TaskCompletionSource<JObject>();

            // A timeout of 0 arms no timer; the wait then ends only with a reply or a
            // cancellation.
            var timeout = GetControlRequestTimeout(requestName);
            using var mergedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectionToken);
            if(timeout > 0)
            {
                mergedCts.CancelAfter(new AsyncTimeout( timeout ));
            }

            if( !mergedCts.IsCancellationRequested )
            {
                var mergedToken = mergedCts.Token;
                using var ctr = mergedToken.Register(()=>
                {
                    tcs.TrySetCanceled();
                });
                // Replies are matched by token string, so concurrent requests with the same action
                // do not take each other's replies.
                EventHandler<JObject> handler = ( sender, _reply ) => { if( !tcs.Task.IsCanceled && _reply.SafeGetString( "token" ) == token.ToString() ) { tcs.SetResult( _reply ); } };
                ControlMessageReceived += handler;
                JObject reply;
                try
                {
                    await SendControlMessage( MessageType.Request, request, mergedCts.Token );
                    mergedCts.Token.ThrowIfCancellationRequested();

                    reply = await tcs.Task;
                    mergedCts.Token.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    // Decides which cancellation happened: the caller's and the connection's
                    // propagate as they are, and what remains is the timeout.
                    if(ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    else if(connectionToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    else if(World.PlayMode != PlayMode.Loading)
                    {
                        throw new ControlRequestTimeoutException
                        (
                            $"ControlRequest { request.ToCompactString() } timeout after { timeout } ms, elapsed { chronometer.ElapsedMilliseconds } ms. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", 
                            null,
                            request, 
                            null
                        );
                    }
                    // While loading, a missing reply is not taken as a timeout; the request still
                    // fails, so callers do not take it for success.
                    throw new ControlRequestFailedException( $"ControlRequest { request.ToCompactString() } not answered while loading. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, request, null );
				}
                catch( SocketException e )
                {
                    // Socket errors while sending are wrapped, like those from SendControlMessage.
                    throw new ControlRequestFailedException( $"ControlRequest { request.ToCompactString() } socket failed. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, request, e );
                }
                finally
                {
                    // Detached in every case, so finished requests stop inspecting incoming
                    // replies.
                    ControlMessageReceived -= handler;
                }

                chronometer.Stop();

                await processReply(request, reply, replyHandler, chronometer.ElapsedMilliseconds, mergedCts.Token);
            }
        }

        async Task<bool> processReply(JObject request, JObject reply, ReplyHandler replyHandler, long milliseconds, CancellationToken ct)
        {
            var result = false;
            // The reply must carry "result"; the RTT sample is taken before it is checked, so
            // refused requests still count.
            result = reply[ "result" ].ToObject<bool>();

            UpdateRTT(request, reply, milliseconds);

            if( result )
            {
                if(replyHandler != null)
                {
                    // The handler's own return value is ignored; only its exceptions and a later
                    // cancellation fail the request.
                    await replyHandler.Invoke( reply, ct );
                    ct.ThrowIfCancellationRequested();
                }
            }
            else
            {
                throw new ControlRequestFailedException( $"ControlRequest { request.ToCompactString() } failed. { ServerType }, { FedId }, { Credential }, in state { State.ToString() }", null, request, null );
            }
            return result;
        }

        /// <summary>
        /// Client only; a server keeps no samples and no clock offset.
        /// </summary>
        void UpdateRTT(JObject request, JObject reply, long milliseconds)
        {
            if(World.IsServer())
            {
                return;
            }

            long rtt = milliseconds;
            if( RTTSamples == null )
            {
                RTTSamples        = Enumerable.Repeat( (long) - 1, Settings.RTTSampleCount ).ToArray();
            }

            // Ring buffer: with RTTSampleCount 4, writes go to slots 0, 1, 2, 3, then 0 again.
            RTTSamples[ rttSampleIndex ]   = rtt;

            // Uses the average including this sample, halved as the one-way delay.
            TimeSpan halfRTT = TimeSpan.FromMilliseconds(RTT/2);            
            // The reply's timestamp is the peer's clock when it sent the reply. For example, a
            // peer stamp of 10:00:05.000, a local 10:00:00.000 on receipt and an RTT of 100 ms
            // give a delta of 5.05 s.
            var serverTimeDelta = new TimeSpan( reply[ "timestamp" ].ToObject<long>() - Timestamp ) + halfRTT;
            LastServerTimeDelta = serverTimeDelta.Ticks;

            rttSampleIndex++;
            rttSampleIndex%=Settings.RTTSampleCount;
        }

        async Task<int> SendControlReply( JObject request, bool result, CancellationToken ct )
        {
            JObject reply = new JObject();
            return await SendControlReply( request, reply, result, ct );
        }

        /// <summary>
        /// Echoing the action and token lets the handler waiting in SendControlRequest match this
        /// reply.
        /// </summary>
        async Task<int> SendControlReply( JObject request, JObject reply, bool result, CancellationToken ct )
        {
            reply[ "action" ]   = request[ "action" ];
            reply[ "token" ]    = request[ "token" ];

            reply[ "result" ]   = result;
            return await SendControlMessage( MessageType.Reply, reply, ct );
        }
    }

    #endregion
}
