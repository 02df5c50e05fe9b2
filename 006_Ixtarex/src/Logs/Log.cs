/*
 * Entries flow from the level helpers through Write to each registered logger, in the order the
 * loggers were added. Settings keeps the logger list under a lock, and Write delivers from a
 * snapshot. A logger added or removed while an entry is being delivered therefore affects only
 * later entries. The caller attributes fill in file, member and line at the call site, so callers
 * normally leave those arguments off. Fatal logs at Crit, and no helper writes Emerg, Alert or
 * Notice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Ixtarex.Logs
{
    /// <summary>
    /// The process-wide log: every entry goes to each logger registered in <see cref="Settings"/>.
    /// The *When forms log only when their condition holds and return it, so they fit exception filters.
    /// </summary>
    public static class Log
    {
        public static class Settings
        {
            /// <summary>
            /// Shared by all threads, so every read and change goes through lock(loggers).
            /// </summary>
            private static readonly List<ILogger> loggers = new List<ILogger>();

            internal static ILogger[] Loggers
            {
                // Copying under the lock lets Write loop without holding it, so a logger's
                // EntryAdded can call AddLogger or RemoveLogger without breaking the loop.
                get { lock (loggers) return loggers.ToArray(); }
            }

            public static void AddLogger(ILogger logger)
            {
                if (logger == null)
                    return;
                lock (loggers)
                {
                    // Duplicates are skipped, so a logger registered twice still gets each entry
                    // once, and a single RemoveLogger call takes it out.
                    if (!loggers.Contains(logger))
                        loggers.Add(logger);
                }
            }

            public static void RemoveLogger(ILogger logger)
            {
                // Removing a logger that was never added changes nothing, because List.Remove just
                // returns false.
                lock (loggers)
                    loggers.Remove(logger);
            }
        }

        public static void Write(LogLevel level, string message, string category = null, object data = null, Exception exception = null, string file = "", string member = "", int line = 0)
        {
            // Time is local time, read once here, and this one entry object is handed to every
            // logger in turn.
            var entry = new LogEntry { Level = level, Time = DateTime.Now, Message = message, Category = category, Data = data, Exception = exception, File = file, Member = member, Line = line };
            // If one logger throws, the loggers after it miss this entry and the exception reaches
            // the caller of the level helper.
            foreach (var logger in Settings.Loggers)
                logger.EntryAdded(entry);
        }

        /// <summary>
        /// When the last three arguments are omitted, C# fills them with the calling file path,
        /// member name and line. Passing them explicitly overrides that.
        /// </summary>
        public static void Debug(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Debug, message, category, data, exception, file, member, line);
        }

        public static void Info(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Info, message, category, data, exception, file, member, line);
        }

        public static void Warning(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Warn, message, category, data, exception, file, member, line);
        }

        public static void Error(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Error, message, category, data, exception, file, member, line);
        }

        public static void Fatal(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // Fatal maps to Crit, the third most severe level, not to Emerg.
            Write(LogLevel.Crit, message, category, data, exception, file, member, line);
        }

        /// <summary>
        /// The caller builds the message and other arguments before the call, even when condition
        /// is false and nothing is written.
        /// </summary>
        public static bool DebugWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (condition)
                Write(LogLevel.Debug, message, category, data, exception, file, member, line);
            return condition;
        }

        public static bool InfoWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (condition)
                Write(LogLevel.Info, message, category, data, exception, file, member, line);
            return condition;
        }

        public static bool WarningWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (condition)
                Write(LogLevel.Warn, message, category, data, exception, file, member, line);
            return condition;
        }

        /// <summary>
        /// For example, catch (IOException e) when (Log.ErrorWhen(tries &gt; 3, "giving up",
        /// exception: e)) with tries 4 logs and catches. With tries 2 it logs nothing and the
        /// exception passes on.
        /// </summary>
        public static bool ErrorWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (condition)
                Write(LogLevel.Error, message, category, data, exception, file, member, line);
            return condition;
        }

        /// <summary>
        /// Logs an error when the condition does not hold.
        /// </summary>
        public static void Assert(bool condition, string message = null, string category = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // A null message becomes "Assertion failed". Data and the exception are always null
            // here, and unlike the *When forms nothing is returned.
            if (!condition)
                Write(LogLevel.Error, message ?? "Assertion failed", category, null, null, file, member, line);
        }
    }
}
