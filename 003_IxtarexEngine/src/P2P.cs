/*
 * Finds game rooms on the local network over UDP broadcast. Subscribing to OnDiscovering starts a
 * loop that listens on the discovery port and passes each "Discovering" request, with its socket
 * and sender, to the handlers so a host can reply. Subscribing to OnRoomDiscovered opens a socket
 * on a free port and stores it in discoveredSocket. Discover sends the request from that socket,
 * so the replies arrive there and are parsed into rooms. Each loop starts with its event's first
 * handler and is cancelled when the last one is removed, so Discover sends nothing until
 * OnRoomDiscovered has a handler.
 */
using Ixtarex.Util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
	public static class P2P
	{
		/// <summary>
		/// Set on each Discover call, even when nothing was sent; before the first call it holds
		/// the time the class was initialised.
		/// </summary>
		public static DateTime DiscoverTime { get; private set; } = DateTime.Now;
		static int port = 50034;

		/// <summary>
		/// Where Discover sends and hosts listen: the LAN broadcast on the discovery port, or this
		/// machine alone for a run on one machine.
		/// </summary>
		public static IPEndPoint DiscoveryEndPoint { get; set; } = new IPEndPoint(IPAddress.Broadcast, port);

		public static async void Discover()
		{
			// discoveredSocket is null unless the OnRoomDiscovered loop is running. Sending from
			// that socket makes hosts reply to its port.
			discoveredSocket?.Send(discoveringMessage, discoveringMessage.Length, DiscoveryEndPoint);
			DiscoverTime = DateTime.Now;
		}

		#region OnDiscovering
		private static event Action<UdpClient, IPEndPoint> _OnDiscovering;
		public static event Action<UdpClient, IPEndPoint> OnDiscovering
		{
			add
			{
				// Runs before the handler is added, so the check sees the list as it was and only
				// the first subscriber starts the loop.
				AddingDiscoveringEvent();
				_OnDiscovering += value;
			}
			remove
			{
				_OnDiscovering -= value;
				// Runs after removal, so the loop is cancelled only once the last handler has gone
				// and the field is null again.
				DiscoveringEventRemoved();
			}
		}

		private static void AddingDiscoveringEvent()
		{
			if ((_OnDiscovering == null) || (_OnDiscovering.GetInvocationList() == null) || (_OnDiscovering.GetInvocationList().Length == 0))
			{
				// A new source is made for each start, because a cancelled source stays cancelled.
				discoveringCancellationSource = new CancellationTokenSource();
				using (GameApplication.Instance.Context.Scope())
				{
					UpdateAsyncDiscovering(discoveringCancellationSource.Token).FireAndForgetTask();
				}
			}
		}

		private static void DiscoveringEventRemoved()
		{
			if ((_OnDiscovering == null) || (_OnDiscovering.GetInvocationList() == null) || (_OnDiscovering.GetInvocationList().Length == 0))
			{
				discoveringCancellationSource?.Cancel();
			}
		}

		private static async Task UpdateAsyncDiscovering(CancellationToken ct)
		{
			try
			{
				// Binds to the discovery port. If binding fails, the outer catch ends the loop
				// without raising an error.
				using (discoveringSocket = new UdpClient(DiscoveryEndPoint.Port))
				{
					discoveringSocket.EnableBroadcast = true;
					while (!ct.IsCancellationRequested)
					{
						try
						{
							// On cancellation this throws OperationCanceledException. The inner
							// catch takes it and the while check then exits.
							UdpReceiveResult result = await discoveringSocket.ReceiveAsync(ct);
							if (result.Buffer != null && result.Buffer.Length > 0)
							{
								try
								{
									// Only an exact request string reaches the handlers. Handler
									// exceptions are swallowed so the loop keeps listening.
									if (Encoding.UTF8.GetString(result.Buffer).CompareTo(DiscoverString) == 0)
									{
										_OnDiscovering?.Invoke(discoveringSocket, result.RemoteEndPoint);
									}
								}
								catch (Exception)
								{
								}
							}
						}
						catch (OperationCanceledException)
						{ }
					}
				}
			}
			catch (Exception)
			{ }
		}
		#endregion

		#region OnDiscovered
		public static event Action<OnlinePlatform.Room> _OnRoomDiscovered;
		public static event Action<OnlinePlatform.Room> OnRoomDiscovered
		{
			add
			{
				AddingDiscoveredEvent();
				_OnRoomDiscovered += value;
			}
			remove
			{
				_OnRoomDiscovered -= value;
				DiscoveredEventRemoved();
			}
		}

		private static void AddingDiscoveredEvent()
		{
			if ((_OnRoomDiscovered == null) || (_OnRoomDiscovered.GetInvocationList() == null) || (_OnRoomDiscovered.GetInvocationList().Length == 0))
			{
				discoveredCancellationSource = new CancellationTokenSource();
				using (GameApplication.Instance.Context.Scope())
				{
					UpdateAsyncDiscovered(discoveredCancellationSource.Token).FireAndForgetTask();
				}
			}
		}

		private static void DiscoveredEventRemoved()
		{
			if ((_OnRoomDiscovered == null) || (_OnRoomDiscovered.GetInvocationList() == null) || (_OnRoomDiscovered.GetInvocationList().Length == 0))
			{
				discoveredCancellationSource?.Cancel();
			}
		}

		private static async Task UpdateAsyncDiscovered(CancellationToken ct)
		{
			UdpClient socket = null;
			try
			{
				// Port 0 lets the OS choose a free port. The socket is also kept in a local so the
				// finally block can recognise it.
				using (discoveredSocket = socket = new UdpClient(0))
				{
					discoveredSocket.EnableBroadcast = true;
					while (!ct.IsCancellationRequested)
					{
						try
						{
							UdpReceiveResult result = await discoveredSocket.ReceiveAsync(ct);
							if (result.Buffer != null && result.Buffer.Length > 0)
							{
								try
								{
									string jsonString = Encoding.UTF8.GetString(result.Buffer);
									// Any payload other than the request text is treated as a room
									// reply. Text that fails to parse is dropped by the catch.
									if (jsonString.CompareTo(DiscoverString) != 0)
									{
										_OnRoomDiscovered?.Invoke(new OnlinePlatform.Room(Json.LoadObject(jsonString)));
									}
								}
								catch (Exception)
								{
								}
							}
						}
						catch (OperationCanceledException)
						{ }
					}
				}
			}
			catch (Exception)
			{ }
			finally
			{
				// Clears the shared field only if it still holds this loop's socket, so a socket
				// from a loop started later is not erased.
				Interlocked.CompareExchange(ref discoveredSocket, null, socket);
			}
		}
		#endregion

		static CancellationTokenSource discoveringCancellationSource;
		static CancellationTokenSource discoveredCancellationSource;

		public static UdpClient discoveringSocket;
		public static UdpClient discoveredSocket;

		private const string DiscoverString = "Discovering";
		/// <summary>
		/// The request bytes are encoded once and reused by every Discover call.
		/// </summary>
		static byte[] discoveringMessage = Encoding.UTF8.GetBytes(DiscoverString);
	}
}
