// Stand-in for the native profiler's event names: each name becomes one native string, made
// once and kept for the life of the process, as the profiler holds its event names.
using System;
using System.Collections.Concurrent;

namespace Ixtarex.Engine
{
	public static class Profiler
	{
		static readonly ConcurrentDictionary<string, IntPtr> events = new ConcurrentDictionary<string, IntPtr>();

		public static IntPtr CreateNativeProfilerEvent(string eventName)
		{
			return events.GetOrAdd(eventName, MoreMarshal.CreateNativeString);
		}
	}
}
