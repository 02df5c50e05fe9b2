/*
 * Answers LAN discovery requests while the component is active. Activation subscribes to
 * P2P.OnDiscovering, which starts the shared listener, and deactivation removes that handler. Each
 * request gets back a serialized room with this machine's address, the port of the local server,
 * the connected members and the current level. StartServer opens an embedded server through a
 * client link.
 */
using Ixtarex.Util;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Ixtarex.Engine
{
	[Component("Network/P2P/P2PServer")]
	public class P2PServerComponent : Component
	{
		public IPAddress localAdress = null;
		/// <summary>
		/// Worked out on first use and cached after that, so later route changes are not picked up.
		/// </summary>
		public IPAddress LocalAdress
		=> localAdress ?? (localAdress = GetLocalAdress());

		/// <summary>
		/// The address whose route picks the advertised interface; a run on one machine sets it
		/// to 127.0.0.1.
		/// </summary>
		public string RouteProbeHost { get; set; } = "10.0.2.4";


		private IPAddress GetLocalAdress()
		{
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
			{
				//NOTE: Only connects a UDP socket to pick the right interface and ip-stack via internal routing rules. No
				//real connection is initiated and no data is exchanged.
				socket.Connect(RouteProbeHost, 65530);
				// After the connect, the socket's local address is the address of the interface
				// that routes to the probe host.
				return ((IPEndPoint)socket.LocalEndPoint).Address;
			}
		}

		private void P2P_OnDiscovering(UdpClient socket, IPEndPoint remoteEndPoint)
		{
			// -1 means no local server. In that case no reply is sent and the requester never sees
			// this machine.
			var port = -1;
			if (World.Server.EmbeddedServer != null)
			{
				// The embedded server's bound port takes precedence over the ServerManager port.
				port = (World.Server.EmbeddedServer.LocalEndpoint as IPEndPoint).Port;
			}
			else if (ServerManager.LocalServer)
			{
				port = ServerManager.Port;
			}

			if (port != -1)
			{
				var player = Environment.MachineName;
				var room = new OnlinePlatform.Room(host: LocalAdress.ToString(), port: port,
					name: $"P2P:{player}") { ["description"] = player };

				// The connections are copied to an array before the loop, so a change to the
				// connection list does not affect the iteration.
				foreach (var channel in World.Server.Connections.ToArray())
				{
					room.AddMember(new OnlinePlatform.RoomUser(channel.Credential, new OnlinePlatform.Credential()));
				}

				room["Level"] = World.CurrentLevelPath;

				// The receiver parses this text with Json.LoadObject.
				var encodedMessage = Encoding.UTF8.GetBytes(room.ToString());
				// The reply is not awaited and goes from the discovery socket to the requester's
				// endpoint.
				socket.SendAsync(encodedMessage, encodedMessage.Length, remoteEndPoint);
			}
		}

		public override void OnActivate()
		{
			base.OnActivate();
			P2P.OnDiscovering += P2P_OnDiscovering;
		}

		public override void OnDeactivate()
		{
			base.OnDeactivate();
			P2P.OnDiscovering -= P2P_OnDiscovering;
		}

		[Verb]
		public void StartServer()
		{
			using (World.Context.Scope())
			{
				// Does nothing if the world is already a server.
				if (!World.IsServer())
				{
					var cl = new ClientLink(World.Client, $"P2P:{Environment.MachineName}");
					cl.Settings.ClientMode = ClientComponent.ClientMode.Embedded;
					cl.Settings.LoadFromCurrentLevel = true;
					cl.Settings.AllowP2P = true;
					cl.Settings.EnableReliableChannel = true;
					cl.Settings.EnableUnreliableChannel = true;

					// Port 0 leaves the choice of port to the embedded server. Discovery replies
					// read the bound port back from its LocalEndpoint.
					cl.Settings.ServerPort = 0;

					World.Client.ConnectLink(cl);
				}
			}
		}
	}
}
