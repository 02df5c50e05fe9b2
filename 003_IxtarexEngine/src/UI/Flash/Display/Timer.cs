/*
 * Interval timer that the engine updates. Once started, each Update adds game time or reads real
 * elapsed time, and when the interval is reached it restarts and raises Tick once.
 */
using System;
using System.Diagnostics;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class Timer
    {
        /// <summary>
        /// How often to trigger
        /// </summary>
        public long Interval
        {
            get;
            set;
        }

        /// <summary>
        /// If false then uses real time instead of game time
        /// </summary>
        public bool UseGameTime
        {
            get;
            set;
        }

        /// <summary>
        /// Runs only between Start and Stop. Its running state also gates game-time counting in
        /// Update.
        /// </summary>
        Stopwatch sw = new Stopwatch();
        float elapsedMilliseconds = 0;
        public long ElapsedMilliseconds
        {
            get
            {
                return (long)elapsedMilliseconds;
            }
        }

        public Timer(long intervalMS)
        {
            Interval = intervalMS;
            FlashEngine.Instance.RegisterTimer(this);
            FlashEngine.Instance.OnObjectCreated(this);
        }

        public event EventHandler Tick;

        public void Start()
        {
            // Resets the counted time, but in real-time mode the resumed stopwatch keeps its
            // earlier total; Restart clears both.
            sw.Start();
            elapsedMilliseconds = 0;
        }

        public void Stop()
        {
            sw.Stop();
        }

        public void Restart()
        {
            sw.Restart();
            elapsedMilliseconds = 0;
        }

        internal void Update(Time deltaTime)
        {
            if (sw.IsRunning)
            {
                if (UseGameTime)
                {
                    elapsedMilliseconds += deltaTime.Milliseconds;
                }
                else
                {
                    elapsedMilliseconds = sw.ElapsedMilliseconds;
                }

                // Restarting before raising Tick drops any overshoot. With a 100 ms interval and
                // 130 ms counted, the count goes back to 0 and the extra 30 ms is lost. An
                // interval of 0 ticks on every update while running.
                if (elapsedMilliseconds >= Interval)
                {
                    Restart();
                    if (Tick != null) Tick(this, new EventArgs());
                }
            }
        }
    }
}
