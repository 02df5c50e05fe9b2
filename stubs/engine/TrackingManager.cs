// Stand-in for the host's tracking library (TrackingManager): keeps every tracked event in memory
// and writes it to the log, times loading steps with stopwatches, and answers the device questions
// from this machine. It sends nothing anywhere.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Ixtarex.Logs;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public static class TrackingManager
    {
        public class TrackedEvent
        {
            public uint Id;
            public string Data;
        }

        private static readonly object sync = new object();
        private static readonly List<TrackedEvent> events = new List<TrackedEvent>();
        private static readonly Dictionary<uint, Stopwatch> loadingTimes = new Dictionary<uint, Stopwatch>();

        /// <summary>
        /// Whether the device lets the game locate it; a host setting, off unless set.
        /// </summary>
        public static bool GeolocationAllowed { get; set; }

        public static bool GeoLocatorRunning { get; private set; }

        public static IReadOnlyList<TrackedEvent> Events
        {
            get { lock (sync) return events.ToArray(); }
        }

        public static void TrackEvent(uint id, object data)
        {
            var tracked = new TrackedEvent { Id = id, Data = JsonConvert.SerializeObject(data) };
            lock (sync)
            {
                events.Add(tracked);
            }
            Log.Info($"Tracking event {tracked.Id} {tracked.Data}", "Tracking");
        }

        public static void TrackPointcutEventName(uint pointcut)
        {
            TrackEvent(pointcut, null);
        }

        public static void TrackPointcutEventFull(uint pointcut, string firstTime, string item, string level, string mission, string popupId, string quantity, string resumed, string section, string store, string success, string trophy)
        {
            TrackEvent(pointcut, new { first_time = firstTime, item, level, mission, popup_id = popupId, quantity, resumed, section, store, success, trophy });
        }

        public static void TrackPointcutEventStats(string pointcutStats)
        {
            TrackEvent(0, pointcutStats);
        }

        public static void TrackOnlineConnectivity(ConnectivityType type, ConnectivityStatus status, string reason)
        {
            TrackEvent(0, new { type = type.ToString(), status = status.ToString(), reason });
        }

        public static void SetGetIapGameParametersCallback(Func<string> callback)
        {
        }

        public static bool IsGeolocationEnabled()
        {
            return GeolocationAllowed;
        }

        public static void EnableGeoLocator()
        {
            GeoLocatorRunning = true;
        }

        public static void DisableGeoLocator()
        {
            GeoLocatorRunning = false;
        }

        /// <summary>
        /// GetIsNetworkAvailable is true when any network interface other than loopback or tunnel
        /// is up. This stub therefore answers yes on a network with no route to the internet.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// pauseInBackground is ignored in this stub. Nothing stops the stopwatch when the app goes
        /// to the background; only PauseLoadingTime stops it.
        /// </summary>
        public static void TrackLoadingTimeStarted(uint actionId, bool pauseInBackground)
        {
            lock (sync)
            {
                loadingTimes[actionId] = Stopwatch.StartNew();
            }
        }

        /// <summary>
        /// Stops the timer and tracks the time it measured; the time stays readable until reset.
        /// </summary>
        public static void TrackLoadingTimeFinished(uint actionId)
        {
            Stopwatch watch;
            lock (sync)
            {
                if (!loadingTimes.TryGetValue(actionId, out watch))
                    return;
                watch.Stop();
            }
            TrackEvent(actionId, new { loading_time = (uint)watch.ElapsedMilliseconds });
        }

        public static uint GetLoadingTime(uint actionId)
        {
            lock (sync)
            {
                Stopwatch watch;
                return loadingTimes.TryGetValue(actionId, out watch) ? (uint)watch.ElapsedMilliseconds : 0;
            }
        }

        public static void ResetLoadingTime(uint actionId)
        {
            lock (sync)
            {
                loadingTimes.Remove(actionId);
            }
        }

        public static void PauseLoadingTime(uint actionId)
        {
            lock (sync)
            {
                Stopwatch watch;
                if (loadingTimes.TryGetValue(actionId, out watch))
                    watch.Stop();
            }
        }

        public static void ResumeLoadingTime(uint actionId)
        {
            lock (sync)
            {
                Stopwatch watch;
                if (loadingTimes.TryGetValue(actionId, out watch))
                    watch.Start();
            }
        }
    }
}
