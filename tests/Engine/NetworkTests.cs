/*
 * These tests cover the engine's networking from the bit level up. BitStream round trips and
 * deltas come first, then TCP and ENet sockets, lobby requests against an in-process StandIn
 * server, and whole headless engine starts whose command line picks a remote client, embedded or
 * server role. Sockets advance only inside Update, so every wait loops Update with short sleeps.
 * TcpTests.Pump and UdpChannelTests.Until fail after ten seconds; LobbyTests.Pump has no limit.
 * Engine tests run work on the app's thread through StartTests.OnAppThread, write levels into
 * fresh temp folders through MatchLevel, and delete those folders in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Ixtarex.OnlinePlatform.Lobby;
using Ixtarex.Tests.Online;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    /// <summary>
    /// Each test writes to one stream and reads from a second stream built from its packed bytes,
    /// so reads must follow the writes in the same order and with the same types.
    /// </summary>
    public class BitStreamTests
    {
        /// <summary>
        /// B is 200, above the signed byte range, so the round trip covers a byte enum value with
        /// its high bit set.
        /// </summary>
        enum Small : byte { A = 1, B = 200 }

        /// <summary>
        /// Packing and wrapping the bytes gives a separate stream whose reads start at its first
        /// bit, as a receiver's would.
        /// </summary>
        static BitStream ReadBack(BitStream written)
        {
            return new BitStream(written.Pack().ToArray());
        }

        [Fact]
        public void ValuesWrittenAreReadBackEqual()
        {
            var stream = new BitStream();
            // Only three bits hold the 5 (binary 101), so the read must ask for the same width;
            // the copy test below shows no width is stored beside the value.
            stream.WriteInt(5, 3);
            // The accented character makes the string take more bytes than characters, so a byte
            // or character count mix-up would show.
            stream.Write("héllo");
            stream.Write(new[] { 1, 2, 3 });
            // The element types must survive the trip: reading must give back the int 2 beside the
            // string, or the list comparison fails.
            stream.Write(new List<object> { "a", 2 });
            stream.Write(new Dictionary<string, int> { { "x", 1 }, { "y", 2 } });
            stream.Write(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            stream.Write(TimeSpan.FromSeconds(90));
            stream.Write(typeof(GameObject));
            stream.Write(new Vector3(1, 2, 3));
            // This is a unit quaternion, since 0.6 squared plus 0.8 squared is 0.36 + 0.64 = 1.
            stream.Write(new Quaternion(0, 0, 0.6f, 0.8f));
            stream.Write(Small.B);

            // The reads below mirror the writes above one for one; a read of a different type or
            // width would misalign every later value.
            var read = ReadBack(stream);
            Assert.Equal(5, read.ReadInt(3));
            Assert.Equal("héllo", read.Read<string>());
            Assert.Equal(new[] { 1, 2, 3 }, read.Read<int[]>());
            Assert.Equal(new List<object> { "a", 2 }, read.Read<List<object>>());
            Assert.Equal(new Dictionary<string, int> { { "x", 1 }, { "y", 2 } }, read.Read<Dictionary<string, int>>());
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.Read<DateTime>());
            Assert.Equal(TimeSpan.FromSeconds(90), read.Read<TimeSpan>());
            Assert.Equal(typeof(GameObject), read.Read<Type>());
            Assert.Equal(new Vector3(1, 2, 3), read.Read<Vector3>());
            Assert.Equal(new Quaternion(0, 0, 0.6f, 0.8f), read.Read<Quaternion>());
            Assert.Equal(Small.B, read.Read<Small>());

            // A stream made with no serializer settings writes and reads as well.
            var plain = new BitStream((BitStream.SerializerSettings)null);
            plain.Write("x");
            Assert.Equal("x", ReadBack(plain).Read<string>());
        }

        // A delta carries what changed since the previous value's stream; both null dictionaries
        // and sets still leave the stream in step for what follows.
        [Fact]
        public void DeltasOfDictionariesAndSetsStayInStep()
        {
            // The base holds three entries: one kept as is, one removed and one changed to null in
            // the new value.
            var previous = new BitStream();
            previous.Write(new Dictionary<string, string> { { "kept", "a" }, { "gone", "b" }, { "nulled", "c" } });
            var stream = new BitStream();
            // Against that base the new dictionary keeps "kept", drops "gone", sets "nulled" to
            // null and adds "new".
            stream.WriteDelta(new Dictionary<string, string> { { "kept", "a" }, { "nulled", null }, { "new", "d" } }, typeof(Dictionary<string, string>), previous);
            // A null value with no base still writes something the reader consumes, as the
            // sentinel 42 later proves.
            stream.WriteDelta(null, typeof(Dictionary<string, int>), null);
            stream.WriteDelta(new Ixtarex.Collections.HashSet<int> { 1, 2 }, typeof(Ixtarex.Collections.HashSet<int>), null);
            // The sentinel is read last, so a delta that wrote or read a wrong number of bits
            // shows up as a wrong int here.
            stream.WriteInt(42);

            var read = ReadBack(stream);
            // The reader needs its own copy of the base stream, since decoding rebuilds the
            // dictionary from the base plus the delta.
            var dictionary = (Dictionary<string, string>)read.ReadDelta(typeof(Dictionary<string, string>), ReadBack(previous));
            // The expected value keeps "nulled" with a null value, so a value set to null must
            // stay distinct from a removed key.
            Assert.Equal(new Dictionary<string, string> { { "kept", "a" }, { "nulled", null }, { "new", "d" } }, dictionary);
            Assert.Null(read.ReadDelta(typeof(Dictionary<string, int>), null));
            Assert.Equal(new Ixtarex.Collections.HashSet<int> { 1, 2 }, read.ReadDelta(typeof(Ixtarex.Collections.HashSet<int>), null));
            Assert.Equal(42, read.ReadInt());
        }

        [Fact]
        public void CopiedStreamKeepsItsLength()
        {
            var stream = new BitStream();
            stream.WriteInt(5, 13);
            // A copy must report 13, the exact bit count written, not a length rounded up to whole
            // bytes such as 16.
            Assert.Equal(13, new BitStream(stream).Length);
        }

        [Fact]
        public void ArraysOfRankAboveOneAreRefused()
        {
            // Only one-dimensional arrays are written, so a two-dimensional array must throw
            // rather than write partial data.
            Assert.Throws<NotSupportedException>(() => new BitStream().Write(new int[2, 2]));
        }
    }

    /// <summary>
    /// The client side uses the AnubisClientSocket login and request API; the server side wraps an
    /// accepted OS socket.
    /// </summary>
    public class TcpTests
    {
        // Runs the socket's updates until the task ends.
        internal static async Task<T> Pump<T>(ISocket socket, Task<T> task)
        {
            // The deadline turns a hang into a failed assert instead of a test that never ends.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted)
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                // Task completions and events for this socket happen only during Update, so
                // without this call the task would not finish.
                socket.Update();
                await Task.Delay(5);
            }
            // The task is complete by now; awaiting it yields the result or rethrows its
            // exception.
            return await task;
        }

        // A client logs in to the in-process controller (FakeNonce, no session) and connects to
        // its game; the server end is a native socket, as a dedicated server's; frames of each
        // kind then flow both ways.
        [Fact]
        public async Task ClientLogsInToTheControllerAndFramesFlowBothWays()
        {
            // Port 0 lets the OS choose a free port, read back later from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new AnubisClientSocket(null);
            // Login is started before the blocking AcceptSocket, so the client's connect is under
            // way when the listener waits for it.
            var login = client.Login("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, new RoomUser(name: "Ann"), CancellationToken.None);
            var accepted = listener.AcceptSocket();
            // The accepted socket's raw OS handle is handed to TcpNativeSocket, the way a
            // dedicated server hands over its socket.
            var server = new AnubisServerSocket(new TcpNativeSocket((int)accepted.SafeHandle.DangerousGetHandle()));
            // The server starts waiting before the login is pumped, so it is ready for the
            // client's connection step.
            var serverConnected = server.WaitForClientConnection(CancellationToken.None);

            // SafeGetBool reads the reply's "success" flag and uses false when it is missing, so a
            // missing flag fails the assert.
            Assert.True((await Pump(client, login)).SafeGetBool("success", false));
            var reply = await Pump(client, client.SendAnubisRequest(LobbyApi.ConnectGame("room"), CancellationToken.None));
            Assert.Equal("0000", reply["slot"].ToString());
            Assert.True(await serverConnected);

            var data = new TaskCompletionSource<string>();
            var control = new TaskCompletionSource<string>();
            // TrySetResult ignores any later frame instead of throwing on a second completion.
            server.DataReceived += (s, e) => data.TrySetResult(Encoding.UTF8.GetString(e.Item.ToArray()));
            client.ControlMessageReceived += (s, e) => control.TrySetResult(Encoding.UTF8.GetString(e.Item.ToArray()));
            client.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("up")));
            server.SendControlMessage(Encoding.UTF8.GetBytes("down"));
            // The inner Pump updates the client until the control frame arrives; the outer one
            // updates the server at the same time, so both ends run.
            Assert.Equal("down", await Pump(server, Pump(client, control.Task)));
            // The client's data frame may already be in, but the server must still be updated to
            // raise DataReceived.
            Assert.Equal("up", await Pump(server, data.Task));
            // This keeps the accepted Socket, whose handle the native socket uses, from being
            // finalized and closing that handle before the test ends.
            GC.KeepAlive(accepted);
            listener.Stop();
        }

        // A socket whose peer is gone is closed at its next update, also when a failed send has
        // marked it disconnected since the last one.
        [Fact]
        public void ASocketWhosePeerIsGoneCloses()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            peer.Connect((IPEndPoint)listener.LocalEndpoint);
            var socket = new TcpSocket(listener.AcceptSocket());
            var disconnected = false;
            socket.Disconnected += (s, e) => disconnected = true;
            // The socket is updated once while its peer is still open, so the later close is seen
            // only through sends.
            socket.Update();
            // A linger time of zero makes Close reset the connection instead of closing it
            // gracefully, so sends on the other end soon fail.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            var end = DateTime.UtcNow.AddSeconds(10);
            // Early sends can still succeed into the OS buffer, so the loop keeps sending until a
            // failure marks the socket not connected.
            while (socket.IsConnected)
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                socket.Send(new ArraySegment<byte>(new byte[] { 1 }));
                Thread.Sleep(5);
            }
            // Disconnected is raised by Update, not by the failed send, so without this call the
            // flag would stay false.
            socket.Update();
            Assert.True(disconnected);
            listener.Stop();
        }
    }

    public class UdpChannelTests
    {
        /// <summary>
        /// Every socket given is updated each round, since an ENet exchange needs both ends
        /// serviced to move forward.
        /// </summary>
        static void Until(Func<bool> condition, params EnetSocket[] sockets)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                foreach (var socket in sockets)
                    socket.Update();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Returns a listening host and a client already connected to it; the connect task
        /// completes only while both sockets are updated.
        /// </summary>
        static (EnetSocket host, EnetSocket client) ConnectedSockets()
        {
            var hostSocket = new EnetSocket();
            var clientSocket = new EnetSocket();
            Assert.True(hostSocket.StartServer(20, 0, 0));
            // The host's Port is read after StartServer, so the client targets the port the host
            // actually bound.
            var connect = clientSocket.StartClientAsync("127.0.0.1", hostSocket.Port, 2, CancellationToken.None);
            Until(() => connect.IsCompleted, hostSocket, clientSocket);
            Assert.True(connect.Result);
            return (hostSocket, clientSocket);
        }

        // The client identifies its channel to the server's socket by id; packets then flow both
        // ways on it, and closing the client's end disconnects the server's channel.
        [Fact]
        public void ChannelCarriesDataBothWaysAndReportsItsEnd()
        {
            var (hostSocket, clientSocket) = ConnectedSockets();

            // The same id on both ends is what ties the client's channel to the host's channel.
            var id = Guid.NewGuid();
            // The host end starts without a peer (InvalidPeerId) and takes one when an
            // identification message with this id arrives.
            var hostEnd = new UdpSocket(hostSocket, TransportProtocol.Reliable, 1, UdpSocket.InvalidPeerId, id);
            // The client end addresses the server peer directly, so it can send its identification
            // at once.
            var clientEnd = new UdpSocket(clientSocket, TransportProtocol.Reliable, 1, (int)EnetSocket.PeerId.Server, id);
            var hostChannel = new Channel(1, hostEnd, null);
            var received = new List<string>();
            var ended = false;
            hostChannel.DataReceived += (s, e) => received.Add("host " + Encoding.UTF8.GetString(e.Item.ToArray()));
            hostChannel.Disconnected += (s, e) => ended = true;
            clientEnd.DataReceived += (s, e) => received.Add("client " + Encoding.UTF8.GetString(e.Item.ToArray()));

            // Identification must come first; the host end reports IsConnected only after it has
            // taken the client's peer.
            Assert.True(clientEnd.SendIdentificationMessage());
            Until(() => hostEnd.IsConnected, hostSocket, clientSocket);
            clientEnd.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("up")));
            hostEnd.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("down")));
            // Both directions run at the same time and the arrival order is not fixed, so the test
            // waits for two entries and checks membership, not order.
            Until(() => received.Count == 2, hostSocket, clientSocket);
            Assert.Contains("host up", received);
            Assert.Contains("client down", received);

            // Closing the client's end must raise Disconnected on the host's channel, and the wait
            // also needs the close task to finish.
            var closed = clientEnd.CloseAsync(CancellationToken.None);
            Until(() => ended && closed.IsCompleted, hostSocket, clientSocket);
            hostSocket.Dispose();
            clientSocket.Dispose();
        }

        // A channel closed before its client identifies it claims no peer later; closing the last
        // channel that has a peer closes the shared socket too.
        [Fact]
        public void AClosedChannelLetsGoOfItsSocket()
        {
            var (hostSocket, clientSocket) = ConnectedSockets();

            var id = Guid.NewGuid();
            // This channel shares the id but is closed before any identification arrives.
            var early = new UdpSocket(hostSocket, TransportProtocol.Reliable, 1, UdpSocket.InvalidPeerId, id);
            early.Close();
            var hostEnd = new UdpSocket(hostSocket, TransportProtocol.Reliable, 1, UdpSocket.InvalidPeerId, id);
            // The identification arrives after the close, so only the open host end may take the
            // peer.
            Assert.True(new UdpSocket(clientSocket, TransportProtocol.Reliable, 1, (int)EnetSocket.PeerId.Server, id).SendIdentificationMessage());
            Until(() => hostEnd.IsConnected, hostSocket, clientSocket);
            // The closed channel's peer stays invalid, showing a closed channel claims no peer
            // later.
            Assert.Equal(UdpSocket.InvalidPeerId, early.EnetPeerId);

            // Wait(1000) gives the close one second to finish.
            Assert.True(hostEnd.CloseAsync(CancellationToken.None).Wait(1000));
            // Port 0 after closing the only channel with a peer shows the shared host socket was
            // closed too.
            Assert.Equal(0, hostSocket.Port);
            hostSocket.Dispose();
            clientSocket.Dispose();
        }

        // A server whose only client leaves keeps listening: the next client connects.
        [Fact]
        public void ServerTakesANewClientAfterItsOnlyClientLeaves()
        {
            var hostSocket = new EnetSocket();
            var first = new EnetSocket();
            var second = new EnetSocket();
            Assert.True(hostSocket.StartServer(20, 0, 0));
            var port = hostSocket.Port;
            var left = false;
            // The handler records that the host saw its first client leave; the wait below depends
            // on it.
            hostSocket.Disconnected += (s, peerId) => left = true;
            var connect = first.StartClientAsync("127.0.0.1", port, 2, CancellationToken.None);
            Until(() => connect.IsCompleted, hostSocket, first);
            Assert.True(connect.Result);
            // The first client closes; the host's Disconnected fires during a later Update inside
            // the next wait.
            first.Close();
            Until(() => left, hostSocket, first);

            // This token cancels after 3000 ms, so a host that stopped listening fails the connect
            // instead of hanging.
            connect = second.StartClientAsync("127.0.0.1", port, 2, new CancellationTokenSource(3000).Token);
            Until(() => connect.IsCompleted, hostSocket, second);
            Assert.True(connect.Result);
            // The host is still a server after losing its only client.
            Assert.True(hostSocket.IsServer);
            hostSocket.Dispose();
            first.Dispose();
            second.Dispose();
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, so these lobby tests never
    /// overlap.
    /// </summary>
    [Collection("federation stand-in")]
    public class LobbyTests
    {
        /// <summary>
        /// Unlike TcpTests.Pump this loop has no deadline; a request that never finishes hangs the
        /// test.
        /// </summary>
        static async Task<T> Pump<T>(ISocket socket, Task<T> task)
        {
            while (!task.IsCompleted)
            {
                socket.Update();
                await Task.Delay(5);
            }
            return await task;
        }

        // Each player logs in to the lobby with its access token encrypted for the connection's
        // nonce; the owner makes a room that the other joins, and the game the owner launches
        // gives each member its slot.
        [Fact]
        public async Task PlayersMeetInARoomOfTheLobby()
        {
            // The StandIn server is disposed when the test ends, through the using declaration.
            using var standIn = new StandIn();
            // Each client is built with the session its sign-in returned, which the lobby login
            // needs.
            var ann = new AnubisClientSocket(await standIn.SignIn("ann"));
            var bob = new AnubisClientSocket(await standIn.SignIn("bob"));
            var port = standIn.Server.Lobby.Port;
            var none = CancellationToken.None;
            await Pump(ann, ann.Login("127.0.0.1", port, new RoomUser(name: "Ann"), none));
            await Pump(bob, bob.Login("127.0.0.1", port, new RoomUser(name: "Bob"), none));

            // CreateRoom's reply carries the new room's id under "room_id", used by every later
            // request.
            var roomId = (string)(await Pump(ann, ann.SendAnubisRequest(LobbyApi.CreateRoom("arena", new Dictionary<string, object> { { "mode", "duel" } }), none)))["room_id"];
            await Pump(bob, bob.SendAnubisRequest(LobbyApi.JoinRoom(roomId), none));
            // Only the owner may launch the game, so the joined player's attempt must fail with
            // AnubisRequestFailedException.
            await Assert.ThrowsAsync<AnubisRequestFailedException>(() => Pump(bob, bob.SendAnubisRequest(LobbyApi.LaunchGame(roomId), none)));
            // The room starts with mode "duel"; this update sets it to "free", which the room info
            // must show below.
            await Pump(ann, ann.SendAnubisRequest(LobbyApi.UpdateRoom(roomId, new Dictionary<string, object> { { "mode", "free" } }), none));
            await Pump(ann, ann.SendAnubisRequest(LobbyApi.LaunchGame(roomId), none));

            // Room wraps the "room" object from the info reply; the other player reads it, so the
            // changes are visible to both members.
            var room = new Room((await Pump(bob, bob.SendAnubisRequest(LobbyApi.GetRoomInfo(roomId), none)))["room"]);
            // The members come back in join order: the owner first, then the player who joined.
            Assert.Equal(new[] { "Ann", "Bob" }, room.Members.Select(m => m.Name));
            Assert.Equal("free", (string)room["mode"]);
            Assert.True(room.GameStarted);
            // In this lobby the slot given for the game equals the room id, unlike the "0000" the
            // in-process controller gives.
            Assert.Equal(roomId, (string)(await Pump(bob, bob.SendAnubisRequest(LobbyApi.ConnectGame(roomId), none)))["slot"]);

            await Pump(bob, bob.SendAnubisRequest(LobbyApi.LeaveRoom(roomId), none));
            // After the member leaves, the owner deletes the room, and asking for its info must
            // then fail.
            await Pump(ann, ann.SendAnubisRequest(LobbyApi.DeleteRoom(roomId), none));
            await Assert.ThrowsAsync<AnubisRequestFailedException>(() => Pump(ann, ann.SendAnubisRequest(LobbyApi.GetRoomInfo(roomId), none)));
        }

        [Fact]
        public async Task ALoginWithoutAValidTokenIsRefused()
        {
            using var standIn = new StandIn();
            // A client with no session carries no valid token, so the lobby must refuse its login.
            var stranger = new AnubisClientSocket(null);
            await Assert.ThrowsAsync<AnubisRequestFailedException>(() => Pump(stranger, stranger.Login("127.0.0.1", standIn.Server.Lobby.Port, new RoomUser(name: "Eve"), CancellationToken.None)));
        }
    }

    /// <summary>
    /// Tests that start the engine share this collection, so no two run at the same time.
    /// </summary>
    [Collection("engine start")]
    public class RemoteClientTests
    {
        // A level in a folder of its own whose client link connects by itself, with the online
        // components its handshake needs.
        internal static (string, string) MatchLevel(string folder, string components = "")
        {
            // The "N" format gives 32 hex digits with no hyphens, making each folder name unique
            // per call.
            var dir = Path.Combine(Path.GetTempPath(), folder + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var level = Path.Combine(dir, "Match.level");
            // The placeholder ONLINE is replaced first, so the DIR inside OnlineComponents is
            // replaced too; the single quotes turn into double quotes before DIR, so any
            // components passed in must use single quotes.
            File.WriteAllText(level, @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'ClientComponent': { '$type': 'Ixtarex.Engine.ClientComponent', 'Links': [{ '$type': 'Ixtarex.Engine.ClientLink', 'Id': 'main' }], 'DefaultServerId': 'main', 'AutoConnect': true },
                    ONLINE
                }
            }".Replace("ONLINE", OnlineComponents + components).Replace('\'', '"').Replace("DIR", dir));
            return (dir, level);
        }

        // The online components a player's handshake needs: the platform, sign-in and localization
        // (its tables in the folder DIR), in a level's JSON with single quotes.
        internal const string OnlineComponents = @"'OnlinePlatformComponent': { '$type': 'Ixtarex.Engine.OnlinePlatformComponent' },
                    'AuthenticationComponent': { '$type': 'Ixtarex.Engine.AuthenticationComponent' },
                    'LocalizationFormatterComponent': { '$type': 'Ixtarex.Engine.LocalizationFormatterComponent', 'TablesLocation': 'DIR', 'SupportedLanguages': ['en'] },
                    'LocalizationComponent': { '$type': 'Ixtarex.Engine.LocalizationComponent' }";

        // The command line names a remote server (clientMode=Remote, remoteIp, port): the link a
        // client world's level configures takes them and connects by itself to the server world
        // that listens there.
        [Fact]
        public void AClientWorldJoinsTheServerItsCommandLineNames()
        {
            // The port is picked before the engine starts, since the command line must name it.
            var port = StandIn.FreePort();
            var (dir, level) = MatchLevel("remote");
            using var standIn = new StandIn();
            // The command line's colon-separated switches set Remote mode, the server's address
            // and the port the client link will use.
            var app = StartTests.StartOnline(standIn, "headless:clientMode=Remote:remoteIp=127.0.0.1:port=" + port);
            try
            {
                // Both worlds are created on the app's thread, as all engine work in these tests
                // is.
                var (server, client) = StartTests.OnAppThread(app, w => (new World(true, true, true), new World(true, true, false)));
                // The server world loads the level first, and the next step waits until it is
                // playing before the embedded server starts.
                StartTests.OnAppThread(app, w => { app.Worlds.Add(server); server.LoadLevel(LevelArguments.FromFile(level)); return 0; });
                StartTests.Until(() => StartTests.OnAppThread(app, w => server.PlayMode == PlayMode.Playing));
                // The server starts listening before the client world loads, so the client link
                // has something to connect to.
                StartTests.OnAppThread(app, w => { server.Server.StartEmbeddedServer(port, 4); app.Worlds.Add(client); client.LoadLevel(LevelArguments.FromFile(level)); return 0; });
                StartTests.Until(() => StartTests.OnAppThread(app, w => client.Client?.CurrentClientLink?.Connection?.State == Connection.ConnectionState.Opened));
                // The room id comes from the mode and port, so port 50000, for example, gives
                // "Remote-50000".
                Assert.Equal("Remote-" + port, StartTests.OnAppThread(app, w => client.Client.CurrentClientLink.Room.Id));
                // The server must hold exactly one connection: the client world's.
                Assert.Single(StartTests.OnAppThread(app, w => server.Server.Connections.ToArray()));
            }
            finally
            {
                StartTests.Stop(app);
                Directory.Delete(dir, true);
            }
        }

        // A command line naming a server still lets a level whose client has no link of its
        // default id load; that client has no current link and stays offline.
        [Fact]
        public void ALevelWithoutTheDefaultLinkLoadsUnderACommandLineServer()
        {
            var (dir, level) = MatchLevel("nolink");
            // This change runs on the finished file, which already has double quotes, so the text
            // searched for uses them too.
            File.WriteAllText(level, File.ReadAllText(level).Replace("\"DefaultServerId\": \"main\"", "\"DefaultServerId\": \"other\""));
            using var standIn = new StandIn();
            var app = StartTests.StartOnline(standIn, "headless:clientMode=Remote:remoteIp=127.0.0.1:port=" + StandIn.FreePort());
            try
            {
                var client = StartTests.OnAppThread(app, w => new World(true, true, false));
                // LoadLevel's task is returned from the app thread and waited here for up to 30
                // seconds.
                var loading = StartTests.OnAppThread(app, w => { app.Worlds.Add(client); return client.LoadLevel(LevelArguments.FromFile(level)); });
                Assert.True(loading.Wait(TimeSpan.FromSeconds(30)));
                // No link has the default id, so the client stays Offline rather than failing to
                // load.
                Assert.Equal(ClientComponent.ClientMode.Offline, StartTests.OnAppThread(app, w => client.Client.CurrentClientMode));
            }
            finally
            {
                StartTests.Stop(app);
                Directory.Delete(dir, true);
            }
        }

        // A clan made from the device of a program hosting its own game (clientMode=Embedded) is
        // its game server's, whose chat starts; the server's own call on another player's clan
        // component runs there too, so the owner's device sees that player's request to join,
        // accepts it, kicks the member and leaves, each on the server.
        [Fact]
        public async Task E18_AClanMadeFromTheDeviceIsTheServersAndItsCallsRunThere()
        {
            // The extra text starts with a comma because it follows the last online component in
            // the level's JSON.
            var (dir, level) = MatchLevel("clan", @",
                'ClanManager': { '$type': 'Ixtarex.Engine.ClanManager', 'UserObjectTemplate': 'DIR/Clan.tx' },
                'SocialManager': { '$type': 'Ixtarex.Engine.SocialManager', 'UserObjectTemplate': 'DIR/Social.tx' }");
            File.WriteAllText(Path.Combine(dir, "Clan.tx"), @"{ '$type': 'Ixtarex.Engine.GameObject', 'ClanComponent': { '$type': 'Ixtarex.Engine.ClanComponent' },
                'ChatComponent': { '$type': 'Ixtarex.Engine.ChatComponent' } }".Replace('\'', '"'));
            File.WriteAllText(Path.Combine(dir, "Social.tx"), @"{ '$type': 'Ixtarex.Engine.GameObject', 'SocialRequestComponent': { '$type': 'Ixtarex.Engine.SocialRequestComponent' } }".Replace('\'', '"'));
            File.WriteAllText(Path.Combine(dir, "Profile.tx"), @"{ '$type': 'Ixtarex.Engine.GameObject', 'Profile': { '$type': 'Ixtarex.Engine.MainProfileComponent' } }".Replace('\'', '"'));
            using var standIn = new StandIn();
            // Embedded mode hosts the game in this program; the environment switcher URL and super
            // credential let the server part through the handshake.
            var app = StartTests.Start("headless:clientMode=Embedded:level=" + level + ":environmentSwitcherUrl=" + standIn.Server.Url + ":superCredential=anonymous:game-server:superPassword=server-secret");
            try
            {
                // Every call to the worlds' components goes through the app's thread via this
                // helper.
                T On<T>(Func<World, T> read) => StartTests.OnAppThread(app, read);
                StartTests.Until(() => On(w => w.Client?.CurrentClientLink?.Connection?.State == Connection.ConnectionState.Opened));
                // In embedded mode the room holds the server world in the same process.
                var server = On(w => ((EmbeddedRoom)w.Client.CurrentClientLink.Room).ServerScene);
                // The player's profile loads on the server once their session is open there.
                void Profile(Session session) => On(w => ServicesTests.UserObject(server.Root, Path.Combine(dir, "Profile.tx"), session.FedId, session));
                // This polls until the world has an initialized component of type T for that user;
                // credentials are compared as strings.
                T Of<T>(World world, Credential fedId) where T : UserComponentBase
                {
                    T found = null;
                    StartTests.Until(() => (found = On(w => ServicesTests.Find<T>(world.Root).FirstOrDefault(c => (string)c.FedId == (string)fedId && c.IsInitialized))) != null);
                    return found;
                }
                Session mine = null;
                // The only server connection is the device's; its session becomes open once the
                // handshake ends.
                StartTests.Until(() => (mine = On(w => server.Server.Connections.Single().Session)) != null);
                Profile(mine);
                // The same user's clan component appears twice: on the device in the app's world
                // and on the server.
                var device = Of<ClanComponent>(app.World, mine.FedId);
                var owner = Of<ClanComponent>(server, mine.FedId);

                // The clan is made through the device's component, but the name is then read on
                // the server's, which is where it must show up.
                Assert.Equal(ClanOperationResult.Success, await On(w => device.CreateClan(default, "Wolves")));
                Assert.Equal("Wolves", On(w => owner.Clan?.Name));
                StartTests.Until(() => On(w => owner.GetComponent<ChatComponent>().ChatRoomState == ChatRoomState.Listening));
                Assert.Equal(ChatOperationResult.Success, await On(w => device.GetComponent<ChatComponent>().SendMessage(default, "hello wolves")));
                // A chat whose listening was cancelled is idle on the server, and the device repairs it there.
                var chat = owner.GetComponent<ChatComponent>();
                var listening = new CancellationTokenSource();
                // The server's chat is restarted with a token the test controls, so cancelling
                // that token can leave the chat idle.
                On(w => { chat.StopServer(); chat.StartServer(listening.Token).FireAndForgetTask(); return 0; });
                StartTests.Until(() => On(w => chat.ChatRoomState == ChatRoomState.Listening));
                listening.Cancel();
                StartTests.Until(() => On(w => chat.ChatRoomState == ChatRoomState.DisconnectedIdleRoom));
                // RepairConnection is a non-public instance method, so it is reached through
                // reflection.
                var repair = typeof(ChatComponent).GetMethod("RepairConnection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Invoke returns object, so the result is cast back to the method's
                // Task<ChatOperationResult> before awaiting.
                Assert.Equal(ChatOperationResult.Success, await On(w => (Task<ChatOperationResult>)repair.Invoke(device.GetComponent<ChatComponent>(), new object[] { CancellationToken.None })));
                StartTests.Until(() => On(w => chat.ChatRoomState == ChatRoomState.Listening));
                // A second user signs in, and their profile is loaded on the server so their clan
                // component exists there.
                var ben = await standIn.SignIn("ben");
                Profile(ben);
                var member = Of<ClanComponent>(server, ben.FedId);
                Assert.Equal(ClanOperationResult.Success, await On(w => member.JoinClan(default, owner.Clan.Id)));
                // The owner's pending social requests are read on the device, showing the server's
                // join call reached them.
                var requests = Of<SocialRequestComponent>(app.World, mine.FedId);
                var pending = Assert.Single(await On(w => requests.GetPendingRequests()));
                // The requester's credential is the second user's sign-in name with the anonymous
                // prefix.
                Assert.Equal("anonymous:ben", (string)pending.Requester.Credential);
                await On(w => requests.MakeChoiceOnPendingRequest(SocialApi.RequestOperation.accept, pending.Id, default));
                Assert.Equal(ClanOperationResult.Success, await On(w => device.KickMember(default, ben.FedId)));
                Assert.Equal(ClanOperationResult.Success, await On(w => device.LeaveClan(default, true)));
                // After the owner leaves with true passed in, the server's component holds no
                // clan.
                Assert.Null(On(w => owner.Clan));
            }
            finally
            {
                StartTests.Stop(app);
                Directory.Delete(dir, true);
            }
        }

        // A program hosting its own game links its device to the account of another device's
        // transfer code, once the game has saved, and signs in again as that account.
        [Fact]
        public async Task E17_ATransferCodeFromAnotherDeviceSignsThisProgramInAsThatAccount()
        {
            var (dir, level) = MatchLevel("link");
            using var standIn = new StandIn();
            var app = StartTests.Start("headless:clientMode=Embedded:level=" + level + ":environmentSwitcherUrl=" + standIn.Server.Url + ":superCredential=anonymous:game-server:superPassword=server-secret");
            try
            {
                StartTests.Until(() => StartTests.OnAppThread(app, w => w.Client?.CurrentClientLink?.Connection?.State == Connection.ConnectionState.Opened));
                var eve = await standIn.SignIn("eve");
                // The transfer code comes from another signed-in account, not from this program's
                // own session.
                var code = await eve.GetTransferCode(default);
                var authentication = StartTests.OnAppThread(app, w => w.Authentication);
                // The link waits for this handler; completing its source with true lets it go on.
                authentication.WillLinkAccount += (_, saved) => saved.SetResult(true);
                Assert.True(await StartTests.OnAppThread(app, w => authentication.LinkAnonymousSession(code.Code, default)));
                // Linking signs the program in again, so the test waits for the new session to
                // open and the client connection to reopen.
                StartTests.Until(() => StartTests.OnAppThread(app, w => authentication.Session?.IsOpen == true && w.Client.CurrentClientLink.Connection?.State == Connection.ConnectionState.Opened));
                // The session's FedId must now be the other account's.
                Assert.Equal((string)eve.FedId, StartTests.OnAppThread(app, w => (string)authentication.Session.FedId));
            }
            finally
            {
                StartTests.Stop(app);
                Directory.Delete(dir, true);
            }
        }
    }

    [Collection("engine start")]
    public class ServerManagerTests
    {
        // The server switch makes the main world the local server's; the command line's
        // environment switcher and super credential, each cut at its ':' by the launcher, let a
        // client world through the handshake there.
        [Fact]
        public void TheServerSwitchHostsTheMainWorld()
        {
            var port = StandIn.FreePort();
            var (dir, level) = RemoteClientTests.MatchLevel("server");
            using var standIn = new StandIn();
            // The server switch plus the same environment switcher and super credential as the
            // embedded tests start the main world as the local server.
            var app = StartTests.Start("headless:server:port=" + port + ":level=" + level + ":environmentSwitcherUrl=" + standIn.Server.Url + ":superCredential=anonymous:game-server:superPassword=server-secret");
            try
            {
                // ServerManager.Port is static and must match the port from the command line.
                Assert.Equal(port, ServerManager.Port);
                Assert.Equal(standIn.Server.Url, app.Args.EnvironmentSwitcherUrl);
                // The arguments are changed after start, so the client world created next connects
                // to the local server in Remote mode.
                app.Args.ClientMode = ClientComponent.ClientMode.Remote;
                app.Args.RemoteIp = "127.0.0.1";
                var client = StartTests.OnAppThread(app, w => new World(true, true, false));
                StartTests.OnAppThread(app, w => { app.Worlds.Add(client); client.LoadLevel(LevelArguments.FromFile(level)); return 0; });
                StartTests.Until(() => StartTests.OnAppThread(app, w => client.Client?.CurrentClientLink?.Connection?.State == Connection.ConnectionState.Opened));
                // The main world took the connection and synchronizes as its server.
                Assert.Single(StartTests.OnAppThread(app, w => w.Server.Connections.ToArray()));
                // The main world took the client's connection and synchronizes as a connected
                // server.
                Assert.True(StartTests.OnAppThread(app, w => w.Synchronization.IsServer && w.Synchronization.IsConnected));
            }
            finally
            {
                StartTests.Stop(app);
                Directory.Delete(dir, true);
            }
        }

        // The server lets go of an ENet socket once it is disposed, so the next channel makes a
        // new one.
        [Fact]
        public void ServerDropsItsDisposedEnetSocket()
        {
            var dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The level has only a ServerComponent, so the test looks at the server's ENet
                // socket alone.
                StartTests.PlayLevel(dir, "'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'ServerComponent': { '$type': 'Ixtarex.Engine.ServerComponent' } }", app =>
                    Assert.True(StartTests.OnAppThread(app, w =>
                    {
                        w.Server.CreateEnetSocket();
                        w.Server.EnetSocket.Dispose();
                        // The property must be null once the socket is disposed, so the next
                        // channel creates a new socket.
                        return w.Server.EnetSocket == null;
                    })));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The local server listens on the port of the command line; a client that logs in there
        // goes through the controller's login and is given its slot.
        [Fact]
        public async Task LocalServerAcceptsAClientOnItsPort()
        {
            var port = StandIn.FreePort();
            // Without the server switch no server starts at launch, so the test starts one below.
            var app = StartTests.Start("headless:port=" + port);
            try
            {
                // The server listens on the port from the command line, as the assert below
                // checks.
                ServerManager.StartServer();
                Assert.Equal(port, ServerManager.Port);
                var client = new AnubisClientSocket(null);
                await TcpTests.Pump(client, client.Login("127.0.0.1", port, new RoomUser(name: "Dee"), CancellationToken.None));
                var reply = await TcpTests.Pump(client, client.SendAnubisRequest(LobbyApi.ConnectGame("room"), CancellationToken.None));
                // The client went through the controller's login and received the controller's
                // slot "0000".
                Assert.Equal("0000", (string)reply["slot"]);
            }
            finally
            {
                // The server is stopped before the app so its listening port is released.
                ServerManager.StopServer();
                StartTests.Stop(app);
            }
        }
    }
}
