using System;
using System.Diagnostics;
using Ixtarex.Engine.UI.Flash.Display;

namespace Ixtarex.Engine.UI.Animation
{
    /// <summary>
    /// Ticker drives Tween. Ticker is a singleton class to count ticks and Tweens ticked and to control the main timer. Ticker used a timer set to 30 fps by default.
    /// </summary>
    public class Ticker
    {
        /// <summary>
        /// This delegate is used to declare the <code>TickHandler</code>.
        /// </summary>
        /// <param name="sender">The Ticker invoking the delegate.</param>
        /// <param name="e">Empty event args - not used by this delegate.</param>
        public delegate void TickEventHandler(Object sender, EventArgs e);

        /// <summary>
        /// This event is consumed by every running Tween to update its values.
        /// </summary>
        public event TickEventHandler Tick;

        private static Ticker instance = null;
        /// <summary>
        /// One stopwatch is shared by all code and starts on first access to Instance, so elapsed
        /// times count from then.
        /// </summary>
        private static Stopwatch stopwatch = new Stopwatch();

        private Timer timer;
        private long previousTime;
        private Double fps;

        /// <summary>
        /// Creates a Ticker.
        /// </summary>
        /// <param name="fps">FPS of the timer.</param>
        private Ticker(Double fps = 30d)
        {
            // 1000/30 truncates to an interval of 33 ms.
            this.timer = new Timer((long)(1000 / fps));
            Fps = fps;
            this.previousTime = stopwatch.ElapsedMilliseconds;
            timer.Tick += new EventHandler(TickHandler);
            timer.Start();
        }

        /// <summary>
        /// Handler for the <code>Timer.Tick</code> event. Simple takes the event it got and resends it as TickEvent.
        /// </summary>
        private void TickHandler(Object sender, EventArgs e)
        {
            if (Tick != null)
            {
                Tick(this, e);
            }
            // The timestamp is taken after subscribers run, so Dt includes the time spent in the
            // tick handlers.
            previousTime = stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Gets the elapsed time since the start of the ticking cycle.
        /// </summary>
        public long GetElapsedTime()
        {
            return stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Holds the only instance of <code>Ticker</code> (Singleton).
        /// </summary>
        public static Ticker Instance
        {
            get
            {
                // Lazy creation with no lock; the first access creates the instance.
                if (instance == null)
                {
                    instance = new Ticker(30);
                    stopwatch.Start();
                }
                return instance;
            }
        }

        public long Dt
        {
            get { return stopwatch.ElapsedMilliseconds - previousTime; }
        }

        public Double Fps
        {
            get { return fps; }
            set
            {
                fps = value;
                // Changing Fps updates the timer interval at once; 60 fps gives 16 ms.
                timer.Interval = (long)(1000d / fps);
            }
        }
    }
}
