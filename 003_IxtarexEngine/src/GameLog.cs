/*
 * Registers the application's loggers with Log.Settings and keeps them in static fields so that
 * RemoveLoggers takes off the same instances. AddLoggers adds the crash reporter and, because
 * ENABLE_LOGGER is defined above, the console and device loggers. AddServerLoggers adds the syslog
 * logger separately, but its removal happens inside RemoveDevelopmentLoggers. Without the define,
 * calls to the Conditional methods are compiled out, so the development loggers are neither added
 * nor removed.
 */
#define ENABLE_LOGGER
using Ixtarex.Logs;
using System.Diagnostics;
namespace Ixtarex.Engine
{
    internal static class GameLog
    {
        private static Crashlytics crashlyticsLogger;

        private static ConsoleLogger consoleLogger;
        private static DeviceLogger deviceLogger;
        private static SyslogLogger syslogLogger;

        public static void AddLoggers()
        {
            AddDiagnosticLoggers();
            AddDevelopmentLoggers();
        }

        public static void RemoveLoggers()
        {
            RemoveDiagnosticLoggers();
            RemoveDevelopmentLoggers();
        }

        /// <summary>
        /// A headless server also logs to the system log, each line tagged with its slot,
        /// revision and server type from the arguments, so it is added once they are known.
        /// </summary>
        public static void AddServerLoggers()
        {
            syslogLogger = new SyslogLogger();
            Log.Settings.AddLogger(syslogLogger);
        }

        private static void AddDiagnosticLoggers()
        {
            crashlyticsLogger = new Crashlytics();
            Log.Settings.AddLogger(crashlyticsLogger);
        }

        private static void RemoveDiagnosticLoggers()
        {
            Log.Settings.RemoveLogger(crashlyticsLogger);
        }

        [Conditional("ENABLE_LOGGER")]
        private static void AddDevelopmentLoggers()
        {
            // On iOS no console logger is created, so consoleLogger stays null and is passed to
            // RemoveLogger as is.
            if (PlatformInfo.CurrentPlatform != PlatformInfo.PlatformType.iOS)
            {
                consoleLogger = new ConsoleLogger();
                Log.Settings.AddLogger(consoleLogger);
            }

            // The shown DeviceLogger code sets its handle only through InitSelf, so this instance
            // keeps a zero handle.
            deviceLogger = new DeviceLogger();
            Log.Settings.AddLogger(deviceLogger);
        }

        [Conditional("ENABLE_LOGGER")]
        private static void RemoveDevelopmentLoggers()
        {
            Log.Settings.RemoveLogger(consoleLogger);
            Log.Settings.RemoveLogger(deviceLogger);

            // Syslog is removed only if AddServerLoggers ran. Because this sits in a Conditional
            // method, the removal also depends on ENABLE_LOGGER.
            if (syslogLogger != null) Log.Settings.RemoveLogger(syslogLogger);
        }
    }
}
