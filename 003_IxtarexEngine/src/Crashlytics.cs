/*
 * Bridges managed code to a native crash-reporting library. CrashlyticsStackTraceRef and
 * Crashlytics each hold a native handle that Dispose releases. Crashlytics also exposes static
 * calls that start and stop reporting, attach keyed values, write log lines and record exceptions.
 * As an ILogger it forwards log entries, and it turns an exception into a native stack trace by
 * parsing the managed StackTrace text, then records it as a custom exception. StartAndNotify sets
 * the Started flag and raises OnStarted once; calling Start directly does neither.
 */
using Ixtarex.Logs;
using Ixtarex.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Owns a native stack-trace reference created from a pointer; the handle lives in self and is
	/// freed by Dispose when autoDestroy is set.
	/// </summary>
	public class CrashlyticsStackTraceRef : IDisposable, INativeReference
	{
		[TemplateIgnore(true)]
		private IntPtr self;

		private bool disposed;

		[DllImport("nativeengine", EntryPoint="CrashlyticsStackTraceRef_Destruct", CallingConvention=CallingConvention.Cdecl)]
		private static extern void CrashlyticsStackTraceRef_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint="CrashlyticsStackTraceRef_Construct", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr CrashlyticsStackTraceRef_Construct(IntPtr ptr);

		[DllImport("nativeengine", EntryPoint="CrashlyticsStackTraceRef_GetNativePtr", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr CrashlyticsStackTraceRef_GetNativePtr(IntPtr self);

		[DllImport("nativeengine", EntryPoint="CrashlyticsStackTraceRef_SetNativePtr", CallingConvention=CallingConvention.Cdecl)]
		private static extern void CrashlyticsStackTraceRef_SetNativePtr(IntPtr self, IntPtr ptr);

		/// <summary>
		/// When false, CloseHandle leaves the native object alone, and InitSelf has already
		/// suppressed the finalizer warning.
		/// </summary>
		private bool autoDestroy = true;

		public CrashlyticsStackTraceRef(IntPtr ptr)
		{
			ConstructNative(ptr);
		}

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get
			{
				return this.self;
			}
		}

		protected event Action Disposing;

		/// <summary>
		/// Stores the native handle; passing autoDestroy false means Dispose will not destroy the
		/// native object and the finalizer warning is suppressed.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			this.self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		private void CloseHandle()
		{
			// Clearing self after destruction means a later call finds IntPtr.Zero and does
			// nothing.
			if (this.self != IntPtr.Zero && autoDestroy)
			{
				CrashlyticsStackTraceRef_Destruct(self);
				self = IntPtr.Zero;
			}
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

		/// <summary>
		/// The disposed flag makes repeated calls harmless; Disposing subscribers run only on the
		/// explicit path (disposing true), before the native handle is closed.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing && Disposing != null)
				{
					Disposing();
				}
				CloseHandle();
				this.disposed = true;
			}
		}

		/// <summary>
		/// The finalizer only prints a warning; the native object is released only through Dispose.
		/// </summary>
		~CrashlyticsStackTraceRef()
		{
			Console.WriteLine("WARNING: Object of type CrashlyticsStackTraceRef was not disposed");
		}

		protected virtual void ConstructNative(IntPtr ptr)
		{
			InitSelf(CrashlyticsStackTraceRef_Construct(ptr));
		}

		/// <summary>
		/// Reads and writes the pointer stored inside the native reference, addressed through the
		/// current handle.
		/// </summary>
		public IntPtr NativePtr
		{
			get
			{
				return CrashlyticsStackTraceRef_GetNativePtr(((INativeReference)this).Self);
			}
			set
			{
				CrashlyticsStackTraceRef_SetNativePtr(((INativeReference)this).Self, value);
			}
		}
	}

	/// <summary>
	/// Most members are static wrappers over native entry points; instances also act as an ILogger
	/// and carry their own native handle.
	/// </summary>
	public class Crashlytics : ILogger, IDisposable, INativeReference
	{
		/// <summary>
		/// As the crash-report logger, every entry goes into the crash log, and an entry's
		/// exception is recorded with its stack.
		/// </summary>
		void ILogger.EntryAdded(LogEntry entry)
		{
			Log(entry.Message);
			if (entry.Exception != null)
			{
				LogManagedException(entry.Exception);
			}
		}

		[TemplateIgnore(true)]
		private IntPtr self;

		private bool disposed;

		[DllImport("nativeengine", EntryPoint="Crashlytics_Destruct", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint="Crashlytics_Start", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_Start();

		[DllImport("nativeengine", EntryPoint="Crashlytics_Stop", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_Stop();

		[return: MarshalAs(UnmanagedType.U1)]
		[DllImport("nativeengine", EntryPoint="Crashlytics_GetIsEnabled", CallingConvention=CallingConvention.Cdecl)]
		private static extern bool Crashlytics_GetIsEnabled();

		[return: MarshalAs(UnmanagedType.U1)]
		[DllImport("nativeengine", EntryPoint="Crashlytics_GetIsAvailable", CallingConvention=CallingConvention.Cdecl)]
		private static extern bool Crashlytics_GetIsAvailable();

		[DllImport("nativeengine", EntryPoint="Crashlytics_SetStringValue", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_SetStringValue(string str, string key);

		[DllImport("nativeengine", EntryPoint="Crashlytics_SetObjectValue", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_SetObjectValue(string json, string key);

		[DllImport("nativeengine", EntryPoint="Crashlytics_SetIntValue", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_SetIntValue(int value, string key);

		[DllImport("nativeengine", EntryPoint="Crashlytics_SetBoolValue", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_SetBoolValue([MarshalAs(UnmanagedType.U1)] bool value, string key);

		[DllImport("nativeengine", EntryPoint="Crashlytics_SetFloatValue", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_SetFloatValue(float value, string key);

		[DllImport("nativeengine", EntryPoint="Crashlytics_RecordCustomException", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_RecordCustomException(string name, string reason, IntPtr CrashlyticsStackTrace_Ptr);

		[DllImport("nativeengine", EntryPoint="Crashlytics_Log", CallingConvention=CallingConvention.Cdecl)]
		private static extern void Crashlytics_Log(string message);

		public static event OnStartedDelegate OnStarted;

		public static bool Started { get; private set; }

		/// <summary>
		/// Guards on Started so repeated calls neither restart the native library nor raise
		/// OnStarted again.
		/// </summary>
		public static void StartAndNotify()
		{
			if (Started)
			{
				return;
			}
			Start();
			Started = true;
			if (OnStarted != null)
			{
				OnStarted();
			}
		}

		public static void LogManagedException(Exception e)
		{
			try
			{
				Regex regex = new Regex("\\s*at\\s*((\\S+)\\.(\\S+\\s?\\(.*\\)))\\s?(<0x\\w+\\s?\\+\\s?0x\\w+>)?\\sin\\s+(.*):\\w*\\s?(\\d+)");
				MatchCollection matchCollection = regex.Matches(e.StackTrace);
				// Frames without an " in file:line" part do not match, so an exception whose trace
				// has no matching frame is not recorded here at all.
				if (matchCollection.Count > 0)
				{
					CrashlyticsStackTrace crashlyticsStackTrace = new CrashlyticsStackTrace(matchCollection.Count);
					int index = 0;
					List<string> lines = new List<string>(matchCollection.Count);
					foreach (Match item in matchCollection)
					{
						string typeName = item.Groups[2].Value;
						string functionName = item.Groups[3].Value;
						string fileName = item.Groups[5].Value;
						int lineNumber = Convert.ToInt32(item.Groups[6].Value, CultureInfo.InvariantCulture);
						// Empty or angle-bracketed file names carry no path; a frame with a
						// nonzero line is labeled with its type name, and one with line zero gets
						// an empty file name.
						if (string.IsNullOrEmpty(fileName) || (fileName.StartsWith("<") && fileName.EndsWith(">")))
						{
							fileName = ((lineNumber != 0) ? string.Format("{0} in <unknown>", typeName) : "");
						}
						lines.Add(item.Value);
						crashlyticsStackTrace.SetEntry(index, typeName, functionName, fileName, lineNumber);
						index++;
					}
					// The exception's runtime type name becomes the report name and its message
					// the reason.
					RecordCustomException(e.GetType().ToString(), e.Message, crashlyticsStackTrace.Ptr);
				}
			}
			catch (Exception ex)
			{
				// Any failure while parsing, including a null StackTrace making Matches throw, is
				// written to the crash log instead of propagating.
				Log(string.Format("Managed exception could not be parsed. : {0}", ex.ToString()));
			}
		}

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get
			{
				return this.self;
			}
		}

		protected event Action Disposing;

		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			this.self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		private void CloseHandle()
		{
			if (this.self != IntPtr.Zero && autoDestroy)
			{
				Crashlytics_Destruct(self);
				self = IntPtr.Zero;
			}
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

		/// <summary>
		/// Runs Disposing subscribers only on explicit disposal, then closes the handle; the
		/// disposed flag stops a second run.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing && Disposing != null)
				{
					Disposing();
				}
				CloseHandle();
				this.disposed = true;
			}
		}

		~Crashlytics()
		{
			Console.WriteLine("WARNING: Object of type Crashlytics was not disposed");
		}

		/// <summary>
		/// Does not set Started or raise OnStarted; StartAndNotify does both.
		/// </summary>
		public static void Start()
		{
			Crashlytics_Start();
		}

		public static void Stop()
		{
			Crashlytics_Stop();
		}

		public static void SetStringValue(string str, string key)
		{
			Crashlytics_SetStringValue(str, key);
		}

		public static void SetObjectValue(string json, string key)
		{
			Crashlytics_SetObjectValue(json, key);
		}

		public static void SetIntValue(int value, string key)
		{
			Crashlytics_SetIntValue(value, key);
		}

		public static void SetBoolValue([MarshalAs(UnmanagedType.U1)] bool value, string key)
		{
			Crashlytics_SetBoolValue(value, key);
		}

		public static void SetFloatValue(float value, string key)
		{
			Crashlytics_SetFloatValue(value, key);
		}

		public static void RecordCustomException(string name, string reason, IntPtr CrashlyticsStackTrace_Ptr)
		{
			Crashlytics_RecordCustomException(name, reason, CrashlyticsStackTrace_Ptr);
		}

		public static void Log(string message)
		{
			Crashlytics_Log(message);
		}

		/// <summary>
		/// Both flags are queried from the native library on every read, not cached.
		/// </summary>
		public static bool IsEnabled
		{
			get
			{
				return Crashlytics_GetIsEnabled();
			}
		}

		public static bool IsAvailable
		{
			get
			{
				return Crashlytics_GetIsAvailable();
			}
		}

		private bool autoDestroy = true;

		static Crashlytics()
		{
		}

		public delegate void OnStartedDelegate();
	}
}
