using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Timers fed by the parts of the engine that show they are alive.
    /// </summary>
    public static class Watchdog
    {
        public static readonly Timer NetworkTimer = new Timer();

        public class Timer
        {
            /// <summary>
            /// UTC time of the last keep-alive; default until the first one.
            /// </summary>
            public DateTime LastKeepAlive { get; private set; }

            public void KeepAlive()
            {
                LastKeepAlive = DateTime.UtcNow;
            }
        }
    }
}
