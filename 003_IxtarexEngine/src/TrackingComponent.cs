/*
 * Collects server-side tracking events into packages and sends them to the federation over HTTPS
 * on a timer. On clients, it turns authentication, social, CRM, ban and input-device events into
 * TrackingManager calls. On the server, events go through AddEventToQueue into the tail package of
 * pendingPackages, OnConstantUpdate sends the head package once per MinSecondsIntervalPerPackage,
 * and SendTrackingRequestAsync delays, re-queues or drops a package whose response is not OK.
 * nextSendDate is both the schedule and the on/off switch, with DateTime.MinValue meaning off.
 * OnCreate must run before any queue method because it creates pendingPackages, and OnStart and
 * OnStop attach and detach matching handlers on each side.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode]
    public abstract partial class TrackingComponent : Component
    {
        private static readonly string GS_TRACKING_LOG = "Server Tracking";

        /// <summary>
        /// These codes are compared with the response status in SendTrackingRequestAsync.
        /// ServerIsShuttingDown, BatchStorageRefused and TimerExpired have no case of their own
        /// there and take the default re-queue path.
        /// </summary>
        protected enum TrackingHttpStatusCode
        {
            GGIbanned_RejectedByAdmin = 990,
            GGIbanned_BlockedStopSending = 991,
            GGIbanned_BlockedDelete = 992,
            GGIbanned_BlockedDisableTracking = 993,

            ServerIsShuttingDown = 994,
            BatchStorageRefused = 995,
            RejectedEvents = 996,
            RejectedPackage = 997,
            RejectedHeaders = 998,
            TimerExpired = 999
        }

        protected enum BaseInteractionResult
        {
            SUCCESS = 121025,
            FAILURE = 121026,
            BLOCKED = 121027
        }

        protected enum BaseConnectionState
        {
            SUCCESSFUL = 52014,
            FAILED = 52015
        }

        protected enum BaseSocialNetwork
        {
            FACEBOOK = 52009,
            GAME_CENTER = 52010,
            MSN = 185980
        }

        /// <summary>
        /// nextInventoryStatus holds one of these, or 0 for none; Social_LoginEvent reports
        /// CONNECT_TO_SNS when it is 0.
        /// </summary>
        protected enum BaseInventoryTrigger
        {
            GAME_LAUNCH = 193994,
            PROFILE_CHANGE = 193995,
            FRESH_INSTALL = 193996,
            CC_MESSAGE = 193997,
            CONNECT_TO_SNS = 223739,
            CC_SAVE_RESTORE = 253242
        }

        /// <summary>
        /// Crm_PointcutLogName and Crm_PointcutLogFull find a member by the upper-cased pointcut
        /// location, e.g. "level_up" gives LEVEL_UP, and send its numeric value. The names must
        /// therefore match the location strings, and the numbers are what TrackingManager receives.
        /// </summary>
        protected enum BasePointCutName
        {
            PAUSE = 194333,
            ENTER_SECTION = 194334,
            EXIT_SECTION = 194335,
            LAUNCH = 194336,
            PURCHASE = 194337,
            LEVEL_UP = 194338,
            USE = 194339,
            ACQUIRE = 194340,
            NOT_ENOUGH_RESOURCES = 194341,
            RESOURCE_EMPTY = 194342,
            FINISH_MISSION = 194343,
            ABORT_MISSION = 194344,
            START_MISSION = 194345,
            SKIP_MISSION = 194346,
            UNLOCK_MISSION = 194347,
            UNLOCK_ACHIVEMENT = 194348,
            CLOSE_POPUP = 194349
        }

        /// <summary>
        /// GetCredentialType finds a member by the upper-cased CredentialType name, so a member is
        /// matched only if its name is the upper-case form of a CredentialType name.
        /// </summary>
        protected enum BaseCredentialType
        {
            ANDROID = 126306,
            ANONYMOUS = 126307,
            DEV = 126308,
            FACEBOOK = 126309,
            GAME = 126310,
            GAMECENTER = 126311,
            GLLIVE = 126312,
            IPHONE = 126313,
            MSNLIVE = 126314,
            GOOGLE = 126315,
            GREE = 126316,
            JANUS = 126317,
            KAKAO = 126318,
            LDAP = 126319,
            RENREN = 126320,
            SYSTEM = 126321,
            TWITTER = 126322,
            VKONTAKTE = 126323,
            WEIBO = 126324,
            XBOXLIVE = 126325,
            TYPE_91 = 126326,
            IDREAMSKY = 126327,
            DANGLE = 126328,
            TANGO = 126329        }

        protected enum BaseBanAction
        {
            BAN_PLACED = 123831,
            BAN_LIFTED = 123832
        }

        /// <summary>
        /// AddEventToQueue opens a new package once the tail package holds this many events.
        /// </summary>
        public int MaxEventsPerPackage { get; set; } = 100;
        /// <summary>
        /// Serves as both the normal gap between timed sends and the unit of failure backoff in
        /// SendTrackingRequestAsync.
        /// </summary>
        public int MinSecondsIntervalPerPackage { get; set; } = 15;
        /// <summary>
        /// Passed to every EtsRequestMessage this class creates.
        /// </summary>
        public string ServerEntityType { get; set; } = "PhantomGS";
        /// <summary>
        /// When false, packages whose send fails are dropped instead of re-queued; OnDestroy sets
        /// it to false before draining.
        /// </summary>
        public bool RetryOnServerFailure { get; set; } = true;
        /// <summary>
        /// UTC time at or after which OnConstantUpdate sends. DateTime.MinValue, which is also its
        /// value before OnCreate, means queued sending is off.
        /// </summary>
        protected DateTime nextSendDate;
        /// <summary>
        /// Null until OnCreate, and also the lock for all queue access. The head is the next
        /// package to send; the tail is the one new events go into.
        /// </summary>
        protected Queue<EtsRequestMessage> pendingPackages;
        protected List<CRMComponent> crms = new List<CRMComponent>();
        protected List<ProfileComponent> profiles = new List<ProfileComponent>();
        protected LocalStorageComponent storage;
        /// <summary>
        /// Holds the last CRM tag string that was tracked, so unchanged tags are not tracked again.
        /// </summary>
        protected string lastCrmData;
        /// <summary>
        /// Set after the first friend-list event, so that event is tracked at most once per
        /// component.
        /// </summary>
        protected bool friendListChangeTracked;
        protected BaseInventoryTrigger nextInventoryStatus = 0;

        protected TrackingComponent()
            : base()
        {

        }

        protected abstract void InitIAPGameParameter();
        protected abstract void TrackConnectToFedServices(BaseInteractionResult result);
        protected abstract void TrackBanEvent(BaseBanAction action);
        protected abstract void TrackInventoryStatus(BaseInventoryTrigger trigger);
        protected abstract void TrackConnectToSocialNetwork(BaseConnectionState state, BaseSocialNetwork network, string userid);
        protected abstract void TrackFriendListChange(string credential, BaseCredentialType credential_type, int friend_amount);

        public bool DisableServerTracking { get; set; }

        protected bool IsQueuedTrackingEnabled
        {
            get
            {
                return nextSendDate != DateTime.MinValue;
            }
            set
            {
                if (value == false)
                {
                    nextSendDate = DateTime.MinValue;
                }
                else
                {
                    // Enabling never sends at once: with the default 15, the first timed send
                    // comes about 15 s after this is set to true.
                    RescheduleQueueSendDateIn(TimeSpan.FromSeconds(MinSecondsIntervalPerPackage));
                }
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Retry is forced on here, replacing any value set before creation.
            RetryOnServerFailure = true;
            IsQueuedTrackingEnabled = true;
            // Every queue method locks on or dereferences pendingPackages, so none of them may run
            // before this line.
            pendingPackages = new Queue<EtsRequestMessage>();
        }

        protected override void OnDestroy()
        {
            // Turned off first so that a package whose send fails during this drain is not put
            // back into the queue being emptied.
            RetryOnServerFailure = false;
            while (pendingPackages.Count > 0) // Try Send current queue as a gesture of goodwill
            {
                // Each pass dequeues one package and starts its send without waiting. The loop
                // therefore ends when the queue is empty, not when the sends complete, and it does
                // not consult DisableServerTracking or the schedule.
                SendQueuedPackageImmediately();
            }
            base.OnDestroy();
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // Runs only on the server, with tracking allowed and queued sending on. If the queue
            // is empty the send does nothing, but the date still moves forward.
            if (!DisableServerTracking && this.World.IsServer() && IsQueuedTrackingEnabled && (DateTime.UtcNow >= nextSendDate))
            {
                SendQueuedPackageImmediately();
                // At most one package leaves per interval, so with the default 15 a backlog of 4
                // packages takes about a minute to drain. The date is reset from now, so backoff
                // that a failed send adds to nextSendDate only survives if the failure is handled
                // after this line.
                RescheduleQueueSendDateIn(TimeSpan.FromSeconds(MinSecondsIntervalPerPackage));
            }
        }
        /// <summary>
        /// Throws on a client. The event is queued even when DisableServerTracking is set; that
        /// flag only holds back the sending.
        /// </summary>
        public void TrackServerEvent(uint eventId, object data)
        {
            if (!this.World.IsServer())
            {
                throw new InvalidOperationException("Calling TrackServerEvent on client is forbidden");
            }

            var eventToAdd = new EtsRequestMessage.TrackingEvent();
            eventToAdd.Id = eventId;
            eventToAdd.Data = data;
            AddEventToQueue(eventToAdd);
        }

        public void TrackServerEventImmediately(uint eventId, object data, bool skipQueue = false)
        {
            if (!this.World.IsServer())
            {
                throw new InvalidOperationException("Calling TrackServerEvent on client is forbidden");
            }

            // Sends the event in a one-event package of its own, outside the queue. When tracking
            // is disabled, a skipQueue event falls to the else branch and is only queued.
            if (skipQueue && (!DisableServerTracking)) // Skip the queue
            {
                var package = new EtsRequestMessage(World, ServerEntityType);
                var eventToAdd = new EtsRequestMessage.TrackingEvent();
                eventToAdd.Id = eventId;
                eventToAdd.Data = data;
                package.AddTrackingEvent(eventToAdd);
                // A failed send here is handled like any other, so with retry on this single-event
                // package ends up in the queue.
                MoreAsync.FireAndForgetTask(SendTrackingRequestAsync(World.OnlinePlatform.Federation, package, CancellationToken));
            }
            else
            {
                var eventToAdd = new EtsRequestMessage.TrackingEvent();
                eventToAdd.Id = eventId;
                eventToAdd.Data = data;
                // The send below takes the head of the queue, which may be an older package: with
                // [A full, B], the event joins B but A is the one sent now.
                AddEventToQueue(eventToAdd);
                if (!DisableServerTracking) // We don't want to spam the Server with useless request in this case, if tracking is disabled entirely
                {
                    SendQueuedPackageImmediately();
                }
            }
        }

        /// <summary>
        /// Drops every pending package, including the one being filled; the next event starts a
        /// fresh package.
        /// </summary>
        public void DestroyQueuedEvents()
        {
            lock (pendingPackages)
            {
                pendingPackages.Clear();
            }
        }

        /// <summary>
        /// Appends to the tail package, and once an append brings it to MaxEventsPerPackage an
        /// empty package is enqueued at once, so the tail can be empty. With the default 100, the
        /// 100th event makes EventsCount 100 and the 101st goes into the new package.
        /// </summary>
        protected void AddEventToQueue(EtsRequestMessage.TrackingEvent eventToAdd)
        {
            lock (pendingPackages)
            {
                // An empty queue (at start, after a drain or after DestroyQueuedEvents) gets a new
                // package holding this event.
                if (pendingPackages.Count == 0)
                {
                    var p = new EtsRequestMessage(World, ServerEntityType);
                    p.AddTrackingEvent(eventToAdd);
                    pendingPackages.Enqueue(p);
                }
                else
                {
                    var lastPackage = pendingPackages.Last();
                    lastPackage.AddTrackingEvent(eventToAdd);
                    if (lastPackage.EventsCount >= MaxEventsPerPackage)
                    {
                        pendingPackages.Enqueue(new EtsRequestMessage(World, ServerEntityType));
                    }
                }
            }
        }

        protected void SendQueuedPackageImmediately()
        {
            // Only the dequeue runs under the lock. The send starts outside it and is not awaited,
            // so callers return at once and any failure is handled later in
            // SendTrackingRequestAsync. An empty queue sends nothing.
            EtsRequestMessage topPackage = null;
            lock (pendingPackages)
            {
                if (pendingPackages.Count > 0)
                {
                    topPackage = pendingPackages.Dequeue();
                }
            }

            if (topPackage != null)
            {
                MoreAsync.FireAndForgetTask(SendTrackingRequestAsync(World.OnlinePlatform.Federation, topPackage, CancellationToken));
            }
        }

        /// <summary>
        /// A new message built from the failed package goes to the tail, behind the packages
        /// already waiting. As the new tail, it is also where AddEventToQueue puts the next events.
        /// </summary>
        protected void QueueFailedPackage(EtsRequestMessage package)
        {
            lock (pendingPackages)
            {
                var p = new EtsRequestMessage(package);
                pendingPackages.Enqueue(p);
            }
        }

        /// <summary>
        /// Sets the date from the current time, discarding any backoff already added.
        /// </summary>
        protected void RescheduleQueueSendDateIn(TimeSpan ts)
        {
            nextSendDate = DateTime.UtcNow.Add(ts);
        }

        /// <summary>
        /// Adds to the existing date, so consecutive failures stack. It does nothing while queued
        /// sending is off, which keeps nextSendDate at MinValue.
        /// </summary>
        private void DelayQueueSendDateBy(TimeSpan ts)
        {
            if (IsQueuedTrackingEnabled)
            {
                nextSendDate = nextSendDate.Add(ts);
            }
        }

        /// <summary>
        /// Every non-OK result first delays the next timed send by one interval. With the default
        /// 15: RejectedByAdmin and BlockedStopSending add 30 s more (45 s in total) and re-queue
        /// when retry is on; BlockedDelete adds 45 s (60 s in total) and drops the package;
        /// BlockedDisableTracking turns queued sending off; the three Rejected codes drop the
        /// package; any other status re-queues it when retry is on.
        /// </summary>
        protected async Task SendTrackingRequestAsync(Federation federation, EtsRequestMessage package, CancellationToken ct)
        {
            HttpResponseMessage response = null;
            try
            {
                package.Protocol = Federation.Protocol.HTTPS;
                response = await federation.SendRequest(package, ct);
            }
            catch (OnlineRequestFailedException requestException)
            {
                // Keeps the server's response so that its status drives the handling below.
                response = requestException.Response;
            }
            catch (Exception)
            {
            }

            // Any other exception, cancellation included, leaves response null. A null response
            // counts as failed, and its status 0 matches no case, so it goes to the default branch
            // and is re-queued when retry is on.
            if (response?.StatusCode != HttpStatusCode.OK)
            {
                HttpStatusCode statusCode = response?.StatusCode ?? 0;
                DelayQueueSendDateBy(TimeSpan.FromSeconds(MinSecondsIntervalPerPackage));
                switch ((TrackingHttpStatusCode)(statusCode.ToInt()))
                {
                case TrackingHttpStatusCode.GGIbanned_RejectedByAdmin:
                case TrackingHttpStatusCode.GGIbanned_BlockedStopSending:
                    if (RetryOnServerFailure)
                    {
                        QueueFailedPackage(package);
                    }
                    DelayQueueSendDateBy(TimeSpan.FromSeconds(MinSecondsIntervalPerPackage * 2));
                    break;
                case TrackingHttpStatusCode.GGIbanned_BlockedDelete:
                    DelayQueueSendDateBy(TimeSpan.FromSeconds(MinSecondsIntervalPerPackage * 3));
                    break;
                case TrackingHttpStatusCode.GGIbanned_BlockedDisableTracking:
                    // Through the setter this sets nextSendDate to MinValue, which stops timed
                    // sends and later delays. Events are still queued, and
                    // TrackServerEventImmediately still sends the queue head.
                    IsQueuedTrackingEnabled = false;
                    break;
                case TrackingHttpStatusCode.RejectedEvents:
                case TrackingHttpStatusCode.RejectedPackage:
                case TrackingHttpStatusCode.RejectedHeaders:
                    // Packages with these codes are dropped without retry.
                    break;
                default:
                    if (RetryOnServerFailure)
                    {
                        QueueFailedPackage(package);
                    }
                    break;
                }
            }
        }
    }
    public partial class TrackingComponent : Component
    {
        /// <summary>
        /// Read by both OnStart and OnStop to decide whether to attach and detach the device
        /// handlers, so it must hold the same value at both.
        /// </summary>
        public bool IsTrackingPeripheralUsage { get; set; }

        /// <summary>
        /// Local storage flag that is set when a ban is received and removed on the next successful
        /// session, so the lift is tracked once.
        /// </summary>
        private static readonly string IS_BANNED_KEY = "tracking_is_banned";

        // The event just before its enumerations' values (120424-120427); 220847 is the transfer-code
        // event, whose actions are 220848 and 220849.
        private static readonly uint PERIPHERAL_USAGE = 120423;
        public enum BasePeriphType
        {
            SCREEN_EXTENSION = 120424,
            CONTROLLER = 120425
        }

        public enum BasePeriphConnSt
        {
            PERIPHERAL_CONNECTED = 120426,
            PERIPHERAL_DISCONNECTED = 120427
        }

        public override void OnStart()
        {
            base.OnStart();
            // A disabled component subscribes to nothing.
            if (!Enabled)
            {
                return;
            }
            if (this.World.Synchronization.IsClient)
            {
                // The ban and session handlers check storage for null before using it.
                storage = this.GetComponent<LocalStorageComponent>();

                // Both tasks start in the background and stop on level cancellation. Their event
                // subscriptions happen only once the user components have been obtained.
                MoreAsync.FireAndForgetTask(InitSocialAsync(this.World.LevelCancellationToken));
                MoreAsync.FireAndForgetTask(InitCRMAsync(this.World.LevelCancellationToken));

                if (IsTrackingPeripheralUsage)
                {
                    //Subscribe to Input device connect / disconnect
                    InputManager.OnDeviceConnect += InputManager_OnDeviceConnect;
                    InputManager.OnDeviceDisconnect += InputManager_OnDeviceDisconnect;
                    MenuManager.ScreenConnected += MenuManager_ScreenConnected;
                    MenuManager.ScreenDisconnected += MenuManager_ScreenDisconnected;
                }

                InitIAPGameParameter();
                this.World.AddHandler<BannedFrom>(ClientLink.UserBanned, OnUserBanned);
                this.World.Authentication.TransferCodeAction += Auth_TransferCodeAction;
                this.World.Authentication.OpenSessionFailed += Authentication_OpenSessionFailed;
                this.World.Authentication.OpenSessionSucceded += Authentication_OpenSessionSucceded;
            }
            else
            {
                // On the server, CRM and profile load and unload events keep crms and profiles in
                // step.
                this.World.AddHandler<CrmManager.CRMEventArgs>(CrmManager.CRMLoaded, Crm_LoadedOnServer);
                this.World.AddHandler<CrmManager.CRMEventArgs>(CrmManager.CRMUnloaded, Crm_UnloadedOnServer);
                this.World.AddHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileComponent_LoadedOnServer);
                this.World.AddHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileUnloaded, ProfileComponent_UnLoadedOnServer);
            }

        }

        public override void OnStop()
        {
            //Client
            if (this.World.Synchronization.IsClient)
            {
                this.World.RemoveHandler<BannedFrom>(ClientLink.UserBanned, OnUserBanned);
                this.World.Authentication.TransferCodeAction -= Auth_TransferCodeAction;
                this.World.Authentication.OpenSessionFailed -= Authentication_OpenSessionFailed;
                this.World.Authentication.OpenSessionSucceded -= Authentication_OpenSessionSucceded;
                if (IsTrackingPeripheralUsage)
                {
                    // Unsubscribe to Input device connect / disconnect
                    InputManager.OnDeviceConnect -= InputManager_OnDeviceConnect;
                    InputManager.OnDeviceDisconnect -= InputManager_OnDeviceDisconnect;
                    MenuManager.ScreenConnected -= MenuManager_ScreenConnected;
                    MenuManager.ScreenDisconnected -= MenuManager_ScreenDisconnected;
                }
                TrackingManager.SetGetIapGameParametersCallback(null);
                // The user components are fetched again because the init tasks kept no reference
                // to them.
                var crmComponent = World.CRM?.GetUserComponent<CRMComponent>();
                if (crmComponent != null)
                {
                    crmComponent.CrmDataSet -= Crm_CrmDataSet;
                }
                var socialComponent = World.Social?.GetUserComponent<SocialComponent>();
                if (socialComponent != null)
                {
                    socialComponent.LoginEvent -= Social_LoginEvent;
                    socialComponent.ConflicResolved -= Social_ConflictResolved;
                }
            }
            else
            {
                this.World.RemoveHandler<CrmManager.CRMEventArgs>(CrmManager.CRMLoaded, Crm_LoadedOnServer);
                this.World.RemoveHandler<CrmManager.CRMEventArgs>(CrmManager.CRMUnloaded, Crm_UnloadedOnServer);
                this.World.RemoveHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileComponent_LoadedOnServer);
                this.World.RemoveHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileUnloaded, ProfileComponent_UnLoadedOnServer);

                // Walks array copies because UnregisterProfileOnServer and UnregisterCrm remove
                // entries from these lists; removing while enumerating the live List would throw
                // InvalidOperationException.
                profiles.ToArray().ForEach(profile => { UnregisterProfileOnServer(profile); });
                crms.ToArray().ForEach(crm => { UnregisterCrm(crm); });
            }

            base.OnStop();
        }

        /// <summary>
        /// Only OperationCanceledException is caught. nextInventoryStatus is reset to 0 before the
        /// handlers are attached.
        /// </summary>
        private async Task InitSocialAsync(CancellationToken ct)
        {
            try
            {
                if (this.World.Social != null)
                {
                    var socialComponent = await this.World.Social.GetUserComponentAsync<SocialComponent>(ct);
                    if (socialComponent != null)
                    {
                        nextInventoryStatus = 0;
                        socialComponent.LoginEvent += Social_LoginEvent;
                        socialComponent.ConflicResolved += Social_ConflictResolved;
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
        }

        private async Task InitCRMAsync(CancellationToken ct)
        {
            try
            {
                if (this.World.CRM != null)
                {
                    var crmComponent = await this.World.CRM.GetUserComponentAsync<CRMComponent>(ct);
                    if (crmComponent != null)
                    {

                        crmComponent.CrmDataSet += Crm_CrmDataSet;
                        // Crm_CrmDataSet reads only its sender, so the null passed in the args is
                        // never used. lastCrmData stops a later event with the same tags from
                        // tracking them twice.
                        if (crmComponent.CrmConfig != null)
                        {
                            // Give a chance to track already loaded CRM data
                            Crm_CrmDataSet(crmComponent, new CRMComponent.CrmDataSetArgs(null, crmComponent.CrmConfig));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
        }

        private void ProfileComponent_LoadedOnServer(Object sender, ProfileComponent.ProfileEventArgs e)
        {
            RegisterProfileOnServer(e.Profile);
        }

        private void ProfileComponent_UnLoadedOnServer(Object sender, ProfileComponent.ProfileEventArgs e)
        {
            UnregisterProfileOnServer(e.Profile);
        }

        /// <summary>
        /// Duplicate registrations are ignored, so a profile appears at most once.
        /// </summary>
        protected virtual void RegisterProfileOnServer(ProfileComponent clientProfile)
        {
            if (!profiles.Contains(clientProfile))
            {
                profiles.Add(clientProfile);
            }
        }

        protected virtual void UnregisterProfileOnServer(ProfileComponent clientProfile)
        {
            if (profiles.Contains(clientProfile))
            {
                profiles.Remove(clientProfile);
            }
        }

        private void Crm_LoadedOnServer(IRoutedEventNode sender, CrmManager.CRMEventArgs e)
        {
            RegisterCrm(e.Crm);
        }

        private void Crm_UnloadedOnServer(IRoutedEventNode sender, CrmManager.CRMEventArgs e)
        {
            UnregisterCrm(e.Crm);
        }

        /// <summary>
        /// The Contains check also keeps the pointcut handler from being attached twice, which
        /// would track each action twice.
        /// </summary>
        protected virtual void RegisterCrm(CRMComponent crm)
        {
            if (!crms.Contains(crm))
            {
                crms.Add(crm);
                crm.PointcutActionTriggered += Crm_OnPointCutActionTriggeredOnServer;
            }
        }

        protected virtual void UnregisterCrm(CRMComponent crm)
        {
            if (crms.Contains(crm))
            {
                crms.Remove(crm);
                crm.PointcutActionTriggered -= Crm_OnPointCutActionTriggeredOnServer;
            }
        }

        /// <summary>
        /// Actions are chosen by type: give_object and give_bundle match as prefixes, log, log_name
        /// and log_stats match only exactly, and any other type is skipped. Conditions come from
        /// the pointcut's JSON value when it has one, otherwise from the action's condition list.
        /// </summary>
        private void Crm_OnPointCutActionTriggeredOnServer(object sender, CRMComponent.PointcutActionTriggeredArgs args)
        {
            foreach (var action in args.Actions)
            {
                if (action.Action.Type.StartsWith("give_object"))
                {
                    IEnumerable<string> conditionsStr;
                    // For example, a value {"level":5,"mission":"m1"} gives "level=5,mission=m1"
                    // once joined.
                    if (args.Pointcut.Value != null)
                        conditionsStr = args.Pointcut.Value.Properties().Select(x => x.Name + "=" + x.Value);
                    else
                        conditionsStr = action.Condition?.Conditions.Select(x => x.LValueName + x.Op + x.RValueStr) ?? Enumerable.Empty<string>();
                    // With a null condition list, conditionsStr is empty.
                    Crm_GiftAwarded(action.Action.Id, args.Pointcut.Location, string.Join(",", conditionsStr), action.Action.Item,
                        action.Action.Quantity, action.Action.Description);
                }
                else if (action.Action.Type.StartsWith("give_bundle"))
                {
                    IEnumerable<string> conditionsStr;
                    if (args.Pointcut.Value != null)
                        conditionsStr = args.Pointcut.Value.Properties().Select(x => x.Name + "=" + x.Value);
                    else
                        conditionsStr = action.Condition?.Conditions.Select(x => x.LValueName + x.Op + x.RValueStr) ?? Enumerable.Empty<string>();
                    // A bundle is reported as reward "bundle" with quantity 1, and its items are
                    // sent as a compact JSON array.
                    Crm_GiftAwarded(action.Action.Id, args.Pointcut.Location, string.Join(",", conditionsStr), "bundle", 1, action.Action.Description, JArray.FromObject(action.Action.Items).ToCompactString());
                }
                else if (action.Action.Type == "log")
                {
                    // Only the name and right-hand value are kept here. A condition list that
                    // names the same left value twice makes ToDictionary throw ArgumentException.
                    Dictionary<string, string> conditions;
                    if (args.Pointcut.Value != null)
                        conditions = args.Pointcut.Value.Properties().ToDictionary(k => k.Name, v => v.Value.ToString());
                    else
                        conditions = action.Condition?.Conditions.ToDictionary(k => k.LValueName, v => v.RValueStr) ?? new Dictionary<string, string>();
                    Crm_PointcutLogFull(args.Pointcut.Location, conditions);
                }
                else if (action.Action.Type == "log_name") {
                    Crm_PointcutLogName(args.Pointcut.Location);
                }
                else if(action.Action.Type == "log_stats") {      
                    Crm_PointcutLogStats(action.Action.StatsName);
                }
            }
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Client)]
        private void Crm_GiftAwarded(string actionId, string pointcutId, string args, string reward, int qty, string description = null, string bundle_items = null)
        {
            // Blank or whitespace descriptions are sent as "N/A", and bundle_items is null except
            // for bundles. When CheckAndInvoke returns true, the body below is skipped.
            if (this.RemoteCall().CheckAndInvoke(actionId, pointcutId, args, reward, qty, description, bundle_items))
                return;

            //B69559- BI - add an event to track gift awarding
            TrackingManager.TrackEvent(51855, new { action_id = actionId, pointcut_id = pointcutId, pointcut_params = args, reward = reward, quantity = qty, description = String.IsNullOrWhiteSpace(description) ? "N/A" : description, bundle_items = bundle_items});
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Client)]
        private void Crm_PointcutLogName(string pointcutId) {
            if (this.RemoteCall().CheckAndInvoke(pointcutId))
                return;
            
            // A location that is not a member name leaves pc at 0, so 0 is tracked. TryParse also
            // accepts numeric text, so "42" tracks 42 although no member has that value. A null
            // location throws at ToUpper.
            BasePointCutName pc = 0;
            Enum.TryParse(pointcutId.ToUpper(), out pc);
            TrackingManager.TrackPointcutEventName((UInt32)pc);
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Client)]
        private void Crm_PointcutLogFull(string pointcutId, Dictionary<string, string> conditions)
        {
            if (this.RemoteCall().CheckAndInvoke(pointcutId, conditions))
                return;
            
            BasePointCutName pc = 0;
            Enum.TryParse(pointcutId.ToUpper(), out pc);
            // Only these eleven keys are read, and each is sent as an empty string when missing;
            // other keys are ignored.
            TrackingManager.TrackPointcutEventFull((UInt32)pc,
                                                    conditions.GetValueOrDefault("first_time", ""),
                                                    conditions.GetValueOrDefault("item", ""),
                                                    conditions.GetValueOrDefault("level", ""),
                                                    conditions.GetValueOrDefault("mission", ""),
                                                    conditions.GetValueOrDefault("popup_id", ""),
                                                    conditions.GetValueOrDefault("quantity", ""),
                                                    conditions.GetValueOrDefault("resumed", ""),
                                                    conditions.GetValueOrDefault("section", ""),
                                                    conditions.GetValueOrDefault("store", ""),
                                                    conditions.GetValueOrDefault("success", ""),
                                                    conditions.GetValueOrDefault("trophy", ""));
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Client)]
        private void Crm_PointcutLogStats(string pointcutStats) {
            if (this.RemoteCall().CheckAndInvoke(pointcutStats))
                return;
            
            TrackingManager.TrackPointcutEventStats(pointcutStats);
        }

        private void Crm_CrmDataSet(object sender, CRMComponent.CrmDataSetArgs args)
        {
            // The tag list is joined with commas, e.g. ["a","b"] gives "a,b", and is tracked only
            // when it differs from the last one sent. The geolocator switch runs on every call,
            // even when there are no tags.
            var crmComponent = sender as CRMComponent;
            if (crmComponent?.CrmConfig?.Tags != null)
            {
                var tags = string.Join(",", crmComponent.CrmConfig.Tags);
                if (tags != lastCrmData)
                {
                    lastCrmData = tags;
                    TrackingManager.TrackEvent(51852, new { config_tags = tags });
                }
            }
            if (TrackingManager.IsGeolocationEnabled())
            {
                TrackingManager.EnableGeoLocator();
            }
            else
            {
                TrackingManager.DisableGeoLocator();
            }
        }

        protected virtual void InputManager_OnDeviceConnect(IInputDevice obj)
        {
            // Reports every controller connection with an empty type_name, whatever device is
            // passed.
            TrackingManager.TrackEvent(PERIPHERAL_USAGE, new
            {
                state_action = BasePeriphConnSt.PERIPHERAL_CONNECTED,
                type_name = string.Empty,
                type_of_extension = BasePeriphType.CONTROLLER
            });
        }

        protected virtual void InputManager_OnDeviceDisconnect(IInputDevice obj)
        {
            TrackingManager.TrackEvent(PERIPHERAL_USAGE, new
            {
                state_action = BasePeriphConnSt.PERIPHERAL_DISCONNECTED,
                type_name = string.Empty,
                type_of_extension = BasePeriphType.CONTROLLER
            });
        }

        protected virtual void MenuManager_ScreenConnected()
        {
            // Screen events use SCREEN_EXTENSION with the same state values as controllers.
            TrackingManager.TrackEvent(PERIPHERAL_USAGE, new
            {
                state_action = BasePeriphConnSt.PERIPHERAL_CONNECTED,
                type_name = string.Empty,
                type_of_extension = BasePeriphType.SCREEN_EXTENSION
            });
        }

        protected virtual void MenuManager_ScreenDisconnected()
        {
            TrackingManager.TrackEvent(PERIPHERAL_USAGE, new
            {
                state_action = BasePeriphConnSt.PERIPHERAL_DISCONNECTED,
                type_name = string.Empty,
                type_of_extension = BasePeriphType.SCREEN_EXTENSION
            });
        }

        protected void Auth_TransferCodeAction(object sender, AuthenticationComponent.TransferCodeActionData e)
        {
            // action is 220849 only for exactly "use" and 220848 for any other string. http_status
            // is 0 for OK or for no result, otherwise the numeric code, e.g. 404.
            TrackingManager.TrackEvent(220847, new { target_id = e.Code, action = (e.Action == "use") ? 220849u : 220848u, http_status = (e.Result != HttpStatusCode.OK && e.Result.HasValue) ? e.Result.Value.ToInt() : 0 });
        }

        protected void Authentication_OpenSessionSucceded(AuthenticationComponent sender, Session session)
        {
            TrackConnectToFedServices(BaseInteractionResult.SUCCESS);
            TrackingManager.TrackOnlineConnectivity(ConnectivityType.LOGIN_TRACKER, ConnectivityStatus.SUCCESS, String.Empty);
            // Because of the flag, a ban lift is tracked only on the first successful session
            // after a stored ban; removing and saving the flag stops repeats.
            if (storage != null && storage.Get(IS_BANNED_KEY, false))
            {
                TrackBanEvent(BaseBanAction.BAN_LIFTED);
                storage.Remove(IS_BANNED_KEY);
                storage.Save();
            }
        }

        protected void Authentication_OpenSessionFailed(object sender, Exception e)
        {
            // Failures are tracked only when TrackingManager reports internet access.
            if (TrackingManager.IsInternetAvailable())
            {
                TrackConnectToFedServices(BaseInteractionResult.FAILURE);
                // A null exception leaves just the prefix, since concatenating null adds nothing;
                // the text is then cut to 100 characters.
                string reason = ("Failed to open a Session: " + (e != null ? e.Message : null)).Truncate(100);
                TrackingManager.TrackOnlineConnectivity(ConnectivityType.LOGIN_TRACKER, ConnectivityStatus.FAIL, reason);
            }
        }

        protected void OnUserBanned(Object sender, BannedFrom e)
        {
            // BAN_PLACED is tracked on every ban event; the stored flag is written and saved only
            // when it is not already set.
            TrackBanEvent(BaseBanAction.BAN_PLACED);
            if (storage != null && !storage.Get(IS_BANNED_KEY, false))
            {
                storage.Set(IS_BANNED_KEY, true);
                storage.Save();
            }
        }

        protected void Social_ConflictResolved(object sender, SocialComponent.ConflictResolution resolved)
        {
            // A cancelled resolution keeps any pending trigger. Any other resolution marks the
            // inventory report of the next successful non-auto login as PROFILE_CHANGE.
            if (resolved == SocialComponent.ConflictResolution.Cancel)
                return;
            nextInventoryStatus = BaseInventoryTrigger.PROFILE_CHANGE;
        }

        protected void Social_LoginEvent(object sender, SocialComponent.LoginEventData e)
        {
            // Connecting starts both timers and returns before the resets at the end, so the
            // timers keep running until a later result.
            if (e.Result == SnsResult.Connecting)
            {
                TrackLoadingTimeStarted(124906, false);
                TrackLoadingTimeStarted(124905, false);
                return;
            }

            if ((e.Result == SnsResult.Failed || e.Result == SnsResult.Connected))
            {
                if (!e.AutoLogin)//no need to track auto login
                {
                    // Anonymous credentials are reported with username "0".
                    string username = (e.Credential.CredentialType == Ixtarex.OnlinePlatform.CredentialType.anonymous) ? "0" : e.Credential.Username;
                    TrackConnectToSocialNetwork((e.Result == SnsResult.Connected) ? BaseConnectionState.SUCCESSFUL : BaseConnectionState.FAILED, GetSocialNetworkFromSns(e.Sns), username);
                    // Reports the pending trigger, or CONNECT_TO_SNS when none is set.
                    if ((int)e.Result == (int)SnsResult.Connected) // track inventory after connection successful
                        TrackInventoryStatus(nextInventoryStatus != 0 ? (BaseInventoryTrigger)nextInventoryStatus : BaseInventoryTrigger.CONNECT_TO_SNS);
                }
            }

            // Until the friend list is tracked, each result finishes one timer: 124905 when a
            // successful connect yields user info, 124906 otherwise. After that, neither timer is
            // finished, only reset.
            if (friendListChangeTracked == false)
            {
                if (e.Result == SnsResult.Connected)
                {
                    // A missing SocialComponent or missing user info leads to the 124906 path, and
                    // friendListChangeTracked stays false for the next login.
                    SocialComponent.UserInfo userInfo = this.World.Social.GetUserComponent<SocialComponent>()?.GetUserInfos(e.Sns);
                    if (userInfo != null)
                    {
                        TrackFriendListChange((string)e.Credential, GetCredentialType(e.Credential.CredentialType), userInfo.Friends.Count);
                        friendListChangeTracked = true;
                        TrackLoadingTimeFinished(124905);
                    }
                    else
                    {
                        TrackLoadingTimeFinished(124906);
                    }
                }
                else
                {
                    TrackLoadingTimeFinished(124906);
                }
            }
            ResetLoadingTime(124906);
            ResetLoadingTime(124905);
        }

        protected static BaseSocialNetwork GetSocialNetworkFromSns(Sns network)
        {
            switch (network)
            {
                case Sns.Facebook:
                    return BaseSocialNetwork.FACEBOOK;
                case Sns.Msn:
                    return BaseSocialNetwork.MSN;
                case Sns.GameCenter:
                    return BaseSocialNetwork.GAME_CENTER;
                default:
                    return 0;
            }
        }

        protected static BaseCredentialType GetCredentialType(CredentialType type)
        {
            BaseCredentialType result;
            // Matches by upper-cased name, e.g. gllive gives GLLIVE. android and anonymous fall
            // back to ANONYMOUS only when that parse fails, and anything else unmatched gives 0.
            if (Enum.TryParse(type.ToString().ToUpper(), out result))
                return result;
            if (type == CredentialType.android || type == CredentialType.anonymous)
                return BaseCredentialType.ANONYMOUS;
            return 0;
        }

        public void TrackLoadingTimeStarted(uint actionId, bool pauseInBackground = true)
        {
            // pauseInBackground defaults to true; Social_LoginEvent passes false.
            TrackingManager.TrackLoadingTimeStarted(actionId, pauseInBackground);
        }

        public void TrackLoadingTimeFinished(uint actionId)
        {
            TrackingManager.TrackLoadingTimeFinished(actionId);
        }

        public uint GetLoadingTime(uint actionId)
        {
            return TrackingManager.GetLoadingTime(actionId);
        }

        protected void ResetLoadingTime(uint actionId)
        {
            TrackingManager.ResetLoadingTime(actionId);
        }

        protected void PauseLoadingTime(uint actionId)
        {
            TrackingManager.PauseLoadingTime(actionId);
        }

        protected void ResumeLoadingTime(uint actionId)
        {
            TrackingManager.ResumeLoadingTime(actionId);
        }
    }
}
