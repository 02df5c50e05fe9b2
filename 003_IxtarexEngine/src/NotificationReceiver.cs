/*
 * Wraps one native notification receiver from the nativeengine library for managed code. Native
 * code reports device tokens, incoming notifications and dismissed alerts through three static
 * callbacks, which raise the DeviceTokenReceived, NotificationReceived and AlertWasDismissed
 * events on the shared Instance. An ExecutionGate tracks whether a device token exists, so
 * FetchDeviceToken can request remote registration and then wait for the token. The wrapper
 * methods throw ObjectDisposedException on a zero handle and otherwise forward to the matching
 * exported C function, while the properties forward without that check. The constructor borrows
 * the native handle without owning it, so disposing never destroys the native receiver.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using MonoTouch;

using Ixtarex.Util;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	public class NotificationReceiver : IDisposable, INativeReference
	{
		public delegate void DeviceTokenReceivedFunc(
			string deviceToken
		);

		/// <summary>
		/// The notification arrives as a raw native pointer, and OnNotificationReceivedCallback
		/// wraps it before subscribers see it.
		/// </summary>
		public delegate void NotificationReceivedFunc(
			System.IntPtr notification
		);

		/// <summary>
		/// tag is passed unchanged to AlertWasDismissed handlers, which use it to tell dismissed
		/// alerts apart.
		/// </summary>
		public delegate void AlertWasDismissedFunc(
			int tag
		);

		/// <summary>
		/// Each import takes the native receiver as self; string results come back as IntPtr, and
		/// the callers copy them into managed strings with Marshal.PtrToStringAnsi.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_Destruct", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_Destruct(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetDeviceTokenReceivedCallback", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetDeviceTokenReceivedCallback(
			System.IntPtr self,
			DeviceTokenReceivedFunc callback
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetNotificationReceivedCallback", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetNotificationReceivedCallback(
			System.IntPtr self,
			NotificationReceivedFunc callback
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetAlertWasDismissedCallback", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetAlertWasDismissedCallback(
			System.IntPtr self,
			AlertWasDismissedFunc callback
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetInstancePtr", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr NotificationReceiver_GetInstancePtr();

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationCount", CallingConvention = CallingConvention.Cdecl)]
		private static extern long NotificationReceiver_GetLaunchNotificationCount(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr NotificationReceiver_GetLaunchNotification(
			System.IntPtr self,
			long index
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationType", CallingConvention = CallingConvention.Cdecl)]
		private static extern global::Ixtarex.Engine.NotificationType NotificationReceiver_GetLaunchNotificationType(
			System.IntPtr self,
			long index
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationMessage", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr NotificationReceiver_GetLaunchNotificationMessage(
			System.IntPtr self,
			long index
		);

		/// <summary>
		/// The U1 return marshalling reads the native bool as one byte, as a C/C++ bool is laid
		/// out, instead of the four-byte default used for bool.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationWasAppLaunchedFromNotification", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NotificationReceiver_GetLaunchNotificationWasAppLaunchedFromNotification(
			System.IntPtr self,
			long index
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationWasInBackground", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NotificationReceiver_GetLaunchNotificationWasInBackground(
			System.IntPtr self,
			long index
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetLaunchNotificationUserData", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr NotificationReceiver_GetLaunchNotificationUserData(
			System.IntPtr self,
			long index
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_ClearLaunchNotifications", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_ClearLaunchNotifications(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_BroadcastNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_BroadcastNotification(
			System.IntPtr self,
			System.IntPtr notification
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetNotificationIconBadgeNumber", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetNotificationIconBadgeNumber(
			System.IntPtr self,
			int iconBadgeNumber
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_ScheduleLocalNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_ScheduleLocalNotification(
			System.IntPtr self,
			int delaySeconds,
			string type,
			string message,
			string action,
			int iconBadgeNumber,
			string soundFileName,
			string userData
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_CancelAllLocalNotifications", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_CancelAllLocalNotifications(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_CancelLocalNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_CancelLocalNotification(
			System.IntPtr self,
			string type
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_RegisterForRemoteNotifications", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_RegisterForRemoteNotifications(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_UnregisterForRemoteNotifications", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_UnregisterForRemoteNotifications(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_Start", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_Start(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_Pause", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_Pause(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetHasNotificationsPending", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NotificationReceiver_GetHasNotificationsPending(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetDeviceToken", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetDeviceToken(
			System.IntPtr self,
			string str
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetDeviceToken", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr NotificationReceiver_GetDeviceToken(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_GetPaused", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NotificationReceiver_GetPaused(
			System.IntPtr self
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SetPaused", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SetPaused(
			System.IntPtr self,
			[MarshalAs(UnmanagedType.U1)] bool value
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_SimulateReceiveNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_SimulateReceiveNotification(
			System.IntPtr self,
			System.IntPtr notification
		);

		[DllImport("nativeengine", EntryPoint = "NotificationReceiver_ReceiveNotification", CallingConvention = CallingConvention.Cdecl)]
		private static extern void NotificationReceiver_ReceiveNotification(
			System.IntPtr self,
			System.IntPtr notification
		);

		/// <summary>
		/// Created through the private constructor on first read and reused after that; the native
		/// callbacks also go through this property, so the first callback creates it if nothing
		/// else has.
		/// </summary>
		public static NotificationReceiver Instance
		{
			get
			{
				if (_Instance == null)
				{
					_Instance = new NotificationReceiver();
				}
				return _Instance;
			}
		}

		/// <summary>
		/// Reads and writes the flag in native state on every access with nothing cached, and
		/// unlike the wrapper methods it makes no zero-handle check.
		/// </summary>
		public bool Paused
		{
			get
			{
				return NotificationReceiver_GetPaused((this as INativeReference).Self);
			}
			set
			{
				NotificationReceiver_SetPaused((this as INativeReference).Self, value);
			}
		}

		public bool HasNotificationsPending
		{
			get
			{
				return NotificationReceiver_GetHasNotificationsPending((this as INativeReference).Self);
			}
		}

		public string DeviceToken
		{
			get
			{
				// PtrToStringAnsi copies the native text; a null native pointer gives null, which
				// IsRegistered treats the same as an empty token.
				return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(NotificationReceiver_GetDeviceToken((this as INativeReference).Self));
			}
			set
			{
				NotificationReceiver_SetDeviceToken((this as INativeReference).Self, value);
			}
		}

		/// <summary>
		/// Not cached, so LaunchNotifications asks native code for it again on every step of its
		/// loop.
		/// </summary>
		public long LaunchNotificationCount
		{
			get
			{
				return NotificationReceiver_GetLaunchNotificationCount((this as INativeReference).Self);
			}
		}

		/// <summary>
		/// FetchDeviceToken waits on its CheckPoint. Locked is set to !IsRegistered in the
		/// constructor and on each device-token callback, so it is false only when a non-empty
		/// token was present at one of those moments.
		/// </summary>
		protected Ixtarex.Util.ExecutionGate DeviceTokenGate = new Ixtarex.Util.ExecutionGate(true);

		/// <summary>
		/// Decides whether CloseHandle may call NotificationReceiver_Destruct; the constructor
		/// replaces this initial true with false through InitSelf.
		/// </summary>
		private bool autoDestroy = true;

		/// <summary>
		/// Order matters: InitSelf must set the handle before IsRegistered and the Set*Callback
		/// wrappers read Self, because the wrappers throw ObjectDisposedException on a zero handle,
		/// as they would if InstancePtr returned zero.
		/// </summary>
		private NotificationReceiver() : base()
		{
			InitSelf(NotificationReceiver.InstancePtr, false);
			DeviceTokenGate.Locked = !IsRegistered;

			// Passes the delegates held in static fields, so native events are routed to the
			// static handlers below.
			SetDeviceTokenReceivedCallback(DeviceTokenReceivedDelegate);
			SetNotificationReceivedCallback(NotificationReceivedDelegate);
			SetAlertWasDismissedCallback(AlertWasDismissedDelegate);
		}

		/// <summary>
		/// Under AOT compilation native code can only call static methods marked with
		/// MonoPInvokeCallback, so each callback is static and reaches the object through Instance.
		/// </summary>
		[MonoPInvokeCallback(typeof(DeviceTokenReceivedFunc))]
		private static void OnDeviceTokenReceivedCallback(string deviceToken) {
			// The gate is updated before any handler runs, so it changes even if a handler throws.
			// IsRegistered reads the token from native state, not from the deviceToken argument,
			// and the event fires even for an empty token.
			Instance.DeviceTokenGate.Locked = !Instance.IsRegistered;
			Instance.DeviceTokenReceived?.Invoke(Instance, deviceToken);
		}

		[MonoPInvokeCallback(typeof(NotificationReceivedFunc))]
		private static void OnNotificationReceivedCallback(System.IntPtr marshalledNotification) {
			// The raw pointer is wrapped with autoDestroy set to false, unlike launch
			// notifications, which go through MarshalledNotification.FromUnmanagedPtr.
			var n = new MarshalledNotification(marshalledNotification, autoDestroy: false);
			Instance.NotificationReceived?.Invoke(Instance, new NotificationMessage(n));
		}

		[MonoPInvokeCallback(typeof(AlertWasDismissedFunc))]
		private static void AlertWasDismissedCallback(int tag) {
			Instance.AlertWasDismissed?.Invoke(Instance, tag);
		}

		/// <summary>
		/// Lazy iterator: nothing runs until enumeration, and the count is fetched again before
		/// each item, e.g. a count of 2 yields indices 0 and 1. A zero handle makes
		/// GetLaunchNotification throw ObjectDisposedException during enumeration, not when the
		/// property is read.
		/// </summary>
		public IEnumerable<NotificationMessage> LaunchNotifications
		{
			get
			{
				for (long i = 0; i < LaunchNotificationCount; ++i)
				{
					var t = MarshalledNotification.FromUnmanagedPtr(GetLaunchNotification(i));
					yield return new NotificationMessage(t);
				}
			}
		}

		/// <summary>
		/// Kept in static fields so the delegates given to native code stay reachable and are not
		/// garbage-collected while native code can still call them.
		/// </summary>
		private static NotificationReceivedFunc NotificationReceivedDelegate =
			new NotificationReceivedFunc(OnNotificationReceivedCallback);

		private static DeviceTokenReceivedFunc DeviceTokenReceivedDelegate =
			new DeviceTokenReceivedFunc(OnDeviceTokenReceivedCallback);

		private static AlertWasDismissedFunc AlertWasDismissedDelegate =
			new AlertWasDismissedFunc(AlertWasDismissedCallback);

		/// <summary>
		/// Conditional("DEBUG") makes the compiler drop calls to this overload from callers built
		/// without DEBUG; the NotificationMessage overload below has no such attribute.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		[Obsolete]
		public static void SimulateNotificationReceived(NotificationComponent.Notification notif) {
			var unmanaged = MarshalledNotification.CreateUnmanagedNotification();
			unmanaged.Type = notif.Type;
			unmanaged.Text = notif.Message;
			unmanaged.WasAppLaunchedFromNotification = notif.WasAppLaunchedFromNotification;
			unmanaged.WasInBackground = notif.WasInBackground;
			unmanaged.UserData = notif.UserData;
			Instance.SimulateReceiveNotification(unmanaged.NativePtr);
		}

		/// <summary>
		/// Copies each field of notif into a new unmanaged notification and hands its pointer to
		/// the native simulate entry on the shared Instance.
		/// </summary>
		public static void SimulateNotificationReceived(NotificationMessage notif) {
			var unmanaged = MarshalledNotification.CreateUnmanagedNotification();
			unmanaged.Type = notif.Type;
			unmanaged.Text = notif.Message;
			unmanaged.WasAppLaunchedFromNotification = notif.WasAppLaunchedFromNotification;
			unmanaged.WasInBackground = notif.WasInBackground;
			unmanaged.UserData = notif.UserData;
			Instance.SimulateReceiveNotification(unmanaged.NativePtr);
		}

		/// <summary>
		/// RegisterForRemoteNotifications is posted to GameApplication's synchronization context
		/// and runs there, and this method does not wait for it but waits on the gate instead.
		/// Cancellation returns null rather than throwing; otherwise the token is read fresh from
		/// native state.
		/// </summary>
		public async Task<string> FetchDeviceToken(CancellationToken ct) {
			GameApplication.Instance.Context.Post(x => this.RegisterForRemoteNotifications(), null);
			try {
				await DeviceTokenGate.CheckPoint.WaitForUnlock(ct);
			}
			catch (OperationCanceledException) {
				return null;
			}
			return DeviceToken;
		}

		/// <summary>
		/// Reads DeviceToken from native code each time; null and "" both count as unregistered.
		/// </summary>
		public bool IsRegistered => !string.IsNullOrEmpty(DeviceToken);

		public event EventHandler<string> DeviceTokenReceived;
		public event EventHandler<NotificationMessage> NotificationReceived;
		public event EventHandler<int> AlertWasDismissed;

		/// <summary>
		/// The wrappers and properties read the handle through this explicit implementation, while
		/// CloseHandle uses the field directly.
		/// </summary>
		[TemplateIgnore(true)]
		System.IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}

		[TemplateIgnore(true)]
		private System.IntPtr self;

		/// <summary>
		/// Makes Dispose2 do its work at most once per object.
		/// </summary>
		private bool disposed;

		private static NotificationReceiver _Instance = null;

		/// <summary>
		/// Raised by Dispose2 only on an explicit Dispose, and before CloseHandle, so subscribers
		/// still see the handle.
		/// </summary>
		protected event Action Disposing;

		/// <summary>
		/// With autoDestroy false the finalizer is suppressed, so ~NotificationReceiver's warning
		/// never prints for that object and CloseHandle leaves the native receiver alone.
		/// </summary>
		protected void InitSelf(System.IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Only an owned, non-zero handle is destroyed and zeroed, after which the wrapper methods
		/// throw ObjectDisposedException. For the instance built by the constructor, which does not
		/// own its handle, self stays non-zero after Dispose.
		/// </summary>
		private void CloseHandle()
		{
			if (self != System.IntPtr.Zero && autoDestroy)
			{
				NotificationReceiver_Destruct(self);
				self = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// Both Dispose entry points end here; suppressing finalization after Dispose2 means the
		/// finalizer warning appears only for objects never disposed.
		/// </summary>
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
			if (!disposed)
			{
				if (disposing)
				{
					if (Disposing != null)
					{
						Disposing();
					}
				}

				CloseHandle();

				disposed = true;
			}
		}

		/// <summary>
		/// Only logs a warning; it neither calls Dispose2 nor releases the native receiver.
		/// </summary>
		~NotificationReceiver()
		{
			Console.WriteLine("WARNING: Object of type NotificationReceiver was not disposed");
		}

		/// <summary>
		/// Like each method below, this reads Self, throws ObjectDisposedException on a zero handle
		/// and otherwise forwards to the native export. The caller must keep the delegate
		/// reachable, as the constructor does with static fields.
		/// </summary>
		public void SetDeviceTokenReceivedCallback(DeviceTokenReceivedFunc callback)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_SetDeviceTokenReceivedCallback. NotificationReceiver is disposed.");
			}

			NotificationReceiver_SetDeviceTokenReceivedCallback(CS_Instance, callback);
		}

		public void SetNotificationReceivedCallback(NotificationReceivedFunc callback)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_SetNotificationReceivedCallback. NotificationReceiver is disposed.");
			}

			NotificationReceiver_SetNotificationReceivedCallback(CS_Instance, callback);
		}

		public void SetAlertWasDismissedCallback(AlertWasDismissedFunc callback)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_SetAlertWasDismissedCallback. NotificationReceiver is disposed.");
			}

			NotificationReceiver_SetAlertWasDismissedCallback(CS_Instance, callback);
		}

		/// <summary>
		/// Returns the raw native pointer for the entry and checks no bounds here, so callers such
		/// as LaunchNotifications stay below LaunchNotificationCount.
		/// </summary>
		public System.IntPtr GetLaunchNotification(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotification. NotificationReceiver is disposed.");
			}

			var __result0 = NotificationReceiver_GetLaunchNotification(CS_Instance, index);
			return __result0;
		}

		public NotificationType GetLaunchNotificationType(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotificationType. NotificationReceiver is disposed.");
			}

			var __result0 = NotificationReceiver_GetLaunchNotificationType(CS_Instance, index);
			return __result0;
		}

		public string GetLaunchNotificationMessage(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotificationMessage. NotificationReceiver is disposed.");
			}

			// PtrToStringAnsi copies the native text into a managed string and returns null for a
			// null pointer.
			var __result0 = Marshal.PtrToStringAnsi(NotificationReceiver_GetLaunchNotificationMessage(CS_Instance, index));
			return __result0;
		}

		public bool GetLaunchNotificationWasAppLaunchedFromNotification(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotificationWasAppLaunchedFromNotification. NotificationReceiver is disposed.");
			}

			var __result0 = NotificationReceiver_GetLaunchNotificationWasAppLaunchedFromNotification(CS_Instance, index);
			return __result0;
		}

		public bool GetLaunchNotificationWasInBackground(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotificationWasInBackground. NotificationReceiver is disposed.");
			}

			var __result0 = NotificationReceiver_GetLaunchNotificationWasInBackground(CS_Instance, index);
			return __result0;
		}

		public string GetLaunchNotificationUserData(long index)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_GetLaunchNotificationUserData. NotificationReceiver is disposed.");
			}

			var __result0 = Marshal.PtrToStringAnsi(NotificationReceiver_GetLaunchNotificationUserData(CS_Instance, index));
			return __result0;
		}

		/// <summary>
		/// A LaunchNotifications enumeration in progress rereads the count, so it sees whatever
		/// count native code reports after this call.
		/// </summary>
		public void ClearLaunchNotifications()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_ClearLaunchNotifications. NotificationReceiver is disposed.");
			}

			NotificationReceiver_ClearLaunchNotifications(CS_Instance);
		}

		public void BroadcastNotification(System.IntPtr notification)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_BroadcastNotification. NotificationReceiver is disposed.");
			}

			NotificationReceiver_BroadcastNotification(CS_Instance, notification);
		}

		public void SetNotificationIconBadgeNumber(int iconBadgeNumber)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_SetNotificationIconBadgeNumber. NotificationReceiver is disposed.");
			}

			NotificationReceiver_SetNotificationIconBadgeNumber(CS_Instance, iconBadgeNumber);
		}

		/// <summary>
		/// All seven values go to native code unchanged, with default P/Invoke string marshalling
		/// and no validation here.
		/// </summary>
		public void ScheduleLocalNotification(int delaySeconds, string type, string message, string action, int iconBadgeNumber, string soundFileName, string userData)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_ScheduleLocalNotification. NotificationReceiver is disposed.");
			}

			NotificationReceiver_ScheduleLocalNotification(CS_Instance, delaySeconds, type, message, action, iconBadgeNumber, soundFileName, userData);
		}

		public void CancelAllLocalNotifications()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_CancelAllLocalNotifications. NotificationReceiver is disposed.");
			}

			NotificationReceiver_CancelAllLocalNotifications(CS_Instance);
		}

		public void CancelLocalNotification(string type)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_CancelLocalNotification. NotificationReceiver is disposed.");
			}

			NotificationReceiver_CancelLocalNotification(CS_Instance, type);
		}

		/// <summary>
		/// FetchDeviceToken posts this call to the game's synchronization context, then waits for
		/// the token callback.
		/// </summary>
		public void RegisterForRemoteNotifications()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_RegisterForRemoteNotifications. NotificationReceiver is disposed.");
			}

			NotificationReceiver_RegisterForRemoteNotifications(CS_Instance);
		}

		public void UnregisterForRemoteNotifications()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_UnregisterForRemoteNotifications. NotificationReceiver is disposed.");
			}

			NotificationReceiver_UnregisterForRemoteNotifications(CS_Instance);
		}

		public void Start()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_Start. NotificationReceiver is disposed.");
			}

			NotificationReceiver_Start(CS_Instance);
		}

		public void Pause()
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_Pause. NotificationReceiver is disposed.");
			}

			NotificationReceiver_Pause(CS_Instance);
		}

		/// <summary>
		/// Both SimulateNotificationReceived overloads end here; ReceiveNotification below calls a
		/// separate native export.
		/// </summary>
		public void SimulateReceiveNotification(System.IntPtr notification)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_SimulateReceiveNotification. NotificationReceiver is disposed.");
			}

			NotificationReceiver_SimulateReceiveNotification(CS_Instance, notification);
		}

		public void ReceiveNotification(System.IntPtr notification)
		{
			var CS_Instance = (this as INativeReference).Self;
			if (CS_Instance == System.IntPtr.Zero)
			{
				throw new ObjectDisposedException("NotificationReceiver", "Failed to call NotificationReceiver_ReceiveNotification. NotificationReceiver is disposed.");
			}

			NotificationReceiver_ReceiveNotification(CS_Instance, notification);
		}

		/// <summary>
		/// Calls the native getter on every read; the constructor adopts this pointer without
		/// taking ownership.
		/// </summary>
		public static System.IntPtr InstancePtr
		{
			get
			{
				var __result0 = NotificationReceiver_GetInstancePtr();
				return __result0;
			}
		}
	}
}
