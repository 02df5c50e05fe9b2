/*
 * Sends log entries to the native engine's log output. EntryAdded drops Notice entries, formats
 * each other entry as "[time] level: message" and hands it to the static Log, which passes the
 * string straight to native DeviceLogger_Log. An attached exception goes out as a second call. The
 * instance also follows a native-handle dispose pattern, but self is set only through the
 * protected InitSelf, and nothing in this class calls it. So CloseHandle finds a zero handle
 * unless a subclass supplies one.
 */
using Ixtarex.Logs;
using Ixtarex.Templates;
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class DeviceLogger : ILogger, IDisposable, INativeReference
	{
		[TemplateIgnore(true)]
		private IntPtr self;
		private bool disposed;
		private bool autoDestroy = true;

		// Destructor
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void DeviceLogger_Destruct(IntPtr self);

		// Methods
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void DeviceLogger_Log(string log);

		public static void Log(string log)
		{
			DeviceLogger_Log(log);
		}

		public void EntryAdded(LogEntry entry)
		{
			// Notice entries never reach the native log; every other level does.
			if (entry.Level != LogLevel.Notice)
			{
				// Show in log window
				Log(String.Format("[{0}] {1}: {2}", entry.Time, entry.Level, entry.Message));
				if (entry.Exception != null)
				{
					// The exception is written as its own line, using its ToString text.
					Log(String.Format("{0}", entry.Exception));
				}
			}
		}

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
				GC.SuppressFinalize(this);
		}

		private void CloseHandle()
		{
			// A handle that is not owned (autoDestroy false) is never destroyed here.
			if (self == IntPtr.Zero || !autoDestroy)
				return;
			DeviceLogger_Destruct(self);
			self = IntPtr.Zero;
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		protected virtual void Dispose2(bool disposing)
		{
			if (disposed)
				return;
			if (disposing)
			{
				Action handler = Disposing;
				if (handler != null)
					handler();
			}
			CloseHandle();
			disposed = true;
		}

		/// <summary>
		/// The finalizer only prints a warning and does not release the native handle.
		/// </summary>
		~DeviceLogger()
		{
			Console.WriteLine("WARNING: Object of type DeviceLogger was not disposed");
		}
	}
}
