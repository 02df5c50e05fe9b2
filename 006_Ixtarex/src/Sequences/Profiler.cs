using System;
using System.Collections.Concurrent;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Hooks the host installs so that each block run shows as a profiler event. With a native
    /// string callback, each event name is made native once and pushed by pointer.
    /// </summary>
    public static class Profiler
    {
        public static Func<string, IntPtr> CreateNativeStringCallback;
        public static Action<string> PushEventManagedStringCallback;
        public static Action<IntPtr> PushEventNativeStringCallback;
        public static Action PopEventCallback;

        static readonly ConcurrentDictionary<string, IntPtr> nativeNames = new ConcurrentDictionary<string, IntPtr>();

        internal static void PushEvent(string eventName)
        {
            if (CreateNativeStringCallback != null && PushEventNativeStringCallback != null)
                PushEventNativeStringCallback(nativeNames.GetOrAdd(eventName, CreateNativeStringCallback));
            else if (PushEventManagedStringCallback != null)
                PushEventManagedStringCallback(eventName);
        }

        internal static void PopEvent()
        {
            if (PopEventCallback != null)
                PopEventCallback();
        }
    }
}
