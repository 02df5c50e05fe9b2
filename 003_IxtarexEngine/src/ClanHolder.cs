/*
 * Pairs a clan with its creation time, taken from server time.
 */
using Ixtarex.OnlinePlatform;
using System;

namespace Ixtarex.Engine
{
	class ClanHolder
	{
		public Clan Clan { get; set; }

		public DateTime Timestamp { get; set; } = GameApplication.Instance.ServerTime;
	}
}
