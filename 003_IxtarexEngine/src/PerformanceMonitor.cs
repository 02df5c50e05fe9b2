/*
 * Builds status strings from the running application and runs a background loop while active.
 * UserCount adds up the connected clients of each world's server, and RoomCount counts the worlds
 * for which IsServer() is true. The memory and CPU strings are fixed "N/A" text, except GCRam.
 * Start creates a fresh token source and launches Monitor as fire-and-forget inside the
 * application context scope. Stop cancels and disposes that source, and the loop then ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using System.Diagnostics.CodeAnalysis;

namespace Ixtarex.Engine
{
	[SuppressMessage("Microsoft.Globalization", "CA1303")]
	internal static class PerformanceMonitor
	{
		private static CancellationTokenSource cancellationTokenSource;
		
		public static int IntervalMS { get; set; } = 10000;

		/// <summary>
		/// Set only by Monitor, so it reflects whether the loop is actually running, not what was
		/// last requested.
		/// </summary>
		private static bool active = false;

		private static int userCount
		{
			get
			{
				int result = 0;
				foreach (var world in GameApplication.Instance.Worlds)
				{
					result += world.Server.ConnectedClientCount;
				}
				return result;
			}
		}

		private static int roomCount
		{
			get
			{
				return GameApplication.Instance.Worlds.Where(x => x.IsServer()).Count();
			}
		}

		public static string UserCount
		{
			get
			{
				return String.Format(" User count: {0}", userCount);
			}
		}

		public static string RoomCount
		{
			get
			{
				return String.Format(" Room count: {0}", roomCount);
			}
		}

		public static string RAM
		{
			get
			{
				// Joins the four memory strings in the order private, resident, virtual, GC.
				return String.Format(" RAM: {0} | {1} | {2} | {3}", PrivateMem, WorkingSet, VirtualMemory, GCRam);
			}
		}
		public static string GCRam
		{
			get
			{
				// GetTotalMemory(false) does not force a collection; the byte count is shown in
				// megabytes to three decimals, so 5,242,880 bytes gives "GC: 5 Mb".
				return String.Format("GC: {0} Mb", Math.Round(GC.GetTotalMemory(false) / 1024D / 1024D, 3));
			}
		}

		public static string WorkingSet
		{
			get
			{
				return " Resident: N/A";
			}
		}

		public static string PrivateMem
		{
			get
			{
				return " Private : N/A";
			}
		}

		public static string VirtualMemory
		{
			get
			{
				return " Virtual: N/A";
			}
		}

		public static string CPU
		{
			get
			{
				return " CPU: N/A";
			}
		}

		public static string TimeSinceApplicationLaunch
		{
			get
			{
				return "";
			}
		}

		public static bool Active
		{
			get
			{
				return active;
			}
			set
			{
				// Start or Stop is called only when the value differs from the current flag, so
				// setting true twice does not launch a second loop.
				if (value != active)
				{
					if (value)
					{
						Start();
					}
					else
					{
						Stop();
					}
				}
			}
		}

		public static void Start()
		{
			cancellationTokenSource = new CancellationTokenSource();
			
			using (GameApplication.Instance.Context.Scope())
			{
				Monitor(cancellationTokenSource.Token).FireAndForgetTask();
			}
		}

		public static void Stop()
		{
			if (cancellationTokenSource != null)
			{
				MoreAsync.CancelAndDispose(ref cancellationTokenSource);
			}
		}

		private static async Task Monitor(CancellationToken ct)
		{
			// This line runs synchronously inside Start's call, so Active reads true as soon as
			// Start returns.
			active = true;
			while (!ct.IsCancellationRequested)
			{
				// The delay is not given the token, so after Stop the flag stays true until the
				// current interval ends.
				await Task.Delay(IntervalMS);
			}
			active = false;
		}
	}
}
