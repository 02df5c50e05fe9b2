namespace Ixtarex.Engine
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;
	using Ixtarex.OnlinePlatform;
	using Ixtarex.Util;
	using Newtonsoft.Json.Linq;
	using System.Runtime.InteropServices;
	using MonoTouch;
	using System.Diagnostics;

	/// <summary>
	/// The class is used to handle requests from clients and creates a device which is use to simulate online connection.
	/// </summary>
	public class ServerManager
	{
		// Indicates the port from which the server start to listen {Default = 51737}
		public const int DefaultLocalPort = 51737;

		/// <summary>
		/// Start or Stop engine's server. 
		/// A START-ed server is capable of accepting client engines and run with a virtual connection.
		/// </summary>
		/// <param name="path">The file path for the unix domain socket</param>
		/// <param name="onConnectionClosed">method which will be callback when anubis server closed</param>
		/// <param name="localPort">The port which local anubis server use to listening </param>
		/// <param name="tunneling">Indicate use http proxy {Default: false}</param>
		/// <returns>Indicate the port of HTTP proxy or the platform's pipe number using by local anubis server</returns>
		[DllImport("nativeengine", EntryPoint = "ServerManager_private_StartServer", CallingConvention = CallingConvention.Cdecl)]
		private static extern int ServerManager_private_StartServer(string path, OnAnubisMessageReceivedFunction onAnubisMessageReceived, OnConnectionClosedFunction onConnectionClosed, int localPort, [MarshalAs(UnmanagedType.U1)]bool tunneling);
		
		/// <summary>
		/// Stop server manually
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "ServerManager_private_Shutdown", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ServerManager_private_Shutdown();

		/// <summary>
		/// Check the game activity type whether local server or not
		/// </summary>
		/// <returns>Return true if the game is running on a local engine</returns>
		[DllImport("nativeengine", EntryPoint = "ServerManager_IsLocalServer", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool ServerManager_IsLocalServer();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void OnAnubisMessageReceivedFunction(string clientData, int socket);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void OnConnectionClosedFunction();

		// Store the slot information and world which need to update {clientSlot:world}
		private static List<SlotInfo> slotInfos = new List<SlotInfo>();
		private static Dictionary<string, Room> roomInfos = new Dictionary<string, Room>();

		// Event handlers for startServer and stopServer
		static OnConnectionClosedFunction OnConnectionClosedDelegate = OnConnectionClosed;
		/// <summary>
		/// Held in static fields so the delegates passed to native code stay reachable for as long
		/// as the native server may call them back; a delegate created inline at the call could be
		/// collected while native code still holds the pointer.
		/// </summary>
		static OnAnubisMessageReceivedFunction OnAnubidMessageReceivedDelegate = OnAnubisMessageReceived;

		// trigger when server started
		public static event EventHandler ServerStarted;

		// trigger when server stoped
		public static event EventHandler ServerStopped;

		public static int Port { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether the slot will be generate when the client slot is empty
		/// </summary>
		public static bool GenerateSlot { get; set; }

		/// <summary>
		/// Gets the value indicating whether the game is running on a local engine
		/// </summary>
		public static bool LocalServer { get { return IsLocalServer(); } }
		
		/// <summary>
		/// Subscribing here ties slot cleanup to world removal, so a removed world's slots and room
		/// entries are dropped before another client can be routed to it.
		/// </summary>
		static ServerManager()
		{
			GameApplication.Instance.WorldRemoved += Instance_WorldRemoved;
		}

		[MonoPInvokeCallback(typeof(OnConnectionClosedFunction))]
		private static void OnConnectionClosed()
		{
			// Runs when the native side reports the connection closed; shutting down the native
			// server and then stopping the main loop ends the process's run rather than waiting
			// for another client.
			private_Shutdown();
			MainLoop.Stop();
		}

		[MonoPInvokeCallback(typeof(OnAnubisMessageReceivedFunction))]
		private static void OnAnubisMessageReceived(string message, int socket)
		{
			// On a local server the message text is ignored and the socket goes through the
			// AnubisServerSocket handshake; otherwise the message is JSON, and a "slot" key marks
			// a client connection while anything else is treated as room details.
			if (LocalServer)
			{
				MoreAsync.FireAndForgetTask(OnClientConnectedAsync(socket));
			}
			else
			{
				// A message that fails to parse or build is dropped silently, so one bad message
				// does not break the native callback.
				try
				{
					JObject data = Json.LoadObject(message);
					if (data["slot"] != null)
						OnClientConnected(data, socket);
					else
						OnRoomInfo(data);
				}
				catch (Exception e) { }
			}
		}

		private static void OnClientConnected(JObject clientData, int socket)
		{
			OnClientConnected(clientData, new TcpNativeSocket(socket));
		}

		private static void OnClientConnected(JObject clientData, ITcpSocket socket)
		{
			try
			{
				MoreAsync.FireAndForgetTask(AddClientAsync(new ClientConnectionData(clientData), socket, CancellationToken.None));
			}
			catch (Exception e) { }
		}

		private static async Task OnClientConnectedAsync(int socket)
		{
			try
			{
				var anubisSocket = new AnubisServerSocket(new TcpNativeSocket(socket));
				await anubisSocket.WaitForClientConnection(CancellationToken.None);

				// Builds the same JSON shape a dedicated server receives, so both paths share
				// ClientConnectionData and AddClientAsync.
				OnClientConnected(new JObject { { "credential", anubisSocket.Credential.ToString() }, { "fed_id", anubisSocket.FedId } }, anubisSocket);
			}
			catch (Exception e) { }
		}

		private static void OnRoomInfo(JObject roomInfo)
		{
			try
			{
				Room roomData = new Room(roomInfo);
				// Keyed by room id: a later message for the same room replaces the earlier entry
				// instead of throwing on a duplicate key.
				roomInfos[roomData.Id] = roomData;
			}
			catch (Exception e) { }
		}

		public static async Task AddClientAsync(ClientConnectionData data, ITcpSocket socket, CancellationToken ct)
		{
			Stopwatch watch = null;
			try
			{
				// With GenerateSlot on, an empty slot gets a fresh GUID, so it always takes the
				// new-world branch below and never shares the first world.
				if (String.IsNullOrEmpty(data.Slot) && GenerateSlot)
					data.Slot = Guid.NewGuid().ToString();

				World world;
				// Slot Exist
				if (slotInfos.Any(r => r.Slot != null && r.Slot.Equals(data.Slot)))
				{
					// A known slot reuses its world as it stands; no slot entry is added and the
					// world is not initialised again.
					world = slotInfos.First(r => r.Slot != null && r.Slot.Equals(data.Slot)).World;
				}
				// Create Session for new user
				else if(string.IsNullOrEmpty(data.Slot))
				{
					watch = Stopwatch.StartNew();
					// An empty slot (GenerateSlot off) reuses the first world when one exists, so
					// these clients share one world.
					if (GameApplication.Instance.Worlds.Any())
					{
						world = GameApplication.Instance.Worlds.First();
					}
					else
					{
						world = new World(true, true, true, "SceneComponents.tx");
						GameApplication.Instance.Worlds.Add(world);
					}

					await AddSlotInfo(data, world, ct);
				}
                //New Data for AS2
				else
                {
					watch = Stopwatch.StartNew();
					// A new named slot takes a world not yet bound to any slot, creating one only
					// when every world is taken.
					world = GameApplication.Instance.Worlds.Except(slotInfos.Select(x => x.World)).FirstOrDefault();
                    if (world == null)
                    {
                        world = new World(true, true, true, "SceneComponents.tx");
                        GameApplication.Instance.Worlds.Add(world);
                    }

                    await AddSlotInfo(data, world, ct);
                }

				// The world acts as server only; client-side processing is turned off before the
				// client is added.
				world.Client.Enabled = false;
				world.Server.Enabled = true;
				world.Server.AddClient(data.FedId, data.Credential, socket);
				if (watch != null)
				{
					watch.Stop();
				}
			}
			catch (Exception e) { }
		}

		public static async Task AddSlotInfo(ClientConnectionData data, World world, CancellationToken ct)
		{
			// The slot is recorded before the awaits below, so a second connection for the same
			// slot arriving meanwhile finds it and reuses this world.
			slotInfos.Add(new SlotInfo(data.Slot, world, data.RoomId));
			if (!string.IsNullOrEmpty(data.RoomId))
			{
				Room roomInfo = null;
				// Room details pushed earlier by the native side are preferred; the server lookup
				// runs only when none were received.
				if (roomInfos.ContainsKey(data.RoomId))
					roomInfo = roomInfos[data.RoomId];

				if (roomInfo == null)
					roomInfo = await world.Server.FindRoom(world.Server.ServerType, data.RoomId, ct);

				if (roomInfo != null)
					roomInfo = await world.Server.RefreshRoom(roomInfo, ct);

				// A failed lookup leaves Room null rather than keeping an earlier value.
				world.Server.Room = roomInfo;
			}

			await world.Server.InitWorld(ct);
		}

		public static void RemoveSlotInfo(World world)
		{
			// Remove room infomation
			foreach (var data in slotInfos.Where(r => r.World == world && r.RoomId != null))
			{
				// Room details are dropped with their world, so a new world for the same room
				// fetches them again.
				roomInfos.Remove(data.RoomId);
			}
			slotInfos.RemoveAll(r => r.World == world);
		}

		/// <summary>
		/// Register a slot information with world
		/// </summary>
		/// <param name="slotId">slot of the map</param>
		/// <param name="world">instance of the game world</param>
		public static void RegisterSlotInfo(string slotId, World world)
		{
			// Nothing is added when either the world or the slot id is already registered, so each
			// keeps one entry.
			if (!slotInfos.Any(x => x.World == world || (x.Slot != null && x.Slot.Equals(slotId))))
				slotInfos.Add(new SlotInfo(slotId, world, null));
		}

		/// <summary>
		/// Start the server on a configured port and enable HTTP tunneling according to the command line arguments, if applicable. 
		/// The actual bound port number is sotred into Server.Port.
		/// This fuction is automically called by the engine in response to the "-server" command line runtime switch, if enabled at build time.
		/// </summary>
		public static void StartServer()
		{
			var args = GameApplication.Instance.Args;
			// args.Port falls back to DefaultLocalPort when not given; the return value is the
			// bound port, or zero or less on failure.
			Port = private_StartServer(args.UnixDomainSocketPath, OnAnubidMessageReceivedDelegate, OnConnectionClosedDelegate, args.Port ?? DefaultLocalPort, args.Tunneling);
			Type type = Type.GetType("Mono.Runtime");
			if (type != null)
			{
				MethodInfo getDisplayName = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
				if (getDisplayName != null)
				{
				}
			}
			// A non-positive port means the native start failed; StopServer clears state and
			// raises ServerStopped, and ServerStarted is never raised.
			if (Port <= 0)
			{
				StopServer();
				return;
			}
			if (ServerStarted != null)
				ServerStarted(null, null);

			PerformanceMonitor.Start();
		}

		private static void Instance_WorldRemoved(object sender, ItemEventArgs<World> e)
		{
			RemoveSlotInfo(e.Item);
		}

		/// <summary>
		/// Stop the server.
		/// This function is automatically called by the engine in response to a call to Application.Quit.
		/// </summary>
		public static void StopServer()
		{
			// Slot and room tables are cleared before shutdown so no stale slot maps a new client
			// onto an old world.
			slotInfos.Clear();
			roomInfos.Clear();
			
			private_Shutdown();
			if (ServerStopped != null)
				ServerStopped(null, null);
			PerformanceMonitor.Stop();
		}

		/// <summary>
		/// Starts the native server.
		/// </summary>
		public static int private_StartServer(string path, OnAnubisMessageReceivedFunction onAnubisMessageReceived, OnConnectionClosedFunction onConnectionClosed, int localPort, [MarshalAs(UnmanagedType.U1)]bool tunneling)
		{
			return ServerManager_private_StartServer(path, onAnubisMessageReceived, onConnectionClosed, localPort, tunneling);
		}

		/// <summary>
		/// Shuts the native server down.
		/// </summary>
		public static void private_Shutdown()
		{
			ServerManager_private_Shutdown();
		}

		/// <summary>
		/// IsLocalServer returns whether the platform is an emulator.
		/// </summary>
		/// <returns>Return true if engine run on an emulator</returns>
		public static bool IsLocalServer()
		{
			return ServerManager_IsLocalServer();
		}

		// Data struct for saving slot information.
		private struct SlotInfo
		{
			// ctor
			public SlotInfo(string slot, World world, string roomId)
				: this()
			{
				this.Slot = slot;
				this.World = world;
				this.RoomId = roomId;
			}

			public string Slot { get; set; }
			public World World { get; set; }
			public string RoomId { get; set; }
		}
	}
}
