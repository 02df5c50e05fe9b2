/*
 * Wraps a room found by discovery, showing its name and member count as browsable properties.
 * Connect joins it as a remote client.
 */
using System;
using System.ComponentModel;

namespace Ixtarex.Engine
{
	using OnlinePlatform;
	using Util;

	public class P2PRoom
	{
		[Browsable(true)]
		public String Host
		{
			get
			{
				return Room.Name;
			}
		}

		[Browsable(true)]
		public int Players
		{
			get
			{
				return Room.Members.Count;
			}
		}

		internal Room Room { get; set; }
		internal DateTime LastRefreshTime { get; set; }
		World world;
		public P2PRoom(Room room, World world)
		{
			Room = room;
			LastRefreshTime = DateTime.Now;
			this.world = world;
		}

		[Verb]
		public void Connect()
		{
			// Connects to the room's controller host and port, with both the reliable and the
			// unreliable channel enabled.
			var cl = new ClientLink(world.Client, Room.Name);
			
			cl.Settings.ServerIp = Room.ControllerHost;
			cl.Settings.ServerPort = Room.ControllerPort;
			cl.Settings.ClientMode = ClientComponent.ClientMode.Remote;
			cl.Settings.EnableReliableChannel = true;
			cl.Settings.EnableUnreliableChannel = true;
			cl.Room = Room;
			world.Client.ConnectLink(cl);
		}
	}
}
