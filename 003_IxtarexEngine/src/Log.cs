/*
 * Passes each logging call on to Ixtarex.Logs.Log and adds only the caller's source location. Each
 * level method has the compiler fill in file, member and line where it is called, and passes them
 * on, so the location recorded is the caller's and not this wrapper's. Write and Settings take no
 * such attributes.
 */
using System;
using System.Runtime.CompilerServices;
using Ixtarex.Logs;

namespace Ixtarex
{
	/// <summary>
	/// The engine's name for the process-wide log, Ixtarex.Logs.Log: code in the Ixtarex
	/// namespaces finds this one first, so it has the same members and every call writes through
	/// Ixtarex.Logs.Log to its loggers.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Adding or removing a logger goes straight to Ixtarex.Logs.Log.Settings, so a logger
		/// added through either name is in the same set that both write to.
		/// </summary>
		public static class Settings
		{
			public static void AddLogger(ILogger logger) => Logs.Log.Settings.AddLogger(logger);

			public static void RemoveLogger(ILogger logger) => Logs.Log.Settings.RemoveLogger(logger);
		}

		/// <summary>
		/// Write has no caller attributes. Unless the caller passes file, member and line, they
		/// arrive as "", "" and 0, so a caller that needs a location must supply it.
		/// </summary>
		public static void Write(LogLevel level, string message, string category = null, object data = null, Exception exception = null, string file = "", string member = "", int line = 0)
			=> Logs.Log.Write(level, message, category, data, exception, file, member, line);

		/// <summary>
		/// A file, member or line passed by hand replaces what the compiler would fill in. Debug,
		/// Info, Warning, Error and Fatal differ only in which Ixtarex.Logs.Log method they call.
		/// </summary>
		public static void Debug(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Debug(message, category, data, exception, file, member, line);

		public static void Info(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Info(message, category, data, exception, file, member, line);

		public static void Warning(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Warning(message, category, data, exception, file, member, line);

		public static void Error(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Error(message, category, data, exception, file, member, line);

		public static void Fatal(string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Fatal(message, category, data, exception, file, member, line);

		/// <summary>
		/// The When variants pass the condition along and return Ixtarex.Logs.Log's bool unchanged,
		/// so a call can be used directly in a test.
		/// </summary>
		public static bool DebugWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.DebugWhen(condition, message, category, data, exception, file, member, line);

		public static bool InfoWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.InfoWhen(condition, message, category, data, exception, file, member, line);

		public static bool WarningWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.WarningWhen(condition, message, category, data, exception, file, member, line);

		public static bool ErrorWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.ErrorWhen(condition, message, category, data, exception, file, member, line);

		/// <summary>
		/// Assert takes neither data nor an exception, and its message may be left null; the
		/// condition and the caller's location are passed through as given.
		/// </summary>
		public static void Assert(bool condition, string message = null, string category = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Assert(condition, message, category, file, member, line);
	}
}
