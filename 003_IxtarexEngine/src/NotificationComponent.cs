/*
 * Wraps a native notification object behind a component that schedules and cancels local
 * notifications, sets the icon badge number and registers a push endpoint with the connected
 * server. Construction gives each instance an incrementing ID in a static table and passes that
 * ID, plus three static callback delegates, to native code; native callbacks come back through the
 * static dispatchers, which look the ID up and route to the instance's virtual handlers and
 * events. Remote registration fetches a device token, waits on ConnectionGate until a client link
 * is connected, then sends a control message through Invoker, whose queued actions run from
 * OnUpdate. OnStart must run before registration, since it resolves Authority and subscribes to
 * link changes that unlock the gate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using NotificationType = Ixtarex.Engine.NotificationType;

namespace Ixtarex.Engine
{
    [Component("Device/Notification")]
    public partial class NotificationComponent : Component, IDisposable, INativeReference
    {
        #region Notification Structure
        /// <summary>
        /// Laid out for marshalling from native memory: strings are read as ANSI char pointers and
        /// bools as single bytes, so field order and attributes must match the native struct.
        /// </summary>
        public struct Notification
        {
            /// <summary>
            /// Type of the notification
            /// </summary>
            public NotificationType Type;

            #region Local notification fields
            /// <summary>
            /// Message that will be displayed to the user
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string Message;
            /// <summary>
            /// True if application launch was triggered from a notification
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool WasAppLaunchedFromNotification;
            /// <summary>
            /// True if reception of a local notification occured while application is in background
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool WasInBackground;
            #endregion Local notification fields

            #region Remote notification fields
            /// <summary>
            /// All informations entered by the user, to be added when receiving push notification
            /// </summary>         
            [MarshalAs(UnmanagedType.LPStr)]
            public string UserData;
            #endregion
        }
        #endregion Notification Structure
        #region Dispatcher Delegates
        public delegate void DeviceTokenReceivedFunc(int instance_ID, string deviceToken);
        public delegate void NotificationReceivedFunc(int instance_ID, IntPtr notification);
        public delegate void AlertWasDismissedFunc(int instance_ID, int tag);
        #endregion
        #region Functions Delegate Instance
        /// <summary>
        /// Kept in static fields so the delegate objects stay reachable for as long as native code
        /// holds the function pointers made from them; a delegate that was only a local or
        /// temporary could be collected while native code still calls it.
        /// </summary>
        private static DeviceTokenReceivedFunc DeviceTokenReceivedDelegate = DispatchDeviceTokenReceived;
        private static NotificationReceivedFunc NotificationReceivedDelegate = DispatchNotificationReceived;
        private static AlertWasDismissedFunc AlertWasDismissedDelegate = DispatchAlertWasDismissed;
        #endregion

        #region Instance List
        /// <summary>
        /// Maps the ID passed to native code back to its managed instance. IDs come from
        /// incrementing currentId, so the first instance gets 1, the next 2, and IDs are not
        /// reused; OnDestroy removes the entry.
        /// </summary>
        private static Dictionary<int, NotificationComponent> instances = new Dictionary<int, NotificationComponent>();
        private static int currentId = 0;
        #endregion
        public delegate void OnStartListeningDelegate(NotificationComponent notificationComponent);
        public event OnStartListeningDelegate OnStartListening;

        #region Notification Receiving And Timing
        /// <summary>
        /// Holds remote registration and unregistration at WaitForUnlock while no client link is
        /// connected; OnStart, Client_LinkReady and OnStop set its Locked state.
        /// </summary>
        protected ExecutionGate ConnectionGate = new ExecutionGate(true);
        #endregion

        #region E to C2
        public async Task<string> GetDeviceTokenAsync(CancellationToken ct)
        {
            return await NotificationReceiver.Instance.FetchDeviceToken(ct);
        }
        #endregion
        /// <summary>
        /// Queue of actions that run when OnUpdate calls InvokeActions; RegisterEndPoint sends its
        /// control message through it.
        /// </summary>
        protected MainThreadInvoker Invoker = new MainThreadInvoker();
        #region Event Handlers / Delegates
        public event EventHandler<string> DeviceTokenReceived;
        public event EventHandler<NotificationMessage> NotificationReceived;
        public event EventHandler<int> AlertWasDismissed;
        #endregion
        #region native interface
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_Destruct(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr NotificationComponent_Construct(int instance_ID, DeviceTokenReceivedFunc deviceTokenReceived, NotificationReceivedFunc notificationReceived, AlertWasDismissedFunc alertWasDismissedFunc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_Init_private(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_SetNotificationIconBadgeNumber(IntPtr self, int iconBadgeNumber);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_ScheduleLocalNotification_private(IntPtr self, int delaySeconds, string type, string message, string action, int iconBadgeNumber, string soundFileName, string userData);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_CancellAllLocalNotifications(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_CancelLocalNotification(IntPtr self, string type);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_RegisterForRemoteNotifications_private(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void NotificationComponent_UnregisterForRemoteNotifications_private(IntPtr self);
        #endregion
        #region self allocation
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get
            {
                return self;
            }
        }

        protected event Action Disposing;

        /// <summary>
        /// With autoDestroy false the native object is not owned here, so CloseHandle will not
        /// destroy it and finalization is suppressed.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys the native object only when this wrapper owns it and it is still live, then
        /// zeroes the pointer so each native wrapper method below throws ObjectDisposedException
        /// instead of using a freed object.
        /// </summary>
        void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                NotificationComponent_Destruct(self);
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
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// Runs at most once, guarded by disposed. The Disposing event fires only on an explicit
        /// Dispose (disposing true), while the native handle is released in both cases.
        /// </summary>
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

        int selfId;
        [TemplateIgnore(true)]
        IntPtr self;
        bool autoDestroy = true;

        bool disposed;

        /// <summary>
        /// Only logs a warning; it does not call Dispose2, so an undisposed instance does not
        /// release its native object here.
        /// </summary>
        ~NotificationComponent()
        {
            Console.WriteLine("WARNING: Object of type NotificationComponent was not disposed");
        }

        /// <summary>
        /// Registers the instance before ConstructNative so a callback arriving during or just
        /// after native construction can already find it in the table.
        /// </summary>
        void AssignId()
        {
            selfId = ++currentId;
            instances.Add(selfId, this);
        }

        void UnassignId()
        {
            instances.Remove(selfId);
        }

        /// <summary>
        /// Native code receives the instance ID rather than a managed reference, so callbacks must
        /// go through the static dispatchers and the instances table.
        /// </summary>
        protected virtual void ConstructNative(int instance_ID, DeviceTokenReceivedFunc deviceTokenReceived, NotificationReceivedFunc notificationReceived, AlertWasDismissedFunc alertWasDismissedFunc)
        {
            InitSelf(NotificationComponent_Construct(instance_ID, deviceTokenReceived, notificationReceived, alertWasDismissedFunc), true);
        }
        #endregion self allocation

        /// <summary>
        /// Order matters: the ID must exist before it is handed to native construction.
        /// </summary>
        public NotificationComponent()
        {
            AssignId();
            ConstructNative(selfId, DeviceTokenReceivedDelegate, NotificationReceivedDelegate, AlertWasDismissedDelegate);
        }

        /// <summary>
        /// Each wrapper below follows the same pattern: read Self, throw ObjectDisposedException
        /// when it is zero (after disposal), otherwise forward the arguments to the native function
        /// unchanged.
        /// </summary>
        protected void Init_private()
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_Init_private. NotificationComponent is disposed.");
            }
            NotificationComponent_Init_private(__self);
        }

        public void SetNotificationIconBadgeNumber(int iconBadgeNumber)
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_SetNotificationIconBadgeNumber. NotificationComponent is disposed.");
            }
            NotificationComponent_SetNotificationIconBadgeNumber(__self, iconBadgeNumber);
        }

        protected void ScheduleLocalNotification_private(int delaySeconds, string type, string message, string action, int iconBadgeNumber, string soundFileName, string userData)
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_ScheduleLocalNotification_private. NotificationComponent is disposed.");
            }
            NotificationComponent_ScheduleLocalNotification_private(__self, delaySeconds, type, message, action, iconBadgeNumber, soundFileName, userData);
        }

        public void CancellAllLocalNotifications()
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_CancellAllLocalNotifications. NotificationComponent is disposed.");
            }
            NotificationComponent_CancellAllLocalNotifications(__self);
        }

        public void CancelLocalNotification(string type)
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_CancelLocalNotification. NotificationComponent is disposed.");
            }
            NotificationComponent_CancelLocalNotification(__self, type);
        }

        protected void RegisterForRemoteNotifications_private()
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_RegisterForRemoteNotifications_private. NotificationComponent is disposed.");
            }
            NotificationComponent_RegisterForRemoteNotifications_private(__self);
        }

        protected void UnregisterForRemoteNotifications_private()
        {
            var __self = (this as INativeReference).Self;
            if (__self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("NotificationComponent", "Failed to call NotificationComponent_UnregisterForRemoteNotifications_private. NotificationComponent is disposed.");
            }
            NotificationComponent_UnregisterForRemoteNotifications_private(__self);
        }
    }

    public partial class NotificationComponent
    {
        public string DeviceToken { get; private set; }

        /// <summary>
        /// The authority of this notification component.
        /// </summary>
        public NotificationAuthorityComponent Authority { get; private set; }

        public bool IsEndPointRegistered { get; private set; }

        /// <summary>
        /// Read from the shared NotificationReceiver, not from any one component instance.
        /// </summary>
        public static IEnumerable<NotificationMessage> LaunchedNotifications => NotificationReceiver.Instance.LaunchNotifications;

        protected void NotifyNotificationReceived(NotificationMessage notif)
        {
            NotificationReceived?.Invoke(this, notif);
        }

        public ClientLink DefaultLink => this.World.Client.CurrentClientLink;

        /// <summary>
        /// Gets the transport type used for push notifications in relation with the platform.
        /// </summary>
        public MessagingTransportType TransportType => GetPushNotificationTransport();

        /// <summary>
        /// Client side only: the gate starts locked when the client is not yet connected and opens
        /// later when LinkReady reports a connected link; a server world skips the gate entirely.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            Authority = World.GetGlobalComponent<NotificationAuthorityComponent>();
            if (!World.IsServer())
            {
                var client = World.Client;
                ConnectionGate.Locked = !client.IsConnected; //Block the notif component unless we are already connected.
                client.LinkReady += Client_LinkReady;
            }
        }

        /// <summary>
        /// Removes the table entry so native callbacks with this ID are ignored from now on;
        /// disposal alone does not remove it.
        /// </summary>
        protected override void OnDestroy()
        {
            UnassignId();
            base.OnDestroy();
        }

        /// <summary>
        /// Unlocks the gate so no registration call stays blocked on it after the component stops,
        /// then unsubscribes from link changes.
        /// </summary>
        public override void OnStop()
        {
            if (!World.IsServer())
            {
                var client = World.Client;
                ConnectionGate.Locked = false;
                client.LinkReady -= Client_LinkReady;
            }
            base.OnStop();
        }

        /// <summary>
        /// Drives the Invoker: actions queued by InvokeAndWait, such as the endpoint control
        /// message, only run during this update.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            InvokeActions();
        }

        /// <summary>
        /// A link that reports disconnected locks the gate again, so later registration calls wait
        /// for the next connected link.
        /// </summary>
        private void Client_LinkReady(object sender, ClientLink e)
        {
            ConnectionGate.Locked = e.IsDisconnected;
        }

        #region Remote Notifications
        /// <summary>
        /// Registers this instance for remote connections.
        /// Will associate the device token to this component and
        /// register it to be able to receive notifications.
        /// </summary>
        /// <param name="ct"></param>
        public async Task RegisterForRemoteNotificationsAsync(CancellationToken ct)
        {
            // Servers have no device token to register, so the call completes without doing
            // anything.
            if(World.IsServer())
            {
                return;
            }
            var token = await GetDeviceTokenAsync(ct);
            // A null token means nothing is registered and the task completes normally.
            if (token != null)
            {
                // Locks the gate even if OnStart left it open, so the wait below holds until
                // Client_LinkReady reports a connected link.
                if (DefaultLink == null || DefaultLink.IsDisconnected)
                {
                    ConnectionGate.Lock();
                }
                await ConnectionGate.CheckPoint.WaitForUnlock(ct);
                // The wait may end because of cancellation; this check keeps a cancelled call from
                // sending anything.
                ct.ThrowIfCancellationRequested();
                await RegisterEndPoint(token, ct);
            }
        }

        [Obsolete("Use RegisterForRemoteNotificationsAsync instead.")]
        public bool RegisterForRemoteNotifications(Connection connection, CancellationToken ct)
        {
            // Starts the async registration without waiting for it and always returns true; the
            // connection argument is not used.
            RegisterForRemoteNotificationsAsync(ct).FireAndForgetTask();
            return true;
        }

        /// <summary>
        /// Builds the JSON control message, for example action RegisterPNTransport, transport gcm
        /// on Android, and the token as endpoint; an empty endpoint is what unregistration sends.
        /// </summary>
        private JObject MakeRegisterPNControlMessageObject(MessagingTransportType transport, string endpoint)
        {
            return new JObject()
            {
                { "action", Connection.RequestName.RegisterPNTransport.ToString() },
                { "transport", transport.ToString() },
                { "endpoint", endpoint }
            };
        }

        /// <summary>
        /// Checks the link again because it may have dropped since the gate opened; without a
        /// connected link nothing is sent and the task completes. The send is queued on Invoker
        /// under the component's own CancellationToken, not the caller's ct.
        /// </summary>
        async Task RegisterEndPoint(string endpoint, CancellationToken ct)
        {
            var currentLink = DefaultLink;
            if (currentLink?.IsConnected == true)
            {
                await Invoker.InvokeAndWait(execToken => SendControlMessage(currentLink, endpoint, execToken), CancellationToken);
            }
        }

        async Task SendControlMessage(ClientLink currentLink, string endpoint, CancellationToken ct)
        {
            // Returns without sending when called from a thread the Invoker does not run on, so
            // the message is only sent when this runs from the Invoker's queue.
            if(Invoker.InvokeRequired)
            {
                return;
            }
            if (currentLink.IsConnected)
            {
                await currentLink.Connection.SendControlMessage(Connection.MessageType.Message, MakeRegisterPNControlMessageObject(GetPushNotificationTransport(), endpoint), World.LevelCancellationToken);
            }
        }

        /// <summary>
        /// The initial mpns value is overwritten in every branch; any platform not listed, for
        /// example iOS, gets apns.
        /// </summary>
        protected MessagingTransportType GetPushNotificationTransport()
        {
            MessagingTransportType transportType = MessagingTransportType.mpns;

            switch (GameApplication.Instance.PlatformId)
            {
                case Ixtarex.Engine.PlatformId.Windows8: transportType = MessagingTransportType.wns; break;
                case Ixtarex.Engine.PlatformId.WindowsPhone8: transportType = MessagingTransportType.mpns; break;
                case Ixtarex.Engine.PlatformId.Android: transportType = MessagingTransportType.gcm; break;
                default:
                    transportType = MessagingTransportType.apns; break;
            }
            return transportType;
        }

        /// <summary>
        /// Sends an empty endpoint to the server first, then posts the native unregister call to
        /// the application context so it runs on that context's thread.
        /// </summary>
        public async Task UnregisterForRemoteNotificationsAsync(CancellationToken ct)
        {
            //Always register unregister message
            if (DefaultLink == null || DefaultLink.IsDisconnected)
            {
                ConnectionGate.Lock();
            }
            await ConnectionGate.CheckPoint.WaitForUnlock(ct);
            ct.ThrowIfCancellationRequested();
            await RegisterEndPoint("", ct);
            ct.ThrowIfCancellationRequested();
            GameApplication.Instance.Context.Post(x => UnregisterForRemoteNotifications_private() , null);
        }

        [Obsolete("Use UnregisterForRemoteNotificationsAsync instead.")]
        public void UnregisterForRemoteNotitifications()
        {
            UnregisterForRemoteNotificationsAsync(CancellationToken).FireAndForgetTask();
        }

        #endregion Remote Notifications

        #region Local Notifications

        /// <summary>
        /// Silently ignores a null or empty message. The delay is truncated to whole seconds, so
        /// 90.7 seconds schedules at 90. With cancelPrevious, an existing notification of the same
        /// Type is cancelled first, so at most one per type stays scheduled. The native calls run
        /// directly when already on the application context thread, otherwise they are posted
        /// there.
        /// </summary>
        public virtual void ScheduleLocalNotification(NotificationSettings settings, bool cancelPrevious = true)
        {
            if (string.IsNullOrEmpty(settings.Message))
            {
                return;
            }
            Action action = () =>
            {
                if (cancelPrevious)
                {
                    CancelLocalNotification(settings.Type);
                }
                ScheduleLocalNotification_private((int)settings.Delay.TotalSeconds, settings.Type, settings.Message, settings.Action, settings.IconBadgeNumber, settings.SoundName, settings.UserData);
            };
            if (GameApplication.Instance.Context.IsOnExecutingThread)
            {
                action();
            }
            else
            {
                GameApplication.Instance.Context.Post(x => action(), null);
            }
        }

        /// <summary>
        /// Returns when RemoteCall().ShouldInvoke is true, so the local scheduling below only runs
        /// when it is false.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client)]
        public void ScheduleLocalNotificationFromServer(NotificationSettings settings)
        {
            if(this.RemoteCall().ShouldInvoke)
            {
                return;
            }
            ScheduleLocalNotification(settings);
        }

        #endregion Local Notifications

        #region Dispatchers of native to managed
        /// <summary>
        /// Called from native code with the ID given at construction; an ID with no table entry,
        /// such as one removed in OnDestroy, leaves instance null and the callback is dropped.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(DeviceTokenReceivedFunc))]
        static void DispatchDeviceTokenReceived(int id, string deviceToken)
        {
            NotificationComponent instance;
            instances.TryGetValue(id, out instance);
            if (instance != null)
            {
                instance.OnDeviceTokenReceived(deviceToken);
            }
        }

        /// <summary>
        /// The pointer is converted into a managed message by
        /// MarshalledNotification.FromUnmanagedPtr before the instance sees it.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(NotificationReceivedFunc))]
        static void DispatchNotificationReceived(int id, IntPtr notif)
        {
            NotificationComponent instance;
            instances.TryGetValue(id, out instance);
            if (instance != null)
            {
                instance.OnNotificationReceived(new NotificationMessage(MarshalledNotification.FromUnmanagedPtr(notif)));
            }
        }

        [MonoTouch.MonoPInvokeCallback(typeof(AlertWasDismissedFunc))]
        static void DispatchAlertWasDismissed(int id, int tag)
        {
            NotificationComponent instance;
            instances.TryGetValue(id, out instance);
            if (instance != null)
            {
                instance.OnAlertWasDismissed(tag);
            }
        }
        #endregion
        #region Receive routers
        /// <summary>
        /// OnStartListening fires only when the token goes from null to non-null: null then "a"
        /// fires it, "a" then "b" does not, and null again then "c" fires it once more.
        /// DeviceTokenReceived fires on every call, including a null token.
        /// </summary>
        protected virtual void OnDeviceTokenReceived(string deviceToken)
        {
            var previousToken = DeviceToken;
            DeviceToken = deviceToken;

            if (previousToken == null && deviceToken != null)
                OnStartListening?.Invoke(this);

            DeviceTokenReceived?.Invoke(this, deviceToken);
        }
        /// <summary>
        /// Called when a notification is received. 
        /// </summary>
        /// <param name="notification">Notification received</param>
        [Obsolete("Implement OnNotificationReceived(NotificationMessage notification) instead.")]
        protected virtual void OnNotificationReceived(Notification notification)
        {
            OnNotificationReceived(new NotificationMessage(notification));
        }

        protected virtual void OnNotificationReceived(NotificationMessage notification)
        {
            NotificationReceived?.Invoke(this, notification);
        }

        /// <summary>
        /// Called when a notification alert is dismissed by the user.
        /// </summary>
        /// <param name="tag">Tag of the notification.</param>
        protected virtual void OnAlertWasDismissed(int tag)
        {
            AlertWasDismissed?.Invoke(this, tag);
        }
        #endregion

        #region Debug only : SimulateNotificationReceived
        /// <summary>
        /// Simulate a notification received.
        /// Use this method for debug only !
        /// </summary>
        /// <param name="notif"></param>
        [System.Diagnostics.Conditional("DEBUG")]
        [Obsolete("Use NotificationReceiver.SimulateNotificationReceived instead.")]
        public static void SimulateNotificationReceived(Notification notif) { }
        #endregion
        #region Main thread invoke

        [Obsolete("Use Invoke(...) or InvokeAndWait(...) from Invoker.")]
        protected void InvokeOnMainThread(Action action) => Invoker.InvokeAndWait(action, CancellationToken).FireAndForgetTask();

        /// <summary>
        /// Skips execution when the Invoker reports it cannot run invokes now; queued actions then
        /// wait for a later update.
        /// </summary>
        private void InvokeActions()
        {
            if(Invoker.CanExecuteInvokes)
            {
                Invoker.ExecuteInvokes(CancellationToken);
            }
        }

        #endregion
    }
}
