/*
 * Writes each log entry to the system log through a native object created in the constructor.
 * EntryAdded maps the level to a priority from 0 to 7 and builds one line. The line holds a
 * running sequence number, the slot, revision and server type from GameApplication.Instance.Args,
 * the level, the category, the message and any exception text. It then calls Syslog, which throws
 * once the handle has been released. Disposal follows the same handle pattern: Disposing is
 * raised, then the native object is destroyed once.
 */
using Ixtarex.Logs;
using Ixtarex.Templates;
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class SyslogLogger : ILogger, IDisposable, INativeReference
	{
		/// <summary>
		/// Static, so the counter runs across all instances; the first line logged is numbered 0.
		/// </summary>
		private static int sequence = 0;

		[TemplateIgnore(true)]
		private IntPtr self;
		private bool disposed;
		private bool autoDestroy = true;

		// Destructor
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void SyslogLogger_Destruct(IntPtr self);

		// Constructors
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr SyslogLogger_Construct();

		// Methods
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void SyslogLogger_Syslog(IntPtr self, System.Int32 priority, string log);

		public SyslogLogger()
		{
			ConstructNative();
		}

		/// <summary>
		/// Maps LogLevel to the syslog priority passed to native code (0 emergency to 7 debug);
		/// unknown levels fall back to 7.
		/// </summary>
		int ConvertLogLevel(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Emerg: return 0;
				case LogLevel.Alert: return 1;
				case LogLevel.Crit: return 2;
				case LogLevel.Error: return 3;
				case LogLevel.Warn: return 4;
				case LogLevel.Notice: return 5;
				case LogLevel.Info: return 6;
				case LogLevel.Debug: return 7;
				default: return 7;
			}
		}

		public void EntryAdded(LogEntry entry)
		{
			// Collects optional exception text. When both parts are present they are appended back
			// to back with no separator.
			string str = "";
			if(entry.Data is ComponentExceptionInfo)
				str += string.Format("StackTrace : {0}", ((ComponentExceptionInfo)entry.Data).Exception);
			if (entry.Exception != null)
				str += string.Format("Exception : {0}", entry.Exception);

			// For example, sequence 5 with slot 2, revision 100, server type Game, level Warn,
			// category Net and message "timeout" gives "5 [2][100][Game][Warn][Net] timeout " with
			// a trailing space when str is empty.
			Syslog(ConvertLogLevel(entry.Level), string.Format("{0} [{1}][{2}][{3}][{4}][{5}] {6} {7}",
			                                                   sequence,
			                                                   GameApplication.Instance.Args.Slot,
			                                                   GameApplication.Instance.Args.Revision,
			                                                   GameApplication.Instance.Args.ServerType,
			                                                   entry.Level.ToString(),
			                                                   entry.Category,
			                                                   entry.Message,
			                                                   str));
			// Incremented only after Syslog returns, so a throwing call does not advance the
			// counter.
			sequence++;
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
			// A handle that is not owned is left alive, and a zeroed handle is not destroyed
			// twice.
			if (self == IntPtr.Zero || !autoDestroy)
				return;
			SyslogLogger_Destruct(self);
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
			// A repeat Dispose returns here, so the native destroy runs at most once.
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
		/// The finalizer only warns and does not destroy the native object.
		/// </summary>
		~SyslogLogger()
		{
			Console.WriteLine("WARNING: Object of type SyslogLogger was not disposed");
		}

		protected virtual void ConstructNative()
		{
			InitSelf(SyslogLogger_Construct(), true);
		}

		/// <summary>
		/// Checks the handle first so that a disposed logger throws instead of passing a zero
		/// handle to native code.
		/// </summary>
		public void Syslog(int priority, string log)
		{
			IntPtr ptr = ((INativeReference)this).Self;
			if (ptr == IntPtr.Zero)
				throw new ObjectDisposedException("SyslogLogger", "Failed to call SyslogLogger_Syslog. SyslogLogger is disposed.");
			SyslogLogger_Syslog(ptr, priority, log);
		}
	}
}
