using System;
using System.Runtime.CompilerServices;
using Ixtarex.Logs;

namespace Ixtarex
{
	/// <summary>
	/// The engine's name for the process-wide log (code in the Ixtarex namespaces finds it before
	/// Ixtarex.Logs.Log): every call writes through Ixtarex.Logs.Log to its loggers.
	/// Log.Info and Log.Error are writers at one level, as in Log.Error?.Exception(e, message).
	/// </summary>
	public static class Log
	{
		public static class Settings
		{
			public static void AddLogger(ILogger logger) => Logs.Log.Settings.AddLogger(logger);

			public static void RemoveLogger(ILogger logger) => Logs.Log.Settings.RemoveLogger(logger);
		}

		public static LevelWriter Info { get; } = new LevelWriter(LogLevel.Info);

		public static LevelWriter Error { get; } = new LevelWriter(LogLevel.Error);

		public static bool DebugWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.DebugWhen(condition, message, category, data, exception, file, member, line);

		public static bool InfoWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.InfoWhen(condition, message, category, data, exception, file, member, line);

		public static bool WarningWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.WarningWhen(condition, message, category, data, exception, file, member, line);

		public static bool ErrorWhen(bool condition, string message, string category = null, object data = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.ErrorWhen(condition, message, category, data, exception, file, member, line);

		public static void Fatal(string message, string category = null, object context = null, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			=> Logs.Log.Fatal(message, category, context, exception, file, member, line);

		public class LevelWriter
		{
			readonly LogLevel level;

			internal LevelWriter(LogLevel level)
			{
				this.level = level;
			}

			public void Message(string message, string category = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
				=> Logs.Log.Write(level, message, category, null, null, file, member, line);

			public void Exception(Exception exception, string message, string category = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
				=> Logs.Log.Write(level, message, category, null, exception, file, member, line);
		}
	}
}
