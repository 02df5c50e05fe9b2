/*
 * Wraps a timeout that converts implicitly to and from TimeSpan and int milliseconds. A
 * process-wide switch makes every instance read as an infinite wait.
 */
using System;
using System.Runtime.CompilerServices;

namespace Ixtarex.Util
{
    public class AsyncTimeout
    {
        private TimeSpan timeSpan;

        public static AsyncTimeout NoTimeout => new AsyncTimeout(System.Threading.Timeout.InfiniteTimeSpan);

        public static bool TimeoutEnabled
        {
            get { return timeoutEnabled; }
            set { timeoutEnabled = value; }
        }

        private static bool timeoutEnabled = true;

        public TimeSpan TimeSpan
        {
            get
            {
                // Checked on each read, so toggling TimeoutEnabled also affects instances that
                // already exist, and the stored span comes back once it is re-enabled.
                if (!TimeoutEnabled) return TimeSpan.FromMilliseconds(-1);

                return timeSpan;
            }
        }

        public AsyncTimeout(int ms)
        {
            this.timeSpan = TimeSpan.FromMilliseconds(ms);
        }

        public AsyncTimeout(TimeSpan span)
        {
            this.timeSpan = span;
        }

        public static implicit operator TimeSpan(AsyncTimeout timeout) => timeout.TimeSpan;
        public static implicit operator AsyncTimeout(TimeSpan timespan) => new AsyncTimeout(timespan);

        public static implicit operator AsyncTimeout(int timespan) => new AsyncTimeout(timespan);

        /// <summary>
        /// Convert.ToInt32 rounds TotalMilliseconds, and with timeouts disabled this gives -1.
        /// </summary>
        public static explicit operator int(AsyncTimeout timespan) =>Convert.ToInt32(timespan.TimeSpan.TotalMilliseconds);
    }
}
