/*
 * Records where resources were created. When logging is on, each Create call stores a numbered
 * handle, with the caller's stack trace, in a static set, and Release removes it, so
 * AllocatedHandles lists the handles not yet released. Equality and hashing use only that number.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Ixtarex.Engine
{
    [DebuggerDisplay("{Description},{StackTraceString}")]
    public struct ResourceHandle
    {
        public static bool LogEnabled { get; set; } = false;

        public static ResourceHandle Create(string description = "")
        {
            // With logging off, the default value is returned. Its id of 0 marks it as untracked,
            // which Release checks before touching the set.
            if (!LogEnabled)
                return default(ResourceHandle);

            // Skipping one frame leaves Create itself out, so the trace starts at the caller.
            var trace = new StackTrace(1);
            var h = new ResourceHandle()
            {
                id = handleCount++,
                Description = description,
                StackTrace = trace,
                StackTraceString = trace.ToString(),
            };

            handles.Add(h);
            return h;
        }

        public void Release()
        {
            if (id == 0)
                return;

            handles.Remove(this);
        }

        public static IEnumerable<ResourceHandle> AllocatedHandles
        {
            get
            {
                return handles;
            }
        }

        static HashSet<ResourceHandle> handles = new HashSet<ResourceHandle>();
        /// <summary>
        /// Starts at 1 so that a logged handle never gets id 0, the id of an untracked default
        /// handle.
        /// </summary>
        static int handleCount = 1;

        string description;

        public string Description
        {
            get { return description; }
            private set { description = value; }
        }

        System.Diagnostics.StackTrace stackTrace;

        public System.Diagnostics.StackTrace StackTrace
        {
            get { return stackTrace; }
            private set { stackTrace = value; }
        }

        string stackTraceString;

        public string StackTraceString
        {
            get { return stackTraceString; }
            private set { stackTraceString = value; }
        }

        int id;

        public override bool Equals(object obj)
        {
            return obj is ResourceHandle && Equals((ResourceHandle)obj);
        }

        public bool Equals(ResourceHandle other)
        {
            return id == other.id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
}
