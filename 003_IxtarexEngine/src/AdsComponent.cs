/*
 * Connects a native advertising library to the engine's component system for one player. The
 * constructor registers the instance under an integer id in a static table and creates the native
 * object, passing that id and a shared static callback. Native events arrive on that callback from
 * any thread, are queued, and are turned into C# events on the update thread. On the server the
 * component loads birthdate and gender from the player's profile, reacts to CRM pointcut actions
 * and control messages, and diffs a stored ads inventory to publish rewards. On the local player's
 * client it initializes the native SDK, waits for a real birthdate before configuring the ads
 * manager, and holds back every show request until that setup completes. Birthdate, Gender and
 * PendingRewardReceivedArgs are synchronized properties whose changes are handled in
 * OnPropertyChanged.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using Ixtarex.OnlinePlatform;
    using Ixtarex.Sequences;
    using Ixtarex.Templates;
    using Ixtarex.Util;
    using MonoTouch;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Each instance owns one native ads object, reached in two ways: through the IntPtr in self
    /// for calls into native code, and through the integer selfId that native code sends back with
    /// every event. Server instances react to CRM actions and inventory changes, while the local
    /// player's client instance drives the native SDK.
    /// </summary>
    [Component("Online Platform/Business/Ads", false)]
    public class AdsComponent : CrmBaseComponent, IDisposable, INativeReference, IFastAccess
    {
        /// <summary>
        /// Key into the static instances table. It is assigned once in the constructor, starting at
        /// 1, and sent to native code so that callbacks can find this object again.
        /// </summary>
        private int selfId;
        private Ixtarex.OnlinePlatform.StandardProfile standardProfile;
        private Connection connection;
        private ICrmStandardDataProvider provider;
        private DateTime birthdate;
        private string gender;
        /// <summary>
        /// Backing field of the synchronized PendingRewardReceivedArgs property; setting a new
        /// non-null value is what makes OnPropertyChanged raise RewardReceived.
        /// </summary>
        private RewardReceivedArgs pendingRewardReceivedArgs;
        /// <summary>
        /// Ad location of the most recent "show_ad_button" action; RecheckLastButton requires it to
        /// be non-empty.
        /// </summary>
        private string lastButton;
        [TemplateIgnore(true)]
        private IntPtr self;
        private bool disposed;
        /// <summary>
        /// Token table for fast access, filled on the first call to GetFastToken and shared by all
        /// instances.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokens;
        /// <summary>
        /// Completed by InitAdsManager once the native ads manager is configured.
        /// ShowIncentivizedAsync and HandleActionAsync await it, so show requests made earlier wait
        /// rather than reaching an unconfigured manager. If it is never completed, those waits end
        /// only through the component's cancellation token.
        /// </summary>
        private TaskCompletionSource<bool> adsManagerInitialized = new TaskCompletionSource<bool>();
        /// <summary>
        /// Gate for fullscreen ads. It is cleared when an incentivized ad is shown or an
        /// interstitial action is processed, and set again when the client sees AdError or
        /// AdFinished. While it is false, "show_ad" actions are marked as not handled.
        /// </summary>
        private bool canShowFullscreen = true;
        /// <summary>
        /// Events handed over from the native callback thread. Access is guarded by locking the
        /// list itself, and OnUpdate empties it in arrival order.
        /// </summary>
        private List<Tuple<BasicAdEventType_private, string>> queuedEvents = new List<Tuple<BasicAdEventType_private, string>>();
        /// <summary>
        /// When false, CloseHandle leaves the native object alone because this instance does not
        /// own it.
        /// </summary>
        private bool autoDestroy = true;
        /// <summary>
        /// Maps selfId to live components so the static native callback can route events. Access is
        /// guarded by locking the dictionary itself. Entries are added in the constructor and
        /// removed in OnDestroy, so events that arrive for a destroyed component are dropped.
        /// </summary>
        private static Dictionary<int, AdsComponent> instances = new Dictionary<int, AdsComponent>();
        /// <summary>
        /// Last id handed out; it is incremented under the instances lock, so concurrent
        /// constructors always get distinct ids.
        /// </summary>
        private static int currentId = 0;
        /// <summary>
        /// Holding the callback delegate in a static field keeps it reachable for the lifetime of
        /// the process. The function pointer given to native code therefore stays valid, and every
        /// instance passes the same pointer.
        /// </summary>
        private static OnAdEventCallback OnAdRewardDelegate = new OnAdEventCallback(OnAdEvent);

        /// <summary>
        /// Writes a member by the token number that GetFastToken assigned. Level 0 means the token
        /// belongs to this class. Higher levels are passed to the base class with the level reduced
        /// by one, mirroring how GetFastToken moves up a level for names this class does not own. A
        /// value of the wrong type fails with an InvalidCastException at the cast.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level == 0)
            {
                int num = token;
                // Each case number must match the number given to the same name in GetFastToken;
                // for example, "AdReward" is 10 in both places, so a renumbering has to change
                // both.
                switch (num)
                {
                    case 1:
                        this.selfId = (int) value;
                        return;

                    case 2:
                        this.AdLoaded = (EventHandler<AdEventData>) value;
                        return;

                    case 3:
                        this.AdView = (EventHandler<AdEventData>) value;
                        return;

                    case 4:
                        this.AdFinished = (EventHandler<AdEventData>) value;
                        return;

                    case 5:
                        this.AdError = (EventHandler<AdErrorEventData>) value;
                        return;

                    case 6:
                        this.AdClicked = (EventHandler<AdEventData>) value;
                        return;

                    case 7:
                        this.AdRequest = (EventHandler<AdEventData>) value;
                        return;

                    case 8:
                        this.AdChangedProvider = (EventHandler<AdEventData>) value;
                        return;

                    case 9:
                        this.AdRedirect = (EventHandler<AdRedirectionEventData>) value;
                        return;

                    case 10:
                        this.AdReward = (EventHandler<AdRewardEventData>) value;
                        return;

                    case 11:
                        this.AdAvailable = (EventHandler<AdAvailabilityEvent>) value;
                        return;

                    case 12:
                        this.AdResumeUserMusic = (EventHandler) value;
                        return;

                    case 13:
                        this.AdPauseUserMusic = (EventHandler) value;
                        return;

                    case 14:
                        this.AdExpandMRAIDBanner = (EventHandler<AdMRAIDEventData>) value;
                        return;

                    case 15:
                        this.AdCloseMRAIDBanner = (EventHandler<AdMRAIDEventData>) value;
                        return;

                    case 0x10:
                        this.AgeReset = (EventHandler) value;
                        return;

                    case 0x11:
                        this.AgeChanged = (EventHandler<int>) value;
                        return;

                    case 0x12:
                        this.GenderChanged = (EventHandler<string>) value;
                        return;

                    case 0x13:
                        this.RewardReceived = (EventHandler<RewardReceivedArgs>) value;
                        return;

                    case 20:
                        this.standardProfile = (Ixtarex.OnlinePlatform.StandardProfile) value;
                        return;

                    case 0x15:
                        this.connection = (Connection) value;
                        return;

                    case 0x16:
                        this.provider = (ICrmStandardDataProvider) value;
                        return;

                    case 0x17:
                        this.adsManagerInitialized = (TaskCompletionSource<bool>) value;
                        return;

                    case 0x18:
                        this.birthdate = (DateTime) value;
                        return;

                    case 0x19:
                        this.gender = (string) value;
                        return;

                    case 0x1a:
                        this.pendingRewardReceivedArgs = (RewardReceivedArgs) value;
                        return;

                    case 0x1b:
                        this.lastButton = (string) value;
                        return;

                    case 0x1c:
                        this.canShowFullscreen = (bool) value;
                        return;

                    case 0x1d:
                        this.queuedEvents = (List<Tuple<BasicAdEventType_private, string>>) value;
                        return;

                    case 30:
                        this.self = (IntPtr) value;
                        return;

                    case 0x1f:
                        this.Disposing = (Action) value;
                        return;

                    case 0x20:
                        this.autoDestroy = (bool) value;
                        return;

                    case 0x21:
                        this.disposed = (bool) value;
                        return;

                    case 0x22:
                        this.BannerPositionings = (Dictionary<string, BannerPositioning>) value;
                        return;

                    // Tokens for inventory, Age and the native Self reference are accepted but
                    // store nothing, because those members are read-only views computed from other
                    // state.
                    case 0x23:
                        return;

                    case 0x24:
                        this.Birthdate = (DateTime) value;
                        return;

                    case 0x25:
                        this.Gender = (string) value;
                        return;

                    case 0x26:
                        this.PendingRewardReceivedArgs = (RewardReceivedArgs) value;
                        return;

                    case 0x27:
                        return;

                    case 40:
                        return;
                }
                // A number with no case at level 0 is not a member of this class, so the call
                // fails here rather than falling through to the base.
                throw new FastAccessException(token);
            }
            base.SetFastValueAtLevel(token, level - 1, value);
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so two threads can never build or
        /// read the table at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            // Built on the first call only; the capacity of 40 matches the number of entries
            // below.
            if (fastTokens == null)
            {
                fastTokens = new Dictionary<FastTokenKey, int>(40) { 
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "selfId"),
                        1
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdLoaded"),
                        2
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdView"),
                        3
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdFinished"),
                        4
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdError"),
                        5
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdClicked"),
                        6
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdRequest"),
                        7
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdChangedProvider"),
                        8
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdRedirect"),
                        9
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdReward"),
                        10
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdAvailable"),
                        11
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdResumeUserMusic"),
                        12
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdPauseUserMusic"),
                        13
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdExpandMRAIDBanner"),
                        14
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AdCloseMRAIDBanner"),
                        15
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AgeReset"),
                        0x10
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "AgeChanged"),
                        0x11
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "GenderChanged"),
                        0x12
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "RewardReceived"),
                        0x13
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "standardProfile"),
                        20
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "connection"),
                        0x15
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "provider"),
                        0x16
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "adsManagerInitialized"),
                        0x17
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "birthdate"),
                        0x18
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "gender"),
                        0x19
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "pendingRewardReceivedArgs"),
                        0x1a
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "lastButton"),
                        0x1b
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "canShowFullscreen"),
                        0x1c
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "queuedEvents"),
                        0x1d
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "self"),
                        30
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "Disposing"),
                        0x1f
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "autoDestroy"),
                        0x20
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "disposed"),
                        0x21
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "BannerPositionings"),
                        0x22
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "inventory"),
                        0x23
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "Birthdate"),
                        0x24
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "Gender"),
                        0x25
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "PendingRewardReceivedArgs"),
                        0x26
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "Age"),
                        0x27
                    },
                    { 
                        new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.AdsComponent", "Ixtarex.Engine.INativeReference.Self"),
                        40
                    }
                 };
            }
            // A name found here gets the caller's level in the top byte over the member number in
            // the low bits; for example, "AdError" requested at level 2 gives 5 | (2 << 24) =
            // 0x02000005. A name not found here is passed to CrmBaseComponent with the level
            // raised by one.
            int num = 0;
            if (!fastTokens.TryGetValue(fastTokenKey, out num))
            {
                num = CrmBaseComponent.GetFastToken(fastTokenKey, level + 1);
            }
            else
            {
                num |= level << 0x18;
            }
            return num;
        }

        /// <summary>
        /// These events are raised only from DispatchEvent, which OnUpdate calls, so handlers run
        /// on the update thread and not on the native callback thread.
        /// </summary>
        public event EventHandler<AdEventData> AdLoaded;

        public event EventHandler<AdEventData> AdView;

        public event EventHandler<AdEventData> AdFinished;

        public event EventHandler<AdErrorEventData> AdError;

        public event EventHandler<AdEventData> AdClicked;

        public event EventHandler<AdEventData> AdRequest;

        public event EventHandler<AdEventData> AdChangedProvider;

        public event EventHandler<AdRedirectionEventData> AdRedirect;

        /// <summary>
        /// Carries the raw reward fields sent by native code; the inventory-based RewardReceived
        /// event is raised separately, after CheckInventory has compared the stored inventory.
        /// </summary>
        public event EventHandler<AdRewardEventData> AdReward;

        public event EventHandler<AdAvailabilityEvent> AdAvailable;

        public event EventHandler AdResumeUserMusic;

        public event EventHandler AdPauseUserMusic;

        public event EventHandler<AdMRAIDEventData> AdExpandMRAIDBanner;

        public event EventHandler<AdMRAIDEventData> AdCloseMRAIDBanner;

        /// <summary>
        /// AgeReset and AgeChanged are raised from OnPropertyChanged on the local player's
        /// instance, when Birthdate becomes the default value or a real date.
        /// </summary>
        public event EventHandler AgeReset;

        public event EventHandler<int> AgeChanged;

        public event EventHandler<string> GenderChanged;

        /// <summary>
        /// Raised from OnPropertyChanged whenever PendingRewardReceivedArgs changes to a non-null
        /// value, whether or not the component is active.
        /// </summary>
        public event EventHandler<RewardReceivedArgs> RewardReceived;

        /// <summary>
        /// Raised once from Dispose2 on an explicit dispose, before the native handle is released.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// The id is assigned before the native object is built, so the id passed to native code is
        /// already registered in the instances table.
        /// </summary>
        public AdsComponent()
        {
            this.AssignId();
            this.ConstructNative(this.selfId, OnAdRewardDelegate);
        }

        /// <summary>
        /// Both handlers reopen the fullscreen gate, because an ad that errored or finished no
        /// longer occupies the screen.
        /// </summary>
        private void AdsComponent_AdError(object sender, AdErrorEventData e)
        {
            this.SetCanShowFullscreen(true);
        }

        private void AdsComponent_AdFinished(object sender, AdEventData e)
        {
            this.SetCanShowFullscreen(true);
        }

        /// <summary>
        /// Server-side handler for control messages from this player's connection. The message type
        /// is parsed case-insensitively with Enum.Parse, so an unknown type throws. The action is
        /// parsed with TryParse, so an unknown action is ignored. Only SetAgeAndGender requests are
        /// acted on: a missing age becomes 0 and a missing gender becomes "", which
        /// SetBirthdateAndGender turns into null. The returned task is not awaited.
        /// </summary>
        private void AdsComponent_ControlMessageReceived(object sender, JObject e)
        {
            Connection.RequestName name;
            if ((((Connection.MessageType) Enum.Parse(typeof(Connection.MessageType), e["messageType"].ToString(), true)) != Connection.MessageType.Request) || !Enum.TryParse<Connection.RequestName>(e["action"].ToString(), out name))
            {
                return;
            }
            if (name == Connection.RequestName.SetAgeAndGender)
            {
                this.SetAgeAndGender(e.SafeGetInt("age", 0), e.SafeGetString("gender", ""), base.CancellationToken);
            }
        }

        /// <summary>
        /// Stores birthdate and gender in the player's standard profile and in the synchronized
        /// properties. When RemoteRequest says the call should be forwarded, the result comes from
        /// the remote side instead. The result is InvalidAge for rejected dates, FailedRequest when
        /// the online save fails, and Success otherwise.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server, true)]
        public async Task<AgeSetResult> SetBirthdateAndGender(DateTime? birthdate, string gender, CancellationToken ct)
        {
            RemoteRequestContext ctx = this.RemoteRequest("SetBirthdateAndGender");
            if (ctx.ShouldInvoke)
            {
                return (AgeSetResult) await ctx.InvokeAsync(new object[] { birthdate, gender, ct });
            }
            // A birthdate more than 36500 days (about 100 years) before now is rejected unless it
            // equals the default DateTime. For example, a birthdate 120 years back returns
            // InvalidAge. The default DateTime is even older but still passes, and later reads as
            // "no birthdate".
            if (birthdate.HasValue && ((DateTime.Now - TimeSpan.FromDays(36500.0)) > birthdate.Value) && (birthdate.Value != new DateTime()))
            {
                return AgeSetResult.InvalidAge;
            }
            // Gender must be exactly "male" or "female", including case; any other value, such as
            // "Male" or "", is stored as null.
            if ((gender != "male") && (gender != "female"))
            {
                gender = null;
            }
            // The profile is fetched again on each call rather than reusing the one that
            // InitServerDataTask loaded.
            this.standardProfile = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
            ct.ThrowIfCancellationRequested();
            this.standardProfile.Birthdate = birthdate;
            // A null birthdate stays null in the profile but becomes the default DateTime in the
            // property, which OnPropertyChanged treats as an age reset.
            DateTime? nullable = birthdate;
            this.Birthdate = nullable.HasValue ? nullable.GetValueOrDefault() : new DateTime();
            this.standardProfile.Gender = this.Gender = gender;
            // The properties are updated before the save, so a FailedRequest result leaves them
            // holding the new values while the stored profile may not.
            try
            {
                await this.standardProfile.Save(StorageApi.Operation.Merge, ct, "D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "SetBirthdateAndGender", 0x24d);
                ct.ThrowIfCancellationRequested();
            }
            catch (OnlineRequestFailedException)
            {
                return AgeSetResult.FailedRequest;
            }
            return AgeSetResult.Success;
        }

        /// <summary>
        /// Turns an age into a birthdate by going back that many whole years from today. Age 30
        /// gives today's month and day 30 years earlier, and age 0 gives today.
        /// </summary>
        public Task<AgeSetResult> SetAgeAndGender(int age, string gender, CancellationToken ct)
        {
            return this.SetBirthdateAndGender(new DateTime?(DateTime.Today.AddYears(-age)), gender, ct);
        }

        /// <summary>
        /// Waits for the ads manager before showing, then closes the fullscreen gate through
        /// SetCanShowFullscreen rather than the field. The change therefore takes the same remote
        /// path as the reopening in AdsComponent_AdError and AdsComponent_AdFinished.
        /// </summary>
        private async Task ShowIncentivizedAsync(string adLocation)
        {
            await this.adsManagerInitialized.Task.WithCancellation<bool>(true, base.CancellationToken);
            this.ShowIncentivized_private(adLocation);
            this.SetCanShowFullscreen(false);
        }

        /// <summary>
        /// Returns at once without waiting. Exceptions from the asynchronous part go to
        /// FireAndForgetTask, not to the caller.
        /// </summary>
        public void ShowIncentivized(string adLocation)
        {
            ShowIncentivizedAsync(adLocation).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "ShowIncentivized", 0x267);
        }

        /// <summary>
        /// If CheckAndInvoke reports that its remote path took the call, the field is left
        /// unchanged here; otherwise the new state is stored locally.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        private void SetCanShowFullscreen(bool newState)
        {
            if (!this.RemoteCall(true, "SetCanShowFullscreen").CheckAndInvoke(new object[] { newState }))
            {
                this.canShowFullscreen = newState;
            }
        }

        /// <summary>
        /// Looks up the banner placement for the location, then the "default" entry, then falls
        /// back to a new BannerPositioning. For example, an unknown location with no "default"
        /// entry places the banner at 0, 0 with anchor TopLeft, the first AdAnchor value.
        /// </summary>
        private BannerPositioning GetPositioningForLocation(string location)
        {
            BannerPositioning positionings;
            if (this.BannerPositionings.TryGetValue(location, out positionings))
            {
                return positionings;
            }
            if (this.BannerPositionings.TryGetValue("default", out positionings))
            {
                return positionings;
            }
            return new BannerPositioning();
        }

        /// <summary>
        /// Same remote pattern as SetCanShowFullscreen: when CheckAndInvoke does not take the call,
        /// the action runs locally in the background.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        private void HandleAction(CRMComponent.TriggeredAction triggeredAction)
        {
            if (!this.RemoteCall(true, "HandleAction").CheckAndInvoke(new object[] { triggeredAction }))
            {
                this.HandleActionAsync(triggeredAction).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "HandleAction", 0x28c);
            }
        }

        /// <summary>
        /// Every action first waits for adsManagerInitialized, so an action triggered before client
        /// setup completes is held until then. Action types outside the three cases, such as
        /// "popup", pass through with no effect.
        /// </summary>
        private async Task HandleActionAsync(CRMComponent.TriggeredAction triggeredAction)
        {
            await this.adsManagerInitialized.Task.WithCancellation<bool>(true, base.CancellationToken);
            string type = triggeredAction.Action.Type;
            string adsLocation = triggeredAction.Condition.AdsLocation;
            switch (type)
            {
                case "show_ad":
                    this.ShowInterstitial_private(adsLocation);
                    break;

                case "show_ad_banner":
                {
                    BannerPositioning positioningForLocation = this.GetPositioningForLocation(adsLocation);
                    this.ShowBanner_private(adsLocation, positioningForLocation.BannerPositionX, positioningForLocation.BannerPositionY, positioningForLocation.BannerAnchor);
                    break;
                }
                // A button action only asks native code whether an incentivized ad is available at
                // that location. The answer arrives later as a CheckAdAvailable event, which
                // raises AdAvailable.
                case "show_ad_button":
                    this.lastButton = adsLocation;
                    this.RecheckLastButton();
                    break;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException until a "show_ad_button" action has stored a location.
        /// </summary>
        public void RecheckLastButton()
        {
            if (string.IsNullOrEmpty(this.lastButton))
            {
                throw new InvalidOperationException("No last button to check");
            }
            this.CheckAdAvailable_private(AdType.Incentivized, this.lastButton);
        }

        /// <summary>
        /// Entry point for reward notification. It runs CheckInventory with isInit false, which
        /// always reloads the inventory section, so the diff reflects the latest stored values.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server, true)]
        private void NotifyAdRewardReceived(BasicAdEventType_private source)
        {
            if (!this.RemoteCall(true, "NotifyAdRewardReceived").CheckAndInvoke(new object[] { source }))
            {
                this.CheckInventory(base.CancellationToken, source, false).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "NotifyAdRewardReceived", 0x2b4);
            }
        }

        /// <summary>
        /// Delays the reward notification by the amount native code reported. A client first waits
        /// for its current client link before the delay starts; a server starts the delay at once.
        /// </summary>
        private async Task NotifyAdRewardReceived(TimeSpan delay, BasicAdEventType_private source, CancellationToken ct)
        {
            if (!SceneExtentions.IsServer(base.World))
            {
                await base.World.Client.GetCurrentClientLinkAsync(ct);
                ct.ThrowIfCancellationRequested();
            }
            await Task.Delay(delay, ct);
            this.NotifyAdRewardReceived(source);
        }

        /// <summary>
        /// Selects actions whose type begins with "show_ad", which covers all three ad actions, or
        /// equals "popup".
        /// </summary>
        private static bool IsAdsAction(CRMComponent.TriggeredAction action)
        {
            return (action.Action.Type.StartsWith("show_ad") || (action.Action.Type == "popup"));
        }

        /// <summary>
        /// Sort key 1 for interstitials and 0 for everything else. OrderBy is stable, so banners,
        /// buttons and popups keep their relative order and all run before any interstitial.
        /// </summary>
        private static int InterstitialsLast(CRMComponent.TriggeredAction action)
        {
            return ((action.Action.Type == "show_ad") ? 1 : 0);
        }

        /// <summary>
        /// At most one interstitial per batch is shown. The first "show_ad" is handled only if the
        /// gate is open, and it closes the gate; every later one in the same batch is marked not
        /// handled. For example, [show_ad, show_ad_banner, show_ad] runs the banner first, then
        /// handles the first show_ad and refuses the second.
        /// </summary>
        private void CrmComponent_OnPointCutActionTriggered(object sender, CRMComponent.PointcutActionTriggeredArgs args)
        {
            foreach (CRMComponent.TriggeredAction action in args.Actions.Where<CRMComponent.TriggeredAction>(new Func<CRMComponent.TriggeredAction, bool>(AdsComponent.IsAdsAction)).OrderBy<CRMComponent.TriggeredAction, int>(new Func<CRMComponent.TriggeredAction, int>(AdsComponent.InterstitialsLast)))
            {
                if (action.Action.Type == "show_ad")
                {
                    if (!this.canShowFullscreen)
                    {
                        action.Handled = false;
                    }
                    else
                    {
                        this.HandleAction(action);
                    }
                    // The field is set directly here, not through SetCanShowFullscreen, and it is
                    // set even when the ad was refused.
                    this.canShowFullscreen = false;
                }
                else
                {
                    this.HandleAction(action);
                }
            }
        }

        /// <summary>
        /// Turns one queued native event into the matching C# event, parsing eventData as JSON for
        /// every type that carries data. The pause-music and resume-music events ignore eventData.
        /// An event code with no case throws, and the exception surfaces from OnUpdate.
        /// </summary>
        private void DispatchEvent(BasicAdEventType_private eventType, string eventData)
        {
            switch (eventType)
            {
                case BasicAdEventType_private.Loaded:
                    if (this.AdLoaded != null)
                    {
                        this.AdLoaded(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.View:
                    if (this.AdView != null)
                    {
                        this.AdView(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.Clicked:
                    if (this.AdClicked != null)
                    {
                        this.AdClicked(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.Finished:
                    if (this.AdFinished != null)
                    {
                        this.AdFinished(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.Request:
                    if (this.AdRequest != null)
                    {
                        this.AdRequest(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.ChangedProvider:
                    if (this.AdChangedProvider != null)
                    {
                        this.AdChangedProvider(this, new AdEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.Error:
                    if (this.AdError != null)
                    {
                        this.AdError(this, new AdErrorEventData(Json.LoadObject(eventData)));
                    }
                    return;

                // The reward JSON gives the notification delay in milliseconds, and a missing
                // "delay" means no wait. For example, "delay": 1500 waits 1.5 seconds before
                // NotifyAdRewardReceived runs the inventory check.
                case BasicAdEventType_private.IncentivizedReward:
                {
                    JObject rewardData = Json.LoadObject(eventData);
                    TimeSpan delay = TimeSpan.FromMilliseconds((double) rewardData.SafeGetInt("delay", 0));
                    this.NotifyAdRewardReceived(delay, eventType, base.CancellationToken).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "DispatchEvent", 0x30D);
                    if (this.AdReward != null)
                    {
                        this.AdReward(this, new AdRewardEventData(rewardData));
                    }
                    return;
                }
                case BasicAdEventType_private.CheckAdAvailable:
                    if (this.AdAvailable != null)
                    {
                        this.AdAvailable(this, new AdAvailabilityEvent(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.InGameRedirectTo:
                    if (this.AdRedirect != null)
                    {
                        this.AdRedirect(this, new AdRedirectionEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.WillPauseUserMusic:
                    if (this.AdPauseUserMusic != null)
                    {
                        this.AdPauseUserMusic(this, new EventArgs());
                    }
                    return;

                case BasicAdEventType_private.ResumeUserMusic:
                    if (this.AdResumeUserMusic != null)
                    {
                        this.AdResumeUserMusic(this, new EventArgs());
                    }
                    return;

                case BasicAdEventType_private.MRAIDBannerExpand:
                    if (this.AdExpandMRAIDBanner != null)
                    {
                        this.AdExpandMRAIDBanner(this, new AdMRAIDEventData(Json.LoadObject(eventData)));
                    }
                    return;

                case BasicAdEventType_private.MRAIDBannerClose:
                    if (this.AdCloseMRAIDBanner != null)
                    {
                        this.AdCloseMRAIDBanner(this, new AdMRAIDEventData(Json.LoadObject(eventData)));
                    }
                    return;

                // Survey rewards skip the delay and notify at once. Their source is SurveyReward,
                // so CheckInventory reports RewardSource.Survey.
                case BasicAdEventType_private.SurveyReward:
                    this.NotifyAdRewardReceived(eventType);
                    return;
            }
            throw new Exception(string.Format("Unhandled event {0}", eventType));
        }

        /// <summary>
        /// Runs on whatever thread native code calls back on. It only appends, and dispatch is left
        /// to OnUpdate.
        /// </summary>
        private void QueueEvent(BasicAdEventType_private eventType, string eventData)
        {
            lock (this.queuedEvents)
            {
                this.queuedEvents.Add(new Tuple<BasicAdEventType_private, string>(eventType, eventData));
            }
        }

        /// <summary>
        /// Static because native code holds a plain function pointer, and the instance id selects
        /// the component. Events for ids no longer in the table, after OnDestroy, are dropped. The
        /// table lock is released before queuing, so this method never holds both locks at once.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnAdEventCallback))]
        private static void OnAdEvent(int instance, BasicAdEventType_private eventType, string eventData)
        {
            AdsComponent component;
            lock (instances)
            {
                if (!instances.TryGetValue(instance, out component))
                {
                    return;
                }
            }
            component.QueueEvent(eventType, eventData);
        }

        /// <summary>
        /// Drains every queued event in arrival order and keeps the list lock for the whole pass,
        /// so native callbacks arriving meanwhile wait in QueueEvent. Each event is removed before
        /// it is dispatched, so an event whose handler throws is dropped and the rest stay queued
        /// for the next update.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            lock (this.queuedEvents)
            {
                while (this.queuedEvents.Count > 0)
                {
                    Tuple<BasicAdEventType_private, string> tuple = this.queuedEvents[0];
                    this.queuedEvents.RemoveAt(0);
                    this.DispatchEvent(tuple.Item1, tuple.Item2);
                }
            }
        }

        /// <summary>
        /// Sets up the side-specific parts, then runs base initialization. A cancellation at any
        /// await ends initialization without an exception.
        /// </summary>
        protected override async Task InitAsync(CancellationToken ct)
        {
            try
            {
                // The CRM data provider is fetched on every instance, server and client, before
                // any side-specific setup; CheckInventory reads its inventory later.
                this.provider = await base.World.Profile.GetUserComponentAsync<ICrmStandardDataProvider>(base.FedId, ct);
                ct.ThrowIfCancellationRequested();
                // Server side: the CRM subscription runs in the background, the control-message
                // handler is attached if the player has a connection, and the profile's birthdate
                // and gender are loaded before base initialization.
                if (SceneExtentions.IsServer(base.World))
                {
                    this.InitCrmAsync(ct).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "InitAsync", 0x10c);
                    this.connection = base.World.Server.Connections.ByFedId(base.FedId);
                    if (this.connection != null)
                    {
                        this.connection.ControlMessageReceived += new EventHandler<JObject>(this.AdsComponent_ControlMessageReceived);
                    }
                    await this.InitServerDataTask(ct);
                    ct.ThrowIfCancellationRequested();
                }
                else if (base.BelongsToLocalPlayer)
                {
                    // Only the local player's client instance drives the native SDK; other client
                    // instances get none of these subscriptions. The AdError and AdFinished
                    // handlers are attached before InitClient starts, so the gate reopens for any
                    // ad shown after setup.
                    this.AdError += new EventHandler<AdErrorEventData>(this.AdsComponent_AdError);
                    this.AdFinished += new EventHandler<AdEventData>(this.AdsComponent_AdFinished);
                    this.InitClient(ct).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "InitAsync", 0x11a);
                    base.World.Localization.LanguageChanged += new LocalizationComponent.LanguageChangedHandler(this.Localization_LanguageChanged);
                }
                await this.BaseInitAsync(ct);
                // After base initialization, the server takes a first inventory snapshot with
                // isInit true, reusing the section if it is already loaded. Items that differ from
                // the provider's inventory are reported with IsInit set.
                if (SceneExtentions.IsServer(base.World))
                {
                    this.CheckInventory(ct, BasicAdEventType_private.IncentivizedReward, true).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "InitAsync", 0x120);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Configures the native ads manager. It waits until Birthdate holds a real date, because
        /// the age passed to native code is computed from it, then reads the CRM config and
        /// completes adsManagerInitialized. If the world has no CRM, or the player has no CRM
        /// component, the task source is not completed here.
        /// </summary>
        private async Task InitAdsManager(CancellationToken ct)
        {
            try
            {
                if (base.World.CRM != null)
                {
                    CRMComponent crm = await base.World.CRM.GetUserComponentAsync<CRMComponent>(base.FedId, ct);
                    ct.ThrowIfCancellationRequested();
                    if (crm != null)
                    {
                        // While Birthdate is the default DateTime, the ads manager stays
                        // unconfigured and every show request keeps waiting.
                        await this.AwaitPredicate<DateTime>("Birthdate", x => x != new DateTime(), ct);
                        ct.ThrowIfCancellationRequested();
                        Ixtarex.OnlinePlatform.StandardCrm.Data data = await crm.CrmConfigAsync(ct);
                        ct.ThrowIfCancellationRequested();
                        CrmData data2 = new CrmData {
                            PriorityOrderMap = data.PriorityOrderMap,
                            PlacementIdsMap = data.PlacementIdsMap
                        };
                        // Missing maps are sent as empty strings. Age always has a value, so
                        // reading .Value cannot throw.
                        this.InitAdsManager_private(data2.PriorityOrderMap ?? "", data2.PlacementIdsMap ?? "", this.Age.Value);
                        this.adsManagerInitialized.TrySetResult(true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Focus changes pause and resume the native SDK; these handlers are attached in InitClient
        /// and removed in OnDestroy.
        /// </summary>
        private void Instance_AppFocusGained()
        {
            this.Resume_private();
        }

        private void Instance_AppFocusLost()
        {
            this.Pause_private();
        }

        /// <summary>
        /// Runs SDK initialization first, then attaches the focus handlers, then starts ads manager
        /// setup in the background. An online request failure inside InitGlads is swallowed there,
        /// so the later steps still run.
        /// </summary>
        private async Task InitClient(CancellationToken ct)
        {
            await this.InitGlads(ct);
            ct.ThrowIfCancellationRequested();
            GameApplication.Instance.AppFocusGained += new Action(this.Instance_AppFocusGained);
            GameApplication.Instance.AppFocusLost += new Action(this.Instance_AppFocusLost);
            this.InitAdsManager(ct).FireAndForgetTask("D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "InitClient", 0x1cf);
        }

        /// <summary>
        /// Subscribes the server instance to CRM pointcut actions; OnDestroy removes the handler
        /// through GetComponent&lt;CRMComponent&gt;.
        /// </summary>
        private async Task InitCrmAsync(CancellationToken ct)
        {
            try
            {
                if (base.World.CRM != null)
                {
                    CRMComponent crm = await base.World.CRM.GetUserComponentAsync<CRMComponent>(base.FedId, ct);
                    ct.ThrowIfCancellationRequested();
                    if (crm != null)
                    {
                        crm.PointcutActionTriggered += new EventHandler<CRMComponent.PointcutActionTriggeredArgs>(this.CrmComponent_OnPointCutActionTriggered);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Finds the ads service URL over HTTPS and passes it, with the session credential, the
        /// datacenter name and the current language code, to native init. Cancellation is rethrown.
        /// Online request failures are swallowed, so client setup continues without native init.
        /// Any other exception is rethrown.
        /// </summary>
        private async Task InitGlads(CancellationToken ct)
        {
            try
            {
                Task<string> task = base.Session.Federation.LocateService(OnlineService.AdsAgency, Federation.Protocol.HTTPS, ct);
                string url = await task;
                ct.ThrowIfCancellationRequested();
                string datacenter = base.Session.Federation.DatacenterName;
                Credential credential = base.Session.Credential;
                // The credential is converted to a string through the explicit conversion the cast
                // requires.
                this.Init_private((string) credential, datacenter, base.World.Localization.Language.LanguageCode, url);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (!(exception is IOnlineRequestException))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads the standard profile on the server and copies birthdate and gender into the
        /// synchronized properties; a null birthdate becomes the default DateTime. Cancellation and
        /// online request failures leave both properties unchanged, and other exceptions propagate.
        /// </summary>
        private async Task InitServerDataTask(CancellationToken ct)
        {
            try
            {
                StorageService storage = base.Session.GetService<StorageService>();
                this.standardProfile = await storage.GetProfile().GetStandardProfile(ct);
                ct.ThrowIfCancellationRequested();
                DateTime? birthdate = this.standardProfile.Birthdate;
                this.Birthdate = birthdate.HasValue ? birthdate.GetValueOrDefault() : new DateTime();
                this.Gender = this.standardProfile.Gender;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (!(exception is IOnlineRequestException))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Keeps the native SDK's language in step with the engine's localization, using the new
        /// language's code.
        /// </summary>
        private void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
        {
            this.UpdateLanguage_private(to.LanguageCode);
        }

        /// <summary>
        /// Detaches what InitAsync attached on each side and removes the id from the table. The
        /// server path looks up the CRMComponent again with GetComponent rather than keeping the
        /// one InitCrmAsync subscribed to. The client path runs for every non-server instance,
        /// including instances that never subscribed. For the field-like events declared in this
        /// class, removing a handler that was never added has no effect. The native handle is
        /// released through Dispose, not here.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (SceneExtentions.IsServer(base.World))
            {
                base.GetComponent<CRMComponent>().PointcutActionTriggered -= new EventHandler<CRMComponent.PointcutActionTriggeredArgs>(this.CrmComponent_OnPointCutActionTriggered);
                if (this.connection != null)
                {
                    this.connection.ControlMessageReceived -= new EventHandler<JObject>(this.AdsComponent_ControlMessageReceived);
                }
            }
            else
            {
                GameApplication.Instance.AppFocusGained -= new Action(this.Instance_AppFocusGained);
                GameApplication.Instance.AppFocusLost -= new Action(this.Instance_AppFocusLost);
                base.World.Localization?.LanguageChanged -= new LocalizationComponent.LanguageChangedHandler(this.Localization_LanguageChanged);
                this.AdError -= new EventHandler<AdErrorEventData>(this.AdsComponent_AdError);
                this.AdFinished -= new EventHandler<AdEventData>(this.AdsComponent_AdFinished);
            }
            this.UnassignId();
        }

        /// <summary>
        /// Reacts to synchronized property changes. Birthdate and Gender are handled only while the
        /// component is active, but the reward handling below runs regardless.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (base.Active)
            {
                switch (propertyName)
                {
                    // On the local player's instance, a real birthdate stores the age under "age"
                    // in local storage, sends it to native code and raises AgeChanged, while the
                    // default DateTime raises AgeReset instead. Synchronization is requested in
                    // both cases, and on other players' instances too.
                    case "Birthdate":
                        if (base.BelongsToLocalPlayer)
                        {
                            if (this.Birthdate != new DateTime())
                            {
                                if (base.World.LocalStorage != null)
                                {
                                    base.World.LocalStorage.Set("age", new JValue(this.Age.Value));
                                }
                                if (base.World.LocalStorage != null)
                                {
                                    base.World.LocalStorage.Save();
                                }
                                this.SetAge_private(this.Age.Value);
                                EventHandler<int> ageChanged = this.AgeChanged;
                                if (ageChanged != null)
                                {
                                    ageChanged(this, this.Age.Value);
                                }
                            }
                            else if (this.AgeReset != null)
                            {
                                this.AgeReset(this, new EventArgs());
                            }
                        }
                        base.World.Synchronization.RequestSynchronization();
                        break;

                    // An empty or null gender is not stored, not sent to native code and raises no
                    // event; only synchronization is requested.
                    case "Gender":
                        if (base.BelongsToLocalPlayer && !string.IsNullOrEmpty(this.Gender))
                        {
                            if (base.World.LocalStorage != null)
                            {
                                base.World.LocalStorage.Set("gender", new JValue(this.Gender));
                            }
                            if (base.World.LocalStorage != null)
                            {
                                base.World.LocalStorage.Save();
                            }
                            this.SetGender_private(this.Gender);
                            if (this.GenderChanged != null)
                            {
                                this.GenderChanged(this, this.Gender);
                            }
                        }
                        base.World.Synchronization.RequestSynchronization();
                        break;
                }
            }
            // Every new non-null PendingRewardReceivedArgs raises RewardReceived once.
            // Synchronization is requested even when the value is null or nobody listens.
            if (propertyName == "PendingRewardReceivedArgs")
            {
                if ((this.PendingRewardReceivedArgs != null) && (this.RewardReceived != null))
                {
                    this.RewardReceived(this, this.PendingRewardReceivedArgs);
                }
                base.World.Synchronization.RequestSynchronization();
            }
        }

        /// <summary>
        /// Compares the "_inventory" profile section with the provider's ads inventory and
        /// publishes the changes. During initialization an already loaded section is reused, and
        /// every other call reloads it. The provider and its CrmStandardData must be set, since the
        /// inventory property is null without them.
        /// </summary>
        private async Task CheckInventory(CancellationToken ct, BasicAdEventType_private source = BasicAdEventType_private.IncentivizedReward, bool isInit = false)
        {
            StorageService storage = base.Session.GetService<StorageService>();
            // The section name must match the one AdsInventorySection passes to its base
            // constructor.
            AdsInventorySection systemInventory = storage.GetProfile().GetProfileSection<AdsInventorySection>("_inventory");
            if (!isInit || !systemInventory.IsLoaded)
            {
                await systemInventory.Load(ct, "D:\\Trunk\\Engine\\Engine\\Component\\CRM\\AdsComponent.cs", "CheckInventory", 0x174);
            }
            ct.ThrowIfCancellationRequested();
            Dictionary<string, int> diff = new Dictionary<string, int>();
            foreach (KeyValuePair<string, JToken> entry in systemInventory.JsonProfile)
            {
                // Only keys starting with "ads_" count, and the prefix is stripped, so "ads_gems"
                // becomes item "gems". Values must be JSON integers, which Json.NET holds as long;
                // any other value kind fails the cast.
                if (entry.Key.StartsWith("ads_"))
                {
                    string item = entry.Key.Substring("ads_".Length);
                    int amount = (int) (long) ((JValue) entry.Value).Value;
                    // Example: a cached 10 and a stored 15 give a diff of +5, while a cached 15
                    // and a stored 15 add nothing. An item not seen before reports its full
                    // amount. The cache is updated to the stored value in every case, so the next
                    // call compares against it. Items absent from the section keep their cached
                    // amounts.
                    int previous;
                    if (this.inventory.TryGetValue(item, out previous))
                    {
                        if (previous != amount)
                        {
                            diff[item] = amount - previous;
                        }
                    }
                    else
                    {
                        diff[item] = amount;
                    }
                    this.inventory[item] = amount;
                }
            }
            // With no change, no new args are created and RewardReceived is not raised. Any source
            // other than IncentivizedReward is reported as a survey reward.
            if (diff.Count != 0)
            {
                RewardSource rewardSource = (source == BasicAdEventType_private.IncentivizedReward) ? RewardSource.Incentivized : RewardSource.Survey;
                this.PendingRewardReceivedArgs = new RewardReceivedArgs(rewardSource, diff, isInit);
            }
        }

        /// <summary>
        /// Calls the base class initialization; InitAsync awaits it after the side-specific setup.
        /// </summary>
        private Task BaseInitAsync(CancellationToken ct)
        {
            return base.InitAsync(ct);
        }

        /// <summary>
        /// Every native wrapper follows this pattern: it reads the handle through
        /// INativeReference.Self and throws ObjectDisposedException when the handle is IntPtr.Zero.
        /// A call after Dispose therefore fails in managed code instead of passing a null handle to
        /// native code.
        /// </summary>
        protected void CheckAdAvailable_private(AdType type, string adLocation)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_CheckAdAvailable_private. AdsComponent is disposed.");
            }
            AdsComponent_CheckAdAvailable_private(self, type, adLocation);
        }

        /// <summary>
        /// Destroys the native object only when a handle exists and this instance owns it. Clearing
        /// the handle afterwards makes repeated calls do nothing and makes the wrappers throw.
        /// </summary>
        private void CloseHandle()
        {
            if ((this.self != IntPtr.Zero) && this.autoDestroy)
            {
                AdsComponent_Destruct(this.self);
                this.self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only writes a warning when an undisposed instance reaches finalization. InitSelf
        /// suppresses finalization for instances that do not own their handle, and Dispose
        /// suppresses it after cleanup.
        /// </summary>
        ~AdsComponent()
        {
            Console.WriteLine("WARNING: Object of type AdsComponent was not disposed");
        }

        /// <summary>
        /// Creates the native object with this instance's id and the shared static callback, and
        /// marks the handle as owned.
        /// </summary>
        protected virtual void ConstructNative(int instanceId, OnAdEventCallback adEventCallback)
        {
            this.InitSelf(AdsComponent_Construct(instanceId, adEventCallback), true);
        }

        /// <summary>
        /// Runs at most once, because later calls see disposed and return. Disposing listeners are
        /// notified only on an explicit dispose, before the native handle is destroyed.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Action handler = this.Disposing;
                    if (handler != null)
                    {
                        handler();
                    }
                }
                this.CloseHandle();
                this.disposed = true;
            }
        }

        /// <summary>
        /// Finalization is suppressed after cleanup, so a properly disposed instance never logs the
        /// finalizer's warning.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface implementation, so both entry points share one
        /// path.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable) this).Dispose();
        }

        /// <summary>
        /// Entry points of the native engine library, all using the C calling convention. After
        /// construction, every call passes the handle from AdsComponent_Construct as its first
        /// argument.
        /// </summary>
        [DllImport("nativeengine", EntryPoint="AdsComponent_Construct", CallingConvention=CallingConvention.Cdecl)]
        private static extern IntPtr AdsComponent_Construct(int instanceId, OnAdEventCallback adEventCallback);
        [DllImport("nativeengine", EntryPoint="AdsComponent_Destruct", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_Destruct(IntPtr self);
        [DllImport("nativeengine", EntryPoint="AdsComponent_HideAd", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_HideAd(IntPtr self, AdType type);
        [DllImport("nativeengine", EntryPoint="AdsComponent_Init_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_Init_private(IntPtr self, string anonymous, string datacenter, string lang, string serviceUrl);
        [DllImport("nativeengine", EntryPoint="AdsComponent_InitAdsManager_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_InitAdsManager_private(IntPtr self, string priorityOrder, string placementId, int age);
        [DllImport("nativeengine", EntryPoint="AdsComponent_Pause_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_Pause_private(IntPtr self);
        [DllImport("nativeengine", EntryPoint="AdsComponent_Resume_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_Resume_private(IntPtr self);
        [DllImport("nativeengine", EntryPoint="AdsComponent_SetAge_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_SetAge_private(IntPtr self, int age);
        [DllImport("nativeengine", EntryPoint="AdsComponent_SetGender_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_SetGender_private(IntPtr self, string gender);
        [DllImport("nativeengine", EntryPoint="AdsComponent_ShowBanner_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_ShowBanner_private(IntPtr self, string adLocation, float xPos, float yPos, AdAnchor anchor);
        [DllImport("nativeengine", EntryPoint="AdsComponent_ShowIncentivized_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_ShowIncentivized_private(IntPtr self, string adLocation);
        [DllImport("nativeengine", EntryPoint="AdsComponent_ShowInterstitial_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_ShowInterstitial_private(IntPtr self, string adLocation);
        [DllImport("nativeengine", EntryPoint="AdsComponent_UpdateLanguage_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_UpdateLanguage_private(IntPtr self, string language);
        [DllImport("nativeengine", EntryPoint="AdsComponent_CheckAdAvailable_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void AdsComponent_CheckAdAvailable_private(IntPtr self, AdType type, string adLocation);
        /// <summary>
        /// Ids start at 1 and are never reused, so a late event for a destroyed component cannot
        /// reach a newer one.
        /// </summary>
        private void AssignId()
        {
            lock (instances)
            {
                this.selfId = ++currentId;
                instances[this.selfId] = this;
            }
        }

        /// <summary>
        /// Called from OnDestroy; after this, OnAdEvent drops native events that carry this id.
        /// </summary>
        private void UnassignId()
        {
            lock (instances)
            {
                instances.Remove(this.selfId);
            }
        }

        protected void InitAdsManager_private(string priorityOrder, string placementId, int age)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_InitAdsManager_private. AdsComponent is disposed.");
            }
            AdsComponent_InitAdsManager_private(self, priorityOrder, placementId, age);
        }

        protected void Init_private(string anonymous, string datacenter, string lang, string serviceUrl)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_Init_private. AdsComponent is disposed.");
            }
            AdsComponent_Init_private(self, anonymous, datacenter, lang, serviceUrl);
        }

        /// <summary>
        /// Stores the handle and whether this instance owns it. An instance that does not own its
        /// handle has its finalizer suppressed, because CloseHandle will never destroy that handle.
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

        protected void SetAge_private(int age)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_SetAge_private. AdsComponent is disposed.");
            }
            AdsComponent_SetAge_private(self, age);
        }

        protected void SetGender_private(string gender)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_SetGender_private. AdsComponent is disposed.");
            }
            AdsComponent_SetGender_private(self, gender);
        }

        protected void UpdateLanguage_private(string language)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_UpdateLanguage_private. AdsComponent is disposed.");
            }
            AdsComponent_UpdateLanguage_private(self, language);
        }

        protected void Resume_private()
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_Resume_private. AdsComponent is disposed.");
            }
            AdsComponent_Resume_private(self);
        }

        protected void Pause_private()
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_Pause_private. AdsComponent is disposed.");
            }
            AdsComponent_Pause_private(self);
        }

        /// <summary>
        /// The only public native wrapper; like the protected ones, it throws
        /// ObjectDisposedException after Dispose.
        /// </summary>
        public void HideAd(AdType type)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_HideAd. AdsComponent is disposed.");
            }
            AdsComponent_HideAd(self, type);
        }

        protected void ShowInterstitial_private(string adLocation)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_ShowInterstitial_private. AdsComponent is disposed.");
            }
            AdsComponent_ShowInterstitial_private(self, adLocation);
        }

        protected void ShowIncentivized_private(string adLocation)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_ShowIncentivized_private. AdsComponent is disposed.");
            }
            AdsComponent_ShowIncentivized_private(self, adLocation);
        }

        /// <summary>
        /// The position and anchor come from GetPositioningForLocation in HandleActionAsync.
        /// </summary>
        protected void ShowBanner_private(string adLocation, float xPos, float yPos, AdAnchor anchor)
        {
            IntPtr self = ((INativeReference) this).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AdsComponent", "Failed to call AdsComponent_ShowBanner_private. AdsComponent is disposed.");
            }
            AdsComponent_ShowBanner_private(self, adLocation, xPos, yPos, anchor);
        }

        /// <summary>
        /// Read by every wrapper to get the handle, so it reflects the cleared state after
        /// CloseHandle.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get
            {
                return this.self;
            }
        }

        /// <summary>
        /// Synchronized property. Setting it through NotifySet passes the name "Birthdate", which
        /// OnPropertyChanged switches on, and the default DateTime stands for "no birthdate". The
        /// private setter is used by SetBirthdateAndGender, InitServerDataTask and the fast-access
        /// token 0x24.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public DateTime Birthdate
        {
            get
            {
                return this.birthdate;
            }
            private set
            {
                this.NotifySet<DateTime>(ref this.birthdate, value, "Birthdate");
            }
        }

        /// <summary>
        /// View of the provider's ads inventory, null until the provider and its CrmStandardData
        /// are available. CheckInventory updates this dictionary in place.
        /// </summary>
        private Dictionary<string, int> inventory
        {
            get
            {
                return (((this.provider != null) && (this.provider.CrmStandardData != null)) ? this.provider.CrmStandardData.AdsInventory : null);
            }
        }

        /// <summary>
        /// Holds "male", "female" or null when set through SetBirthdateAndGender;
        /// InitServerDataTask copies the profile value as is.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public string Gender
        {
            get
            {
                return this.gender;
            }
            private set
            {
                this.NotifySet<string>(ref this.gender, value, "Gender");
            }
        }

        /// <summary>
        /// Marked for synchronization like Birthdate and Gender; each change goes through
        /// OnPropertyChanged, which raises RewardReceived for non-null values.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        private RewardReceivedArgs PendingRewardReceivedArgs
        {
            get
            {
                return this.pendingRewardReceivedArgs;
            }
            set
            {
                this.NotifySet<RewardReceivedArgs>(ref this.pendingRewardReceivedArgs, value, "PendingRewardReceivedArgs");
            }
        }

        /// <summary>
        /// Always has a value, because it is computed from Birthdate even when Birthdate is the
        /// default. Callers must compare Birthdate with the default DateTime to tell whether an age
        /// is known.
        /// </summary>
        public int? Age
        {
            get
            {
                return new int?(this.Birthdate.GetAge());
            }
        }

        /// <summary>
        /// Keyed by ad location, with "default" as the fallback key used by
        /// GetPositioningForLocation; starts empty.
        /// </summary>
        [TemplateIgnore(false)]
        private Dictionary<string, BannerPositioning> BannerPositionings { get; set; } = new Dictionary<string, BannerPositioning>();

        /// <summary>
        /// Profile section named "_inventory", the same name CheckInventory requests; it starts as
        /// an empty JSON object until loaded.
        /// </summary>
        public class AdsInventorySection : ProfileSection
        {
            public AdsInventorySection(Profile profile) : base(profile, "_inventory")
            {
                base.ProfileString = "{}";
            }
        }

        /// <summary>
        /// Base of most event payloads; a missing "adType" field reads as 0, which is
        /// AdType.Banner.
        /// </summary>
        public class AdEventBaseData
        {
            public AdEventBaseData(JObject obj)
            {
                this.AdType = (AdType) obj.SafeGetInt("adType", 0);
            }

            public AdType AdType { get; }
        }

        /// <summary>
        /// Missing fields read as status 0, NotAvailable, and an empty location.
        /// </summary>
        public class AdAvailabilityEvent : AdsComponent.AdEventBaseData
        {
            public AdAvailabilityEvent(JObject obj) : base(obj)
            {
                this.Status = (AdAvailabilityStatus) obj.SafeGetInt("status", 0);
                this.Location = obj.SafeGetString("location", "");
            }

            public AdAvailabilityStatus Status { get; }

            public string Location { get; }
        }

        public class AdRedirectionEventData : AdsComponent.AdEventBaseData
        {
            public AdRedirectionEventData(JObject obj) : base(obj)
            {
                this.Destination = obj.SafeGetString("destination", "");
            }

            public string Destination { get; }
        }

        /// <summary>
        /// Adds the provider index; a missing "adProvider" reads as 0, the first AdProvider value.
        /// </summary>
        public class AdEventData : AdsComponent.AdEventBaseData
        {
            public AdEventData(JObject obj) : base(obj)
            {
                this.AdProvider = (AdProvider) obj.SafeGetInt("adProvider", 0);
            }

            public AdProvider AdProvider { get; }
        }

        /// <summary>
        /// Error payload; a missing "errorCode" reads as 0.
        /// </summary>
        public class AdErrorEventData : AdsComponent.AdEventData
        {
            public AdErrorEventData(JObject obj) : base(obj)
            {
                this.ErrorCode = obj.SafeGetInt("errorCode", 0);
            }

            public int ErrorCode { get; }
        }

        /// <summary>
        /// Reward payload; missing fields read as not delivered, amount 0 and an empty name.
        /// </summary>
        public class AdRewardEventData : AdsComponent.AdEventData
        {
            public AdRewardEventData(JObject obj) : base(obj)
            {
                this.RewardDelivered = obj.SafeGetBool("rewardDelivered", false);
                this.RewardAmount = obj.SafeGetInt("rewardAmount", 0);
                this.RewardName = obj.SafeGetString("rewardName", "");
            }

            public bool RewardDelivered { get; }

            public int RewardAmount { get; }

            public string RewardName { get; }
        }

        /// <summary>
        /// Not derived from AdEventBaseData, so MRAID events carry only the location and no ad
        /// type.
        /// </summary>
        public class AdMRAIDEventData
        {
            public AdMRAIDEventData(JObject obj)
            {
                this.Location = obj.SafeGetString("location", "");
            }

            public string Location { get; }
        }

        /// <summary>
        /// A default instance places the banner at 0, 0 with the TopLeft anchor.
        /// </summary>
        public class BannerPositioning
        {
            public float BannerPositionX { get; set; }

            public float BannerPositionY { get; set; }

            public AdsComponent.AdAnchor BannerAnchor { get; set; }
        }

        /// <summary>
        /// Payload of RewardReceived. The diff is copied into a new dictionary on construction, so
        /// later changes to the caller's dictionary do not affect it.
        /// </summary>
        public class RewardReceivedArgs : IDiffEvent
        {
            /// <summary>
            /// Shared counter for transactionId; the static constructor sets it to 0, and every
            /// instance creation increments it.
            /// </summary>
            private static uint currentId;
            [Serialize]
            private bool isInit;
            [Serialize]
            private AdsComponent.RewardSource source;
            [Serialize]
            private Dictionary<string, int> diff;
            /// <summary>
            /// The field initializer runs for every constructor, the private one included. Each
            /// instance therefore gets the next number, and two args with equal source, diff and
            /// flag still serialize differently.
            /// </summary>
            [Serialize]
            private uint transactionId = ++currentId;

            public RewardReceivedArgs(AdsComponent.RewardSource source, IReadOnlyDictionary<string, int> diff, bool isInit)
            {
                this.source = source;
                this.diff = diff.ToDictionary<KeyValuePair<string, int>, string, int>(x => x.Key, x => x.Value);
                this.isInit = isInit;
            }

            /// <summary>
            /// Creates an instance without a source or diff; its fields stay at their defaults
            /// apart from transactionId.
            /// </summary>
            private RewardReceivedArgs()
            {
            }

            static RewardReceivedArgs()
            {
                currentId = 0;
            }

            public bool IsInit
            {
                get
                {
                    return this.isInit;
                }
            }

            public AdsComponent.RewardSource Source
            {
                get
                {
                    return this.source;
                }
            }

            public IReadOnlyDictionary<string, int> Diff
            {
                get
                {
                    return this.diff;
                }
            }
        }

        /// <summary>
        /// Holds the two CRM config strings between reading the config and calling native init.
        /// </summary>
        private class CrmData
        {
            public string PlacementIdsMap;
            public string PriorityOrderMap;
        }

        /// <summary>
        /// Sent to native code by integer value, so member order is part of the native interface:
        /// TopLeft is 0 and Center is 8.
        /// </summary>
        public enum AdAnchor
        {
            TopLeft,
            TopRight,
            TopCenter,
            BottomCenter,
            BottomLeft,
            BottomRight,
            MiddleRight,
            MiddleLeft,
            Center
        }

        /// <summary>
        /// Read from the integer "status" field: 0 is NotAvailable, 1 is CappingReached and 2 is
        /// Available.
        /// </summary>
        public enum AdAvailabilityStatus
        {
            NotAvailable,
            CappingReached,
            Available
        }

        /// <summary>
        /// Read from the integer "adProvider" field by position, starting at 0.
        /// </summary>
        public enum AdProvider
        {
            AdMob,
            FAN,
            AdColony,
            GLAds,
            UnityAds,
            Vungle
        }

        /// <summary>
        /// Passed to native calls and read from "adType" by integer value, from Banner as 0 through
        /// Incentivized as 3.
        /// </summary>
        public enum AdType
        {
            Banner,
            Interstitial,
            Native,
            Incentivized
        }

        /// <summary>
        /// Result of SetBirthdateAndGender and SetAgeAndGender.
        /// </summary>
        public enum AgeSetResult
        {
            Success,
            InvalidAge,
            InvalidGender,
            FailedRequest
        }

        /// <summary>
        /// Event codes received from native code by integer value, from Loaded as 0 through
        /// SurveyReward as 14. DispatchEvent throws for any code without a case.
        /// </summary>
        public enum BasicAdEventType_private
        {
            Loaded,
            View,
            Clicked,
            Finished,
            Request,
            ChangedProvider,
            Error,
            IncentivizedReward,
            CheckAdAvailable,
            InGameRedirectTo,
            WillPauseUserMusic,
            ResumeUserMusic,
            MRAIDBannerExpand,
            MRAIDBannerClose,
            SurveyReward
        }

        /// <summary>
        /// Signature of the native event callback: native code passes the instance id, the event
        /// code and a JSON string.
        /// </summary>
        public delegate void OnAdEventCallback(int instance, AdsComponent.BasicAdEventType_private eventType, string eventData);

        /// <summary>
        /// CheckInventory maps IncentivizedReward to Incentivized and every other source to Survey.
        /// </summary>
        public enum RewardSource
        {
            Incentivized,
            Survey
        }
    }
}
