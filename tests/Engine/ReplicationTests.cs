using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Ixtarex.OnlinePlatform.Lobby;
using Ixtarex.Tests.Online;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    [Collection("engine start")]
    public class ReplayTests
    {
        // Frames of commands run on the commander are recorded and saved; a second start loads the
        // file and plays its initialization frame and frames back to the same end state (the
        // commander's seeded random).
        [Fact]
        public void RecordedFramesPlayBackToTheSameEndState()
        {
            var dir = Path.Combine(Path.GetTempPath(), "replay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var level = Path.Combine(dir, "Match.level");
            var file = Path.Combine(dir, "Match.replay");
            File.WriteAllText(level, @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'CommanderComponent': { '$type': 'Ixtarex.Engine.CommanderComponent' },
                    'LevelReplayComponent': { '$type': 'Ixtarex.Engine.LevelReplayComponent' }
                }
            }".Replace('\'', '"'));
            var expected = new FastRandom(42).NextUInt();
            try
            {
                var app = StartTests.Start("headless:level=" + level);
                try
                {
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                    StartTests.OnAppThread(app, w =>
                    {
                        var commander = w.Commander;
                        var init = new CommanderComponent.Frame(0);
                        init.AddCommand("SetState", commander, CommanderComponent.StateType.Initialized);
                        var seed = new CommanderComponent.Frame(3);
                        seed.AddCommand("SetRandomSeed", commander, 42);
                        var stamp = new CommanderComponent.Frame(6);
                        stamp.AddCommand("SetTimeStamp", commander, new DateTime(2020, 1, 1));
                        commander.AddFrame(init);
                        commander.AddFrame(seed);
                        commander.AddFrame(stamp);
                        return 0;
                    });
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.Commander.FutureFrames.Count == 0));
                    Assert.Equal(2, StartTests.OnAppThread(app, w => w.LevelReplay.GetReplay().Frames.Count()));
                    StartTests.OnAppThread(app, w => { w.LevelReplay.SaveReplayToFile(file); return 0; });
                }
                finally
                {
                    StartTests.Stop(app);
                }

                app = StartTests.Start("headless:level=" + level);
                try
                {
                    StartTests.Until(() => StartTests.OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                    var completed = false;
                    StartTests.OnAppThread(app, w =>
                    {
                        w.LevelReplay.OnReplayCompleted += sender => completed = true;
                        var replay = Replay.FromFile(file, w.SceneSerializersSettings);
                        w.Commander.AddFrame(replay.InitializationFrame);
                        w.LevelReplay.LoadReplay(replay);
                        return 0;
                    });
                    StartTests.Until(() => completed);
                    Assert.Equal(expected, StartTests.OnAppThread(app, w => w.Commander.Random.NextUInt()));
                    Assert.Equal(new[] { 0, 3, 6 }, StartTests.OnAppThread(app, w => w.Commander.PastFrames.Select(f => f.FrameId).ToArray()));
                }
                finally
                {
                    StartTests.Stop(app);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // A remote request's response whose value names an object this side no longer has is
        // sent as cancelled, through the serializers the world registers.
        [Fact]
        public void AResponseWhoseObjectIsGoneIsSentAsCancelled()
        {
            var app = StartTests.Start("headless");
            try
            {
                var read = StartTests.OnAppThread(app, w =>
                {
                    var stream = new BitStream(w.SceneSerializersSettings, BitStream.AccessMode.Write);
                    stream.Write(new RemoteRequestContext.Response(RemoteRequestContext.Response.ResponseCode.Success, new BitStream.UnresolvedGameObject(w, 999), 7));
                    return new BitStream(stream.Pack(), w.SceneSerializersSettings).Read<RemoteRequestContext.Response>();
                });
                Assert.Equal(RemoteRequestContext.Response.ResponseCode.Cancelled, read.Result);
                Assert.Equal(7u, read.Id);
            }
            finally
            {
                StartTests.Stop(app);
            }
        }
    }

    // A component of the level that both sides load: the client calls Hit on the server, whose
    // Score reaches the client.
    public class Scoreboard : Component
    {
        [Sync]
        public int Score { get; set; }

        [SyncReliable]
        public string Leader { get; set; }

        public string Hits = "";

        // Only the server may call Reset; the server calls Announce on its clients.
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Any, true)]
        public void Reset()
        {
            if (this.RemoteCall().CheckAndInvoke())
                return;
            Hits = "";
        }

        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        public void Announce(string text)
        {
            if (this.RemoteCall().CheckAndInvoke(text))
                return;
            Hits += text;
        }

        public string Commands = "";

        // A command: run in a frame of the commander, with the frame's id.
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void Add(int points)
        {
            if (this.RemoteCommand().CheckAndInvoke(points))
                return;
            Commands += World.Commander.FrameId + ":" + points + " ";
        }

        // Answered by the server: twice n; a negative n fails, zero is cancelled.
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public async Task<int> Double(int n)
        {
            var request = this.RemoteRequest();
            if (request.ShouldInvoke)
                return (int)await request.InvokeAsync(n);
            await Task.Yield();
            if (n < 0)
                throw new ArgumentException("negative");
            if (n == 0)
                throw new OperationCanceledException();
            return n * 2;
        }

        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public void Hit(string who, int points)
        {
            if (this.RemoteCall().CheckAndInvoke(who, points))
                return;
            Hits += who + " " + points;
        }
    }

    // The game's messaging session on the server: the messages fetched for the player are
    // processed, then deleted.
    public class GameMessaging : MessagingSessionComponent
    {
        public readonly List<string> Processed = new List<string>();

        protected override void Init()
        {
            base.Init();
            if (World.IsServer())
            {
                GetTransport(MessagingTransportType.inbox).MessageReceived += (_, messages) =>
                {
                    Processed.AddRange(messages.Select(m => m.Message));
                    ConfirmProcessed(CancellationToken).FireAndForgetTask();
                };
            }
        }
    }

    // A client world of the started program connects in Embedded mode: it starts a server world
    // on the same level, whose embedded server it joins on 127.0.0.1; both sign in at the
    // federation stand-in.
    [Collection("engine start")]
    public partial class ConnectionTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "connection-" + Guid.NewGuid().ToString("N"));
        readonly StandIn standIn = new StandIn();
        readonly GameApplication app;
        World client;
        World server;

        public ConnectionTests()
        {
            Directory.CreateDirectory(dir);
            app = StartTests.StartOnline(standIn);
        }

        public void Dispose()
        {
            StartTests.Stop(app);
            standIn.Dispose();
            Directory.Delete(dir, true);
        }

        T On<T>(World world, Func<T> action)
        {
            var result = default(T);
            app.Context.Send(_ => result = action(), null);
            return result;
        }

        Scoreboard Board(World world, string name = "Board") => On(world, () => world.Root.GetChildByName(name).GetComponent<Scoreboard>());

        // The level (the server scene loads it too) may hold more level components.
        void Load(string components = null)
        {
            var level = Path.Combine(dir, "Match.level");
            File.WriteAllText(level, @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'ClientComponent': { '$type': 'Ixtarex.Engine.ClientComponent' },
                    'CommanderComponent': { '$type': 'Ixtarex.Engine.CommanderComponent' },
                    'MatchmakingComponent': { '$type': 'Ixtarex.Engine.MatchmakingComponent', 'ServerType': 'arena' },
                    'LocalStorageComponent': { '$type': 'Ixtarex.Engine.LocalStorageComponent' },
                    ONLINE
                },
                'Board': { '$type': 'Ixtarex.Engine.GameObject', 'Scoreboard': { '$type': 'Ixtarex.Tests.Engine.Scoreboard' } },
                'Ghost': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'Scoreboard': { '$type': 'Ixtarex.Tests.Engine.Scoreboard' },
                    'UnsynchronizableComponent': { '$type': 'Ixtarex.Engine.UnsynchronizableComponent' }
                }
            }".Replace("ONLINE", RemoteClientTests.OnlineComponents + (components == null ? "" : ", " + components)).Replace('\'', '"').Replace("DIR", dir));
            client = Play(false);
        }

        // A world beside the program's (a server's, or a client's) that plays the level.
        World Play(bool isServer)
        {
            var world = On(app.World, () =>
            {
                var made = new World(true, true, isServer);
                app.Worlds.Add(made);
                made.LoadLevel(LevelArguments.FromFile(Path.Combine(dir, "Match.level")));
                return made;
            });
            StartTests.Until(() => On(world, () => world.PlayMode == PlayMode.Playing));
            return world;
        }

        // signedIn: what a test does once the device is signed in and holds its link, before it connects.
        async Task Connect(string components = null, Func<Session, Task> signedIn = null, bool udpChannels = false)
        {
            Load(components);
            var link = On(client, () =>
            {
                var link = new ClientLink(client.Client, "main");
                link.Settings.ClientMode = ClientComponent.ClientMode.Embedded;
                link.Settings.MaxConnections = 4;
                link.Settings.EnableReliableChannel = link.Settings.EnableUnreliableChannel = udpChannels;
                // As the client does for the links of its template.
                link.SaveSettings();
                client.Client.Links.Add(link);
                client.Client.CurrentServerId = "main";
                return link;
            });
            if (signedIn != null)
            {
                Assert.True(await On(client, () => client.Authentication.Connect(CancellationToken.None)));
                await signedIn(On(client, () => client.Authentication.Session));
            }
            var connected = On(client, () => client.Client.Connect(link, CancellationToken.None));
            Assert.True(await connected);
            server = On(client, () => ((EmbeddedRoom)client.Client.Links[0].Room).ServerScene);
        }

        [Fact]
        public async Task ClientAndServerCompleteTheHandshakeEachWithItsSession()
        {
            await Connect();
            var connection = On(server, () => server.Server.Connections.ToArray().Single());
            StartTests.Until(() => On(server, () => connection.Session != null));
            Assert.Equal(On(client, () => (string)client.Authentication.Session.FedId), On(server, () => (string)connection.Session.FedId));
            Assert.True(On(client, () => client.Client.Links[0].Connection.State == Connection.ConnectionState.Opened));
        }

        // The player's connection, once closed, is dropped by its embedded server: the server's
        // end of the socket sees the stream end.
        [Fact]
        public async Task AClosedConnectionIsDroppedByItsServer()
        {
            await Connect();
            var dropped = false;
            On(server, () => { server.Server.ConnectionClosed += (s, c) => dropped = true; return 0; });
            Assert.True(await On(client, () => client.Client.CloseConnection(client.Client.Links[0], CancellationToken.None)));
            StartTests.Until(() => dropped);
            Assert.Empty(On(server, () => server.Server.Connections.ToArray()));
        }

        // A server taken down closes the player's open connection and tells of it once.
        [Fact]
        public async Task AServerTakenDownClosesItsConnectionOnce()
        {
            await Connect();
            var closed = 0;
            On(server, () =>
            {
                server.Server.ConnectionClosed += (s, c) => closed++;
                server.Server.GameObject.RemoveComponent(server.Server);
                return 0;
            });
            Assert.Equal(1, closed);
        }

        // Commands given on an object with synced members (its network id came from the server)
        // are recorded; a new world of the level plays the saved recording and runs them there.
        [Fact]
        public async Task ARecordingPlaysBackIntoANewWorldOnItsSyncedObjects()
        {
            await Connect("'LevelReplayComponent': { '$type': 'Ixtarex.Engine.LevelReplayComponent' }");
            var board = Board(client);
            StartTests.Until(() => On(client, () => client.Synchronization.GetGameObjectNetworkId(board.GameObject)) != -1);
            On(client, () =>
            {
                var init = new CommanderComponent.Frame(0);
                init.AddCommand("SetState", client.Commander, CommanderComponent.StateType.Initialized);
                client.Commander.AddFrame(init);
                board.Add(5);
                return 0;
            });
            StartTests.Until(() => On(client, () => board.Commands) != "");
            var file = Path.Combine(dir, "Match.replay");
            On(client, () => { client.LevelReplay.SaveReplayToFile(file); return 0; });

            var replayed = Play(false);
            var completed = false;
            On(replayed, () =>
            {
                replayed.LevelReplay.OnReplayCompleted += sender => completed = true;
                var replay = Replay.FromFile(file, replayed.SceneSerializersSettings);
                replayed.Commander.AddFrame(replay.InitializationFrame);
                replayed.LevelReplay.LoadReplay(replay);
                return 0;
            });
            StartTests.Until(() => completed);
            Assert.Equal(On(client, () => board.Commands), On(replayed, () => Board(replayed).Commands));
        }

        // A player whose embedded game has its UDP channels open discovers the rooms of this
        // machine, those of the server worlds alone (a client world runs no server to advertise),
        // and joins another host's on an ENet peer of its own; its game keeps its peer when it
        // leaves that room.
        [Fact]
        public async Task APlayerInAGameJoinsAnotherDiscoveredHostOnAPeerOfItsOwn()
        {
            var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            P2P.DiscoveryEndPoint = (IPEndPoint)probe.Client.LocalEndPoint;
            probe.Dispose();
            await Connect("'P2PServerComponent': { '$type': 'Ixtarex.Engine.P2PServerComponent', 'RouteProbeHost': '127.0.0.1' }", udpChannels: true);
            var host = Play(true);
            var port = On(host, () => { host.Server.StartEmbeddedServer(0, 4); return host.Server.GetEmbededServerPort(); });
            var ports = new[] { On(server, () => server.Server.GetEmbededServerPort()), port };

            var rooms = new List<Room>();
            Action<Room> discovered = room => { lock (rooms) rooms.Add(room); };
            var stale = P2P.discoveredSocket;
            P2P.OnRoomDiscovered += discovered;
            try
            {
                StartTests.Until(() => P2P.discoveredSocket != stale);
                P2P.Discover();
                P2P.Discover();
                StartTests.Until(() => { lock (rooms) return rooms.Count(r => r.ControllerPort == port) == 2; });
            }
            finally
            {
                P2P.OnRoomDiscovered -= discovered;
            }
            lock (rooms)
                Assert.All(rooms, r => Assert.Contains(r.ControllerPort, ports));

            var game = On(client, () => client.Client.Links[0]);
            var room = rooms.First(r => r.ControllerPort == port);
            On(client, () => { new P2PRoom(room, client).Connect(); return 0; });
            StartTests.Until(() => On(client, () => client.Client.Links.Any(l => l.Id == room.Name && l.IsReady)));
            var joined = On(client, () => client.Client.Links.Single(l => l.Id == room.Name));
            UdpSocket Udp(ClientLink link) => (UdpSocket)link.Connection.GetChannel(TransportProtocol.Unreliable, false).Socket;
            Assert.True(On(client, () => Udp(joined).IsConnected && Udp(game).IsConnected));
            Assert.NotEqual(On(client, () => Udp(game).EnetPeerId), On(client, () => Udp(joined).EnetPeerId));
            Assert.Single(On(host, () => host.Server.Connections.ToArray()));

            On(client, () => { client.Client.Disconnect(joined); return 0; });
            StartTests.Until(() => On(client, () => client.Client.EnetSocket.ConnectedPeers) == 1);
            Assert.True(On(client, () => Udp(game).IsConnected));
        }

        // An unreliable channel opened on a player's connection and closed again takes its UDP
        // socket with it.
        [Fact]
        public async Task AChannelClosedAgainClosesItsSocket()
        {
            await Connect();
            var link = On(client, () => client.Client.Links[0]);
            await On(client, () => link.ToggleUnreliableChannel(true, CancellationToken.None));
            var udp = On(client, () => (UdpSocket)link.Connection.GetChannel(TransportProtocol.Unreliable, false).Socket);
            Assert.True(On(client, () => udp.IsConnected));
            await On(client, () => link.ToggleUnreliableChannel(false, CancellationToken.None));
            Assert.False(On(client, () => udp.IsConnected));
        }

        // The engine's links make a room in the lobby (found through the federation), change and
        // launch it; another link (the same player's) joins it and leaves; the owner deletes it.
        [Fact]
        public async Task LinksMakeJoinLaunchAndDropARoomInTheLobby()
        {
            Load();
            var none = CancellationToken.None;
            var (owner, guest) = On(client, () => (new ClientLink(client.Client, "owner"), new ClientLink(client.Client, "guest")));
            On(client, () => { client.Client.Links.Add(owner); client.Client.Links.Add(guest); return 0; });
            Assert.True(await On(client, () => client.Authentication.Connect(none)));
            owner.Settings.RoomUser = new RoomUser(name: "Ann");
            guest.Settings.RoomUser = new RoomUser(name: "Bob");
            owner.Settings.ServerType = "arena";
            await On(client, () => owner.CreateRoom(none));
            guest.Settings.RoomId = owner.Room.Id;
            guest.Settings.LobbyHost = owner.Room.LobbyHost;
            guest.Settings.LobbyPort = owner.Room.LobbyPort;
            await On(client, () => guest.JoinRoom(none));
            await On(client, () => owner.UpdateRoom(new Dictionary<string, object> { { "mode", "free" } }, none));
            await On(client, () => owner.LaunchGame(none));
            Assert.Equal("free", (string)owner.Room["mode"]);
            Assert.True(owner.Room.GameStarted);
            Assert.Equal(owner.Room.Id, guest.Room.Id);
            await On(client, () => guest.LeaveRoom(none));
            Assert.Null(guest.Room);
            await On(client, () => owner.DeleteRoom(none));
            Assert.Null(owner.Room);
            Assert.Null(await On(client, () => guest.GetRoomInfo(guest.Settings.RoomId, none)));
        }

        // A link automatches through the server it is connected to, whose matchmaking asks the
        // matchmaker for the player; another quick-launches; both rooms are then found.
        [Fact]
        public async Task LinksGetRoomsFromTheMatchmakerAndFindThem()
        {
            await Connect();
            var none = CancellationToken.None;
            var (automatch, quick) = On(client, () => (new ClientLink(client.Client, "automatch"), new ClientLink(client.Client, "quick")));
            automatch.Settings.ClientMode = ClientComponent.ClientMode.Automatch;
            quick.Settings.ClientMode = ClientComponent.ClientMode.QuickLaunch;
            quick.Settings.ServerType = "arena";
            var matched = await On(client, () => client.Client.GetRoom(automatch, null, none));
            var launched = await On(client, () => client.Client.GetRoom(quick, null, none));
            Assert.Same(matched, automatch.Room);
            Assert.Equal(On(client, () => (string)client.Authentication.Session.FedId), (string)matched.Members.Single().FedId);
            Assert.NotEqual(matched.Id, launched.Id);
            await On(client, () => client.Client.FindRooms(quick, none));
            Assert.Equal(new[] { matched.Id, launched.Id }, quick.AvailableRooms.Select(r => r.Id));
        }

        // A quick-launched room's game runs on a game server (the embedded server's world), which
        // the matchmaker's room names as its controller: the link connects on to it.
        [Fact]
        public async Task AQuickLaunchedLinkConnectsOnToItsRoomsGameServer()
        {
            await Connect();
            standIn.Server.Lobby.GameServerPort = On(server, () => server.Server.GetEmbededServerPort());
            var quick = On(client, () => new ClientLink(client.Client, "quick"));
            quick.Settings.ClientMode = ClientComponent.ClientMode.QuickLaunch;
            quick.Settings.ServerType = "arena";
            On(client, () => { client.Client.Links.Add(quick); return 0; });
            Assert.True(await On(client, () => client.Client.Connect(quick, CancellationToken.None)));
            Assert.Equal(Connection.ConnectionState.Opened, On(client, () => quick.Connection.State));
        }

        [Fact]
        public async Task ARemoteMethodCalledOnTheClientRunsOnTheServer()
        {
            await Connect();
            var board = Board(client);
            On(client, () => { board.Hit("ann", 3); return 0; });
            StartTests.Until(() => On(server, () => Board(server).Hits) == "ann 3");
            Assert.Equal("", board.Hits);
        }

        [Fact]
        public async Task ASyncPropertyChangedOnTheServerReachesTheClient()
        {
            await Connect();
            On(server, () => Board(server).Score = 42);
            StartTests.Until(() => On(client, () => Board(client).Score) == 42);
        }

        // The client may not call a server-only method: it is refused before anything is sent
        // (once the program's main world runs, as it does in play). The server's call of a client
        // method runs on the client, not on the server.
        [Fact]
        public async Task ForbiddenCallsAreRefusedAndTheServerCallsItsClients()
        {
            await Connect();
            var main = Path.Combine(dir, "Main.level");
            File.WriteAllText(main, @"{ ""$type"": ""Ixtarex.Engine.GameObject"" }");
            On(app.World, () => { app.World.LoadLevel(LevelArguments.FromFile(main)); return 0; });
            StartTests.Until(() => On(app.World, () => app.World.IsRunning));
            var board = Board(client);
            Assert.IsType<UnauthorizedRemoteCallerException>(On(client, () => Record.Exception(board.Reset)));
            On(server, () => { Board(server).Announce("start"); return 0; });
            StartTests.Until(() => On(client, () => board.Hits) == "start");
            Assert.Equal("", On(server, () => Board(server).Hits));
        }

        // A remote request gives back the server's result, its error or its cancellation.
        [Fact]
        public async Task ARemoteRequestReturnsTheServersAnswer()
        {
            await Connect();
            var board = Board(client);
            Assert.Equal(42, await On(client, () => board.Double(21)));
            var failed = await Assert.ThrowsAsync<RemoteRequestException>(() => On(client, () => board.Double(-1)));
            Assert.Equal("negative", failed.Message);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => On(client, () => board.Double(0)));
        }

        // A [SyncReliable] member reaches the client with its object's network id; the members of
        // an object marked unsynchronizable stay on the server.
        [Fact]
        public async Task ReliableMembersCarryTheNetworkIdAndUnsynchronizableObjectsStayOut()
        {
            await Connect();
            On(server, () => { Board(server).Leader = "ann"; Board(server, "Ghost").Score = 7; return Board(server).Score = 1; });
            StartTests.Until(() => On(client, () => Board(client).Leader) == "ann" && On(client, () => Board(client).Score) == 1);
            var id = On(server, () => server.Synchronization.GetGameObjectNetworkId(Board(server).GameObject));
            Assert.NotEqual(-1, id);
            Assert.Same(Board(client).GameObject, On(client, () => client.Synchronization.GetGameObjectByNetworkId(id)));
            Assert.Equal(0, On(client, () => Board(client, "Ghost").Score));
        }

        // Commands the client gives are queued in frames that run on the client and, at the same
        // frame ids, on the server.
        [Fact]
        public async Task CommandFramesRunInLockStepOnBothSides()
        {
            await Connect();
            var board = Board(client);
            // Read in the same call, before any later frame can run the queued command.
            var atOnce = On(client, () =>
            {
                var init = new CommanderComponent.Frame(0);
                init.AddCommand("SetState", client.Commander, CommanderComponent.StateType.Initialized);
                client.Commander.AddFrame(init);
                board.Add(5);
                return board.Commands;
            });
            Assert.Equal("", atOnce);
            StartTests.Until(() => On(client, () => client.Commander.FrameId) > 3);
            On(client, () => { board.Add(2); return 0; });
            StartTests.Until(() => On(server, () => Board(server).Commands).Split(' ').Length == 3);
            Assert.Equal(On(client, () => board.Commands), On(server, () => Board(server).Commands));
            Assert.StartsWith("0:5 ", board.Commands);
        }

        // The server's messaging manager gives the connection its messaging session; the client's
        // copy has the server fetch the player's messages, which the game processes and deletes, and
        // its transport posts as the player.
        [Fact]
        public async Task TheServerFetchesDeletesAndPostsAConnectionsMessages()
        {
            var user = Path.Combine(dir, "Messaging.tx");
            File.WriteAllText(user, @"{ '$type': 'Ixtarex.Engine.GameObject', 'AlertsComponent': { '$type': 'Ixtarex.Engine.AlertsComponent' }, 'MessagingSessionComponent': { '$type': 'Ixtarex.Tests.Engine.GameMessaging' } }".Replace('\'', '"'));
            await Connect("'MessagingManager': { '$type': 'Ixtarex.Engine.MessagingManager', 'UserObjectTemplate': '" + user + "' }");
            var fedId = On(client, () => client.Authentication.FedId);
            GameMessaging messaging = null;
            StartTests.Until(() => (messaging = On(server, () => server.Messaging.GetUserComponent<GameMessaging>(fedId))) != null);

            var ben = await standIn.SignIn("ben");
            await ben.GetService<Ixtarex.OnlinePlatform.MessagingService>().GetMessaging("inbox").PostMessage(fedId, "hello", alertKairos: true);
            StartTests.Until(() => On(server, () => messaging.Processed.Contains("hello")));
            var mine = On(client, () => client.Authentication.Session).GetService<Ixtarex.OnlinePlatform.MessagingService>().GetMessaging("inbox");
            StartTests.Until(() => mine.RetrieveMessages(default).Result.Messages.Count == 0);

            await On(server, () => messaging.GetTransport(MessagingTransportType.inbox).PostMessage(ben.FedId, "hello ben"));
            var inbox = await ben.GetService<Ixtarex.OnlinePlatform.MessagingService>().GetMessaging("inbox").RetrieveMessages(default);
            Assert.Equal("hello ben", Assert.Single(inbox.Messages).Message);
        }
    }
}
