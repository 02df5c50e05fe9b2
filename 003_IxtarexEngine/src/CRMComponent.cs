/*
 * Holds a per-user CRM configuration, keeps it in step between server, clients and the native
 * engine, and turns gameplay events into configured CRM actions. On the server, InitAsync resolves
 * the user's standard data provider and calls RefreshCrmConfig, which fetches the configuration
 * online or, on request failure or cancellation, loads a bundled preconfiguration. Assigning
 * CrmConfig refreshes the per-user database changers, raises CrmDataSet, swaps in the new action
 * list and marks CrmJsonString dirty; clients rebuild CrmConfig from that synced string, and the
 * local player's component forwards it to native code. Queued pointcut triggers are counted down
 * in TryTriggerPendingPointcuts, matched against actions, filtered by frequency and time limits,
 * and reported through PointcutActionTriggered. A static id map links the integer that native code
 * holds to each live component.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using Ixtarex.Engine;
using Ixtarex.Templates;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using static Ixtarex.OnlinePlatform.StandardCrm;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JsonNET = Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Each instance registers under a new integer id at construction and creates its native
    /// counterpart with that id; the id is released only when Dispose raises Disposing.
    /// </summary>
    [KeepInHeadlessMode]
    [Component("Online Platform/Business/CRM", false)]
    public class CRMComponent : CrmBaseComponent, IPointCut, IDisposable, INativeReference
    {
        /// <summary>
        /// Next id handed out by AssignInstanceId; it starts at 0, rises by one per constructed
        /// component, and freed ids are not handed out again.
        /// </summary>
        private static int nextInstanceId = 0;
        // In order to avoid passing references to use outside of the C# code, we instead
        // register all our CRM components in an instance:component map here. Reference
        // these instances in the C code using an integer as it will automatically
        // overflow when its too high to avoid memory issues client side (as we remove
        // references when the components get destroyed).
        private static Dictionary<int, CRMComponent> instancesIdMap = new Dictionary<int, CRMComponent>();
        /// <summary>
        /// Key of this component in instancesIdMap and the value passed to the native constructor.
        /// </summary>
        private int instanceId;

        /// <summary>
        /// Backing field for ConfigTimestamp; set to UtcNow in RefreshCrmConfig's finally block, so
        /// it moves even when a refresh falls back or fails.
        /// </summary>
        private DateTime configTimestamp;
        /// <summary>
        /// Backing field for CrmConfig; null until a configuration arrives, either from
        /// RefreshCrmConfig on the server or through CrmJsonString on clients.
        /// </summary>
        private Data crmConfig;
        /// <summary>
        /// Resolved only on the server in InitAsync; while null, crmData is null, and Launch and
        /// the time-limit methods depend on it.
        /// </summary>
        private ICrmStandardDataProvider provider;

        /// <summary>
        /// A change raises OnPropertyChanged, which requests a synchronization pass.
        /// </summary>
        [SyncReliable(mode: SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public DateTime ConfigTimestamp
        {
            get { return configTimestamp; }
            protected set { NotifySet(ref configTimestamp, value); }
        }

        /// <summary>
        /// Replaced as a whole whenever a non-null config is assigned; it starts empty, so
        /// IsPopupValid and VerifyPointCutAction find nothing before the first config.
        /// </summary>
        private List<PointCutAction> pointCutActions;
        /// <summary>
        /// Filled by TriggerPointCut and drained in arrival order by TryTriggerPendingPointcuts.
        /// </summary>
        private List<PointCutTrigger> delayedPointcuts;
        /// <summary>
        /// OldData is the config being replaced; it is null on the first assignment and when Init
        /// replays the current config.
        /// </summary>
        public class CrmDataSetArgs
        {
            public Data OldData { get; }
            public Data NewData { get; }

            public CrmDataSetArgs(Data oldData, Data newData)
            {
                this.OldData = oldData;
                this.NewData = newData;
            }
        }

        /// <summary>
        /// Synced form of the config. Its dirty flag is raised by the CrmConfig setter, and a
        /// received value rebuilds CrmConfig through the setter below.
        /// </summary>
        [SyncReliable(mode: SyncAttribute.DirtyAttributeMode.Manual)]
        protected string CrmJsonString { get => CrmConfig?.JsonConfigStr; set
            {
                // Null clears the config; the CrmConfig setter then marks this property dirty but
                // raises neither CrmDataSet nor the refresh notification.
                if(value == null)
                {
                    CrmConfig = null;
                    return;
                }
                // Comparing with the current JSON skips rebuilding, so receiving the same string
                // again does not raise CrmDataSet again.
                if(value != this.CrmJsonString)
                {
                    CrmConfig = new Data(value);
                }
            }
        }

        /// <summary>
        /// Returns at once when a config is present; otherwise it waits for the next CrmDataSet or
        /// for cancellation, which surfaces as an OperationCanceledException from the await.
        /// </summary>
        public async Task<Data> CrmConfigAsync(CancellationToken ct)
        {
            if (CrmConfig == null)
            {
                var tcs = new TaskCompletionSource<Data>();

                // Disposing the registration when the using block ends stops a later cancellation
                // from reaching the completed source.
                using (ct.Register(() => tcs.TrySetCanceled()))
                {
                    EventHandler<CrmDataSetArgs> callback = (sender, args) =>
                    {
                        // CrmDataSet may fire again before the handler is removed; only the
                        // first result counts.
                        tcs.TrySetResult(args.NewData);
                    };

                    // The handler is attached only after the null check, so only assignments made
                    // after this point complete the wait.
                    CrmDataSet += callback;
                    try
                    {
                        await tcs.Task;
                        ct.ThrowIfCancellationRequested();
                    }
                    finally
                    {
                        // Runs on both the completed and the cancelled path, so the handler never
                        // outlives this call.
                        CrmDataSet -= callback;
                    }
                }
            }

            // Returns the property, not the event's NewData; the two differ only if the config
            // changed again before this continuation ran.
            return CrmConfig;
        }

        /// <summary>
        /// Raised from OnConstantUpdate on every server update in which a session exists and the
        /// expiry has passed, until a new config moves the expiry.
        /// </summary>
        public event EventHandler CrmExpired;
        /// <summary>
        /// Raised with the current config on every non-null assignment, including one that changes
        /// nothing.
        /// </summary>
        public event EventHandler<Data> CrmRefreshAttempted;
        public event EventHandler<CrmDataSetArgs> CrmDataSet;

        /// <summary>
        /// The setter order matters: the database changers are rebuilt before CrmDataSet, so
        /// handlers see databases that already use the new overrides.
        /// </summary>
        public Data CrmConfig
        {
            get { return this.crmConfig; }
            protected set
            {
                // Kept so CrmDataSet can report the replaced config as OldData.
                var originalCrmConfig = this.crmConfig;
                if (NotifySet(ref this.crmConfig, value))
                {
                    if( CrmConfig != null)
                    {
                        // RefreshDatabases reads CrmConfig, so it must run after NotifySet has
                        // stored the new value.
                        this.RefreshDatabases();
                        this.CrmDataSet?.Invoke(this, new CrmDataSetArgs(originalCrmConfig, CrmConfig));
                        // Updated after the event, so CrmDataSet handlers that call IsPopupValid
                        // still see the previous action list.
                        this.pointCutActions = CrmConfig.PointCutActions;
                    }

                    // Marked for null as well, so a cleared config reaches clients too.
                    World.Synchronization.SetComponentPropertyDirtyValue(this, nameof(CrmJsonString), true);
                }

                // Outside the change check: every non-null assignment reports a refresh attempt,
                // even when NotifySet reported no change.
                if (CrmConfig != null)
                {
                    this.NotifyCrmRefreshAttempted();
                }
            }
        }

        /// <summary>
        /// Null wherever provider was not resolved, as on clients or before InitAsync finishes.
        /// </summary>
        private CrmStandardData crmData
        {
            get
            {
                return provider?.CrmStandardData;
            }
        }

        /// <summary>
        /// Reads CrmConfig directly, so it needs a config; InternalExpiryDate and ConfigExpired are
        /// the forms that tolerate null.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                return CrmConfig.Expiry;
            }
        }

        /// <summary>
        /// DateTime.MinValue in the config means no expiry and maps to MaxValue, as does a missing
        /// config, so expiry checks never fire for either.
        /// </summary>
        private DateTime InternalExpiryDate
        {
            get
            {
                if (CrmConfig != null && CrmConfig.Expiry != DateTime.MinValue)
                    return CrmConfig.Expiry;
                return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// False when there is no config, since InternalExpiryDate is then MaxValue.
        /// </summary>
        public bool ConfigExpired
        {
            get
            {
                return CrmConfig != null && InternalExpiryDate < DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Forwards through RemoteCall when it reports that it should, then raises
        /// CrmRefreshAttempted locally in either case with this side's CrmConfig.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client)]
        private void NotifyCrmRefreshAttempted()
        {
            var remoteCall = this.RemoteCall(true);
            if (remoteCall.ShouldInvoke)
            {
                remoteCall.Invoke();
            }
            CrmRefreshAttempted?.Invoke(this, CrmConfig);
        }

        /// <summary>
        /// Only CrmConfig and ConfigTimestamp changes request a synchronization pass; every other
        /// property goes only to the base class.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                case nameof(CrmConfig):
                case nameof(ConfigTimestamp):
                    this.World.Synchronization.RequestSynchronization();
                    break;
                default:
                   break;
            }
        }

        /// <summary>
        /// The id must be assigned before ConstructNative, because the native object is built with
        /// it.
        /// </summary>
        public CRMComponent()
        {
            instanceId = AssignInstanceId(this);
            pointCutActions = new List<PointCutAction>();
            delayedPointcuts = new List<PointCutTrigger>();
            ConstructNative(this.instanceId);
            this.Disposing += CRMComponent_Disposing;
            // A null value skips CrmDataSet and the refresh notification, so this only resets the
            // field.
            CrmConfig = null;
        }

        /// <summary>
        /// Runs only from Dispose; the finalizer does not reach it, so the map entry stays until
        /// Dispose is called.
        /// </summary>
        private void CRMComponent_Disposing()
        {
            UnassignInstanceId(instanceId);
        }

        /// <summary>
        /// Only the local player's component forwards configs to native code. A config may already
        /// have arrived through sync before this subscription, so it is replayed with a null
        /// OldData.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            if (BelongsToLocalPlayer)
            {
                CrmDataSet += CRMComponent_OnCRMDataSet;
                if (CrmConfig != null)
                {
                    CRMComponent_OnCRMDataSet(this, new CrmDataSetArgs(null, CrmConfig));
                }
            }
        }

        /// <summary>
        /// On the server, the provider must be resolved before RefreshCrmConfig, because a non-null
        /// config leads to Launch and limit code that read crmData. Cancellation is swallowed and
        /// skips base.InitAsync; other exceptions propagate.
        /// </summary>
        protected override async Task InitAsync(CancellationToken ct)
        {
            try
            {
                if (World.IsServer())
                {
                    this.provider = await this.World.Profile.GetUserComponentAsync<ICrmStandardDataProvider>(FedId, ct);
                    ct.ThrowIfCancellationRequested();

                    await this.RefreshCrmConfig(ct);
                    ct.ThrowIfCancellationRequested();
                }
                await base.InitAsync(ct);
            }
            catch(OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Reads the whole asset as UTF-8 and parses it; an empty asset yields an empty object.
        /// </summary>
        private JObject LoadPreconfiguration()
        {
            using (var stream = AssetStream.OpenRead("Config/crmpreconfiguration.json"))
                if (stream.Length > 0)
                {
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                    return Json.LoadObject(Encoding.UTF8.GetString(data));
                } else
                    return Json.LoadObject(@"{}");
        }

        /// <summary>
        /// Server-only, and needs a Session. Concurrent callers share one TaskCompletionSource, and
        /// a new fetch starts only when none exists or the last one has completed. The result
        /// always comes from the CrmConfig setter, so clients and native code receive fetched and
        /// fallback configs the same way.
        /// </summary>
        public async Task<Data> RefreshCrmConfig(CancellationToken ct)
        {
            if (!World.IsServer())
                throw new InvalidOperationException("RefreshCrmConfig should never be called on the client");
            if (Session == null)
                throw new InvalidOperationException("RefreshCrmConfig should never be called with a null session");

            // A caller arriving while a fetch runs skips this block and awaits the same task.
            if (refreshTcs == null || refreshTcs.Task.IsCompleted)
            {
                refreshTcs = new TaskCompletionSource<Data>();

                try
                {
                    var crmItem = Session.GetService<CrmService>().GetCRM();
                    var standardCrm = await crmItem.GetStandardConfiguration(true, ct);
                    ct.ThrowIfCancellationRequested();

                    CrmConfig = standardCrm.GetReader();
                }
                catch (Exception ex)
                {
                    // Only online-request failures and cancellations fall back; any other
                    // exception propagates after the finally block has completed refreshTcs.
                    if (!(ex is IOnlineRequestException) && !(ex is OperationCanceledException))
                    {
                        throw;
                    }

                    var json = LoadPreconfiguration();
                    // The iap section is narrowed to the entry for the player's language, and
                    // becomes null when that language has no entry. If cancellation was already
                    // requested it is left whole; cancellation during the profile fetch throws out
                    // of this catch instead.
                    if (json["iap"] != null && !ct.IsCancellationRequested)
                    {
                        var playerProfile = await this.Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                        ct.ThrowIfCancellationRequested();
                        json["iap"] = json["iap"][playerProfile.Language];
                    }
                    CrmConfig = new Data(json.ToString());
                }
                finally
                {
                    // Completes with whatever CrmConfig holds here, which is the previous config
                    // if both the fetch and the fallback threw, so waiters never hang.
                    refreshTcs.SetResult(CrmConfig);
                    ConfigTimestamp = DateTime.UtcNow;
                }
            }

            return await refreshTcs.Task;
        }

        /// <summary>
        /// Finds this file's overrides under _OverrideTables by file name without extension; for
        /// example "Data/items.db" is looked up as "items". With no override section it returns an
        /// empty object, and when the section lacks the file it returns null.
        /// </summary>
        private JObject GetChangerJson(string dbPath)
        {
            var overrideTables = CrmConfig?.RawGameParameters?["_OverrideTables"];
            if (overrideTables != null)
                return overrideTables[System.IO.Path.GetFileNameWithoutExtension(dbPath)] as JObject;
            return new JObject();
        }

        /// <summary>
        /// Builds a new changer on each call, so each database gets its own changer from the
        /// current config.
        /// </summary>
        private CRMDatabaseChanger GetChanger(string dbPath)
        {
            return new CRMDatabaseChanger(GetChangerJson(dbPath));
        }

        public Database GetDatabase(string dbPath)
        {
            return PerUserDatabase.GetDatabase(dbPath, FedId);
        }

        /// <summary>
        /// Covers databases loaded later; databases already loaded get their changer from
        /// RefreshDatabases when a config is set.
        /// </summary>
        private void StartDatabase()
        {
            PerUserDatabase.DatabaseLoaded += PerUserDatabase_DatabaseLoaded;
        }
        
        /// <summary>
        /// Unloads this user's databases and stops listening for loads.
        /// </summary>
        private void StopDatabase()
        {
            PerUserDatabase.UnloadDatabases(FedId);
            PerUserDatabase.DatabaseLoaded -= PerUserDatabase_DatabaseLoaded;
        }

        /// <summary>
        /// Called from the CrmConfig setter for non-null configs; it rebuilds every loaded database
        /// of this user from the new override tables.
        /// </summary>
        private void RefreshDatabases()
        {
            //refreshing the changer
            foreach (var db in PerUserDatabase.GetDatabases(FedId))
            {
                db.Value.Changer = GetChanger(db.Key);
            }
        }

        /// <summary>
        /// Applies this component's overrides to the loaded database, matched by its file name.
        /// </summary>
        private void PerUserDatabase_DatabaseLoaded(PerUserDatabase.DatabaseLoadedArgs obj)
        {
            obj.Database.Changer = GetChanger(obj.Database.File);
        }

        /// <summary>
        /// Server-only, and paused while the config is expired; paused entries stay queued. A
        /// trigger fires on the call where its decremented Delay reaches zero, so one queued with
        /// Delay 1 fires on the next call. After a removal, the index steps back so the next entry
        /// is not skipped.
        /// </summary>
        protected internal void TryTriggerPendingPointcuts()
        {
            if (World.IsServer() && !ConfigExpired && delayedPointcuts.Any())
            {
                for (int i = 0; i < delayedPointcuts.Count; i++)
                {
                    PointCutTrigger pointcut = delayedPointcuts[i];
                    // A pointcut queued at 0 fires on the first call, like one queued at 1.
                    uint pointcutDelay = pointcut.Delay == 0 ? 0 : --pointcut.Delay;
                    if (pointcutDelay <= 0)
                    {
                        CheckPointcut(delayedPointcuts[i]);
                        delayedPointcuts.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Repeated calls during a fetch join the same refresh, because RefreshCrmConfig reuses an
        /// uncompleted refreshTcs.
        /// </summary>
        private void OnCrmExpired()
        {
            CrmExpired?.Invoke(this, new EventArgs());
            RefreshCrmConfig(this.CancellationToken).FireAndForgetTask();
        }

        /// <summary>
        /// Subscribes to app resume on every side and to language changes on the server only. A
        /// client sends Launch at most once while the temporary cache holds the flag. It registers
        /// with World.CRM when present and starts applying database overrides.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            this.World.AppResumed += World_EnterForeground;
            if (World.IsServer())
            {
                this.World.Localization.LanguageChanged += Localization_LanguageChanged;
            }

            if (World.Synchronization.IsClient)
            {
                var tmpCache = this.World.TemporaryCache;
                // The flag is read and set on the client, so a recreated component does not report
                // another launch while the cache keeps it.
                bool launched = tmpCache.GetData<bool>("crm.launched");
                if (!launched)
                {
                    tmpCache.SetData("crm.launched", true);
                    Launch();
                }
            }

            if (this.World.CRM != null)
            {
                this.World.CRM?.OnCRMCreated(this);
            }
            StartDatabase();
        }

        /// <summary>
        /// Native code gets the raw JSON plus two flags: hasAds from interstitial and button
        /// actions, hasBanners from banner actions.
        /// </summary>
        private void CRMComponent_OnCRMDataSet(object sender, CrmDataSetArgs e)
        {
            var hasAds = e.NewData.PointCutActions.Any(x => x.Type == "show_ad" || x.Type == "show_ad_button");
            var hasBanners = e.NewData.PointCutActions.Any(x => x.Type == "show_ad_banner");
            // Sends CrmJsonString, which is the current config's JSON rather than e.NewData's; it
            // throws ObjectDisposedException once the native handle is released.
            SetCRMConfig_private(this.CrmJsonString, hasAds, hasBanners);
        }

        /// <summary>
        /// Reverses the subscriptions made in OnCreate and Init; the per-user databases are not
        /// unloaded here.
        /// </summary>
        protected override void OnDestroy()
        {
            if (this.World.CRM != null)
            {
                this.World.CRM?.OnCRMUnloaded(this);
            }
            this.World.AppResumed -= World_EnterForeground;
            CrmDataSet -= CRMComponent_OnCRMDataSet;
            if (World.IsServer())
            {
                this.World.Localization?.LanguageChanged -= Localization_LanguageChanged;
            }
            PerUserDatabase.DatabaseLoaded -= PerUserDatabase_DatabaseLoaded;
            base.OnDestroy();
        }

        /// <summary>
        /// Source of the one language-change handler waiting behind a running fetch; a newer
        /// language change cancels the older waiter.
        /// </summary>
        private CancellationTokenSource queuedCts;
        /// <summary>
        /// Shared result of the current or most recent refresh.
        /// </summary>
        private TaskCompletionSource<Data> refreshTcs;

        /// <summary>
        /// If a fetch is running, it waits for that fetch and then starts a new one, because
        /// calling RefreshCrmConfig during the fetch would only join the older request. Example:
        /// changes A then B during one fetch cancel A's wait, and only B refreshes. All exceptions
        /// are swallowed.
        /// </summary>
        private async void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
        {
            try
            {
                // we use the level CT so we get a cancellation when the level is destroyed
                var ct = this.CancellationToken;
                if (refreshTcs?.Task.IsCompleted == false)
                {
                    // there's a request in progress
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        try
                        {
                            // The older waiter's finally then finds queuedCts no longer equal to
                            // its own source and leaves the field alone.
                            if (queuedCts != null)
                                MoreAsync.CancelAndDispose(ref queuedCts);
                            
                            queuedCts = cts;
                            
                            await refreshTcs.Task.WithCancellation(true, cts.Token);
                            cts.Token.ThrowIfCancellationRequested();
                        }
                        finally
                        {
                            // Clears the field only if it still holds this source, so a newer
                            // waiter's source is kept.
                            if (queuedCts == cts)
                            {
                                queuedCts = null;
                            }
                        }
                    }
                }

                await RefreshCrmConfig(ct);
            }
            catch(OperationCanceledException)
            {
            }
            catch(Exception)
            {
            }

        }

        /// <summary>
        /// Calls the private overload directly, on whichever side this runs, with first_time false
        /// and resumed true.
        /// </summary>
        private void World_EnterForeground()
        {
            this.Launch(false, true);
        }

        /// <summary>
        /// When false, CloseHandle never destroys the native object and the finalizer is
        /// suppressed.
        /// </summary>
        private bool autoDestroy = true;

        /// <summary>
        /// When an override returns false, matching still runs, but no event is raised and no
        /// limits are recorded.
        /// </summary>
        protected virtual bool AllowPointcuts
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Hooks purchase failures of the store component on the same object; OnStop removes the
        /// hook.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            if (World.IsServer())
            {
                var iapComponent = this.GetComponent<IapStoreComponent>();
                if (iapComponent != null)
                {
                    iapComponent.PurchaseFailed += Iap_PurchaseFailed;
                }
            }

        }

        public override void OnStop()
        {
            base.OnStop();
            if (World.IsServer())
            {
                var iapComponent = this.GetComponent<IapStoreComponent>();
                if (iapComponent != null)
                {
                    iapComponent.PurchaseFailed -= Iap_PurchaseFailed;
                }
            }
        }

        /// <summary>
        /// Only an Unknown purchase result triggers a background refresh, bound to the level's
        /// cancellation token.
        /// </summary>
        private void Iap_PurchaseFailed(object sender, IapStoreComponent.PurchaseFailedArgs e)
        {
            if (e.Result == IapStoreComponent.PurchaseResult.Unknown)
            {
                RefreshCrmConfig(this.World.LevelCancellationToken).FireAndForgetTask();
            }
        }

        /// <summary>
        /// The Session check is needed because RefreshCrmConfig throws without a session.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (World.IsServer())
            {
                var expiryDate = InternalExpiryDate;
                if (Session != null && DateTime.UtcNow >= expiryDate)
                {
                    OnCrmExpired();
                }
            }
        }

        /// <summary>
        /// Hands the trigger to World.CRM with this user's FedId and does nothing when World.CRM is
        /// null; nothing is queued here.
        /// </summary>
        public void Pointcut(string pointcut, Dictionary<string, object> data, uint delay = 1)
        {
            var pointcutTrigger = new PointCutTrigger(pointcut, data, delay);

            this.World.CRM?.Pointcut(pointcutTrigger, this.FedId);
        }

        /// <summary>
        /// Queues the trigger to fire later from TryTriggerPendingPointcuts.
        /// </summary>
        public void TriggerPointCut(PointCutTrigger pointCutTrigger)
        {
            delayedPointcuts.Add(pointCutTrigger);
        }

        /// <summary>
        /// Returns once RemoteCall reports the call was forwarded. On the side that runs it,
        /// FirstLaunch is read from crmData and cleared, so it is reported as true only once per
        /// stored profile.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server)]
        protected void Launch()
        {
            if (this.RemoteCall(true).CheckAndInvoke())
            {
                return;
            }

            this.Launch(crmData.FirstLaunch, false);
            crmData.FirstLaunch = false;
        }

        /// <summary>
        /// Launch uses delay 15, where every other pointcut in this class uses 1.
        /// </summary>
        private void Launch(bool firstLaunch, bool resumed = false)
        {
            var data = new Dictionary<string, object> { { "first_time", firstLaunch }, { "resumed", resumed } };
            this.Pointcut("launch", data, 15);
        }

        public void LevelUp(int level)
        {
            var data = new Dictionary<string, object> { { "level", level } };
            this.Pointcut("level_up", data, 1);
        }

        /// <summary>
        /// ItemUsed, ItemAcquired, ItemNotEnough and ItemEmpty all send only an "item" key under
        /// their pointcut name.
        /// </summary>
        public void ItemUsed(string item)
        {
            ResourceInventoryPointCut(item, "use");
        }
        public void ItemAcquired(string item)
        {
            ResourceInventoryPointCut(item, "acquire");
        }

        public void ItemNotEnough(string item)
        {
            // Shares the "not_enough_resources" name with NotEnoughResource, but without the
            // "resource" key, so conditions on that key see different data.
            ResourceInventoryPointCut(item, "not_enough_resources");
        }

        public void ItemEmpty(string item)
        {
            // Shares "resource_empty" with ResourceEmpty, which sends "resource_type" instead of
            // "item".
            ResourceInventoryPointCut(item, "resource_empty");
        }

        private void ResourceInventoryPointCut(string item, string pointCutName)
        {
            var data = new Dictionary<string, object> { { "item", item } };
            this.Pointcut(pointCutName, data, 1);
        }

        public void Pause()
        {
            this.Pointcut("pause", null, 1);
        }

        public void ItemUnlocked(string item)
        {
            var data = new Dictionary<string, object> { { "item", item } };
            this.Pointcut("unlock_item", data, 1);
        }

        public void MissionFinish(bool success, string missionid)
        {
            var data = new Dictionary<string, object> { { "success", success }, { "mission", missionid } };
            this.Pointcut("finish_mission", data, 1);
        }

        public void MissionStart(string missionid)
        {
            var data = new Dictionary<string, object> { { "mission", missionid } };
            this.Pointcut("start_mission", data, 1);
        }

        public void MissionAborted(string missionid)
        {
            var data = new Dictionary<string, object> { { "mission", missionid } };
            this.Pointcut("abort_mission", data, 1);
        }

        public void MissionUnlocked(string missionid)
        {
            var data = new Dictionary<string, object> { { "mission", missionid } };
            this.Pointcut("unlock_mission", data, 1);
        }

        public void NotEnoughResource(string resource, string item)
        {
            var data = new Dictionary<string, object> { { "item", item }, { "resource", resource } };
            this.Pointcut("not_enough_resources", data, 1);
        }

        public void UnlockAchievement(string id, bool firstTime)
        {
            var data = new Dictionary<string, object> { { "trophy", id }, { "first_time", firstTime } };
            this.Pointcut("unlock_achievement", data, 1);
        }

        public void ResourceEmpty(string resourceType)
        {
            var data = new Dictionary<string, object> { { "resource_type", resourceType } };
            this.Pointcut("resource_empty", data, 1);
        }

        /// <summary>
        /// Online purchases put the item under "group", while OfflinePurchase uses "item", so
        /// conditions must test the matching key.
        /// </summary>
        public void IapPurchase(string item, int quantity)
        {
            var data = new Dictionary<string, object> { { "group", item }, { "store", "online" }, { "quantity", quantity } };
            this.Pointcut("purchase", data, 1);
        }

        public void OfflinePurchase(string item, int quantity)
        {
            var data = new Dictionary<string, object> { { "item", item }, { "store", "offline" }, { "quantity", quantity } };
            this.Pointcut("purchase", data, 1);
        }

        public void EnterSection(string section)
        {
            var data = new Dictionary<string, object> { { "section", section } };
            this.Pointcut("enter_section", data, 1);
        }

        public void ExitSection(string section)
        {
            var data = new Dictionary<string, object> { { "section", section } };
            this.Pointcut("exit_section", data, 1);
        }

        /// <summary>
        /// Native object handle; it is zero after CloseHandle, and each native wrapper below throws
        /// ObjectDisposedException on zero.
        /// </summary>
        [TemplateIgnore]
        private IntPtr self;
        private bool disposed;

        /// <summary>
        /// All entry points use cdecl; every one takes the handle from InitSelf except Construct
        /// and GetJson.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "CRMComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CRMComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "CRMComponent_GetJson", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CRMComponent_GetJson();

        [DllImport("nativeengine", EntryPoint = "CRMComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CRMComponent_Construct(int instance);

        /// <summary>
        /// Both flags are marshalled as one byte each.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "CRMComponent_SetCRMConfig_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CRMComponent_SetCRMConfig_private(IntPtr self, string newCRMConfig, [MarshalAs(UnmanagedType.U1)] bool hasAds, [MarshalAs(UnmanagedType.U1)] bool hasBanners);

        [DllImport("nativeengine", EntryPoint = "CRMComponent_SetDataCenter", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CRMComponent_SetDataCenter(IntPtr self, string dataCenterName, string dataCenterCountry);

        [DllImport("nativeengine", EntryPoint = "CRMComponent_GetDataCenter", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CRMComponent_GetDataCenter(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "CRMComponent_GetClientId", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CRMComponent_GetClientId(IntPtr self);

        [TemplateIgnore]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only from Dispose2 with disposing true, which this class does only from Dispose.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Passing false for autoDestroy leaves the native object to its owner and suppresses the
        /// finalizer.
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
        /// Zeroing the handle makes later wrapper calls throw instead of using a destroyed object.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                CRMComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Suppressing finalization after disposal keeps the finalizer's warning from printing.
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

        /// <summary>
        /// Runs once; later calls do nothing. CloseHandle runs whether or not disposing is true.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disposing?.Invoke();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Only prints a warning; it calls neither Dispose2 nor CloseHandle.
        /// </summary>
        ~CRMComponent()
        {
            Console.WriteLine("WARNING: Object of type CRMComponent was not disposed");
        }

        public static string GetJson()
        {
            // PtrToStringAnsi copies the native string into a managed one, and returns null for a
            // zero pointer.
            return Marshal.PtrToStringAnsi(CRMComponent_GetJson());
        }

        /// <summary>
        /// Virtual, so a subclass can supply its own native construction; the base passes true for
        /// autoDestroy.
        /// </summary>
        protected virtual void ConstructNative(int instance)
        {
            InitSelf(CRMComponent_Construct(instance), true);
        }

        /// <summary>
        /// Same handle guard as the public wrappers below.
        /// </summary>
        protected void SetCRMConfig_private(string newCRMConfig, [MarshalAs(UnmanagedType.U1)] bool hasAds, [MarshalAs(UnmanagedType.U1)] bool hasBanners)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                throw new ObjectDisposedException("CRMComponent", "Failed to call CRMComponent_SetCRMConfig_private. CRMComponent is disposed.");
            }
            CRMComponent_SetCRMConfig_private(nativeSelf, newCRMConfig, hasAds, hasBanners);
        }

        public void SetDataCenter(string dataCenterName, string dataCenterCountry)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                throw new ObjectDisposedException("CRMComponent", "Failed to call CRMComponent_SetDataCenter. CRMComponent is disposed.");
            }
            CRMComponent_SetDataCenter(nativeSelf, dataCenterName, dataCenterCountry);
        }

        public string GetDataCenter()
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                throw new ObjectDisposedException("CRMComponent", "Failed to call CRMComponent_GetDataCenter. CRMComponent is disposed.");
            }
            return Marshal.PtrToStringAnsi(CRMComponent_GetDataCenter(nativeSelf));
        }

        public string GetClientId()
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                throw new ObjectDisposedException("CRMComponent", "Failed to call CRMComponent_GetClientId. CRMComponent is disposed.");
            }
            return Marshal.PtrToStringAnsi(CRMComponent_GetClientId(nativeSelf));
        }

        /// <summary>
        /// Records which condition entry of an action matched. Handled starts true with the
        /// two-argument constructor, and a PointcutActionTriggered handler can set it to false to
        /// keep the action from counting toward its limits.
        /// </summary>
        public class TriggeredAction
        {
            public bool Handled { get; set; }
            public int ConditionIndex { get; private set; }
            public PointCutAction Action { get; private set; }

            /// <summary>
            /// Valid only when the two-argument constructor set Action.
            /// </summary>
            public PointCutActionConditions Condition => Action.Conditions[ConditionIndex];

            public TriggeredAction()
            {
            }

            public TriggeredAction(PointCutAction action, int conditionIndex)
            {
                Handled = true;
                Action = action;
                ConditionIndex = conditionIndex;
            }
        }

        /// <summary>
        /// Carries the selected actions together with the pointcut that produced them.
        /// </summary>
        public class PointcutActionTriggeredArgs
        {
            public List<TriggeredAction> Actions { get; private set; }
            public PointCutData Pointcut { get; private set; }
            
            public PointcutActionTriggeredArgs()
            {
            }
            
            public PointcutActionTriggeredArgs(List<TriggeredAction> actions, PointCutData pointcut)
            {
                Actions = actions;
                Pointcut = pointcut;
            }
        }

        public event EventHandler<PointCutTrigger> PointcutBeforeItIsChecked;
        public event EventHandler<PointcutActionTriggeredArgs> PointcutActionTriggered;

        /// <summary>
        /// Checks only the current action list, not frequency or time limits.
        /// </summary>
        public bool IsPopupValid(string popupId)
        {
        
            if (pointCutActions.Find(X => X.Type == "popup" && X.PopupId == popupId) == null)
                return false;

            return true;
        }

        /// <summary>
        /// Needs Commander because the frequency roll uses its Random. Each action must match and
        /// pass its roll, and then pass its time limits; the roll comes first, so limits are
        /// checked only for actions that passed it.
        /// </summary>
        private void VerifyPointCutAction(PointCutData pointCut)
        {
            if (pointCut.Value != null && this.World.Commander != null)
            {
                List<TriggeredAction> actionsTriggered = new List<TriggeredAction>();
                foreach (PointCutAction pointCutAction in pointCutActions)
                {
                    TriggeredAction triggeredAction;
                    if (PointCutTriggered(pointCutAction, pointCut, out triggeredAction) && TimeLimitsSatisfied(pointCutAction))
                        actionsTriggered.Add(triggeredAction);
                }

                // Example: popup at priority 2, show_ad at 1, show_ad_banner at 5, a custom type
                // at 3, and a -1 action keep the banner, the show_ad and the -1 action, since a
                // lower number wins. Other typed high-priority actions are dropped. Ties keep list
                // order.
                List<TriggeredAction> actionsWithLowPriority = actionsTriggered.Where(x => x.Action.Priority == -1).ToList();
                List<TriggeredAction> actionsWithHighPriority = actionsTriggered.Where(x => x.Action.Priority != -1).ToList();

                List<TriggeredAction> actionButtonBanners = actionsWithHighPriority.Where(x => x.Action.Type == "show_ad_button").OrderBy(x => x.Action.Priority).Take(1).ToList();
                List<TriggeredAction> banners = actionsWithHighPriority.Where(x => x.Action.Type == "show_ad_banner").OrderBy(x => x.Action.Priority).Take(1).ToList();
                List<TriggeredAction> interstitialsAndPopups = actionsWithHighPriority.Where(x => x.Action.Type == "show_ad" || x.Action.Type == "popup").OrderBy(x => x.Action.Priority).Take(1).ToList();

                // Order: ad button, banner, interstitial or popup, then every -1 action.
                List<TriggeredAction> triggeredFinalList = actionButtonBanners.Concat(banners).Concat(interstitialsAndPopups).Concat(actionsWithLowPriority).ToList();

                if (triggeredFinalList.Count > 0 && AllowPointcuts)
                {
                    RaisePointcutActionTriggered(new PointcutActionTriggeredArgs(triggeredFinalList, pointCut));

                    // Limits are recorded after handlers ran, so an action a handler marked
                    // unhandled does not count toward them.
                    foreach (TriggeredAction triggeredAction in triggeredFinalList)
                    {
                        if (triggeredAction.Handled)
                            AddTimeLimit(triggeredAction.Action);
                    }
                }
            }
        }
        private void RaisePointcutActionTriggered(PointcutActionTriggeredArgs args)
        {
            this.PointcutActionTriggered?.Invoke(this, args);
        }

        internal void RaisePointcutBeforeItIsChecked(PointCutTrigger args)
        {
            this.PointcutBeforeItIsChecked?.Invoke(this, args);
        }

        /// <summary>
        /// Every condition must pass; an empty list passes.
        /// </summary>
        private bool AllConditionsMet(PointCutActionConditions condition, JObject locationValue)
        {
            foreach (PointCutCondition pointCutCondition in condition.Conditions)
            {
                if (!pointCutCondition.Evaluate(locationValue))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The first condition entry named after the pointcut's location whose checks all pass
        /// wins, and failing entries with the same name give way to later ones. An action with no
        /// entries never triggers. Frequency 0 never passes, and 1 always does, since NextDouble is
        /// below 1; 0.25 passes about a quarter of the time.
        /// </summary>
        private bool PointCutTriggered(PointCutAction pointCutAction, PointCutData pointcut, out TriggeredAction triggeredAction)
        {
            bool conditionsMet = false;
            triggeredAction = null;
            if (pointCutAction.Conditions.Count > 0)
            {
                for (int i = 0; i < pointCutAction.Conditions.Count; i++)
                {
                    PointCutActionConditions condition = pointCutAction.Conditions[i];
                    if (condition.Name == pointcut.Location)
                    {
                        if (condition.Conditions.Count > 0)
                        {
                            if (AllConditionsMet(condition, pointcut.Value))
                                conditionsMet = true;
                        }
                        else conditionsMet = true;
                        
                        if (conditionsMet)
                        {
                            triggeredAction = new TriggeredAction(pointCutAction, i);
                            break;
                        }
                    }
                }
            }

            if (conditionsMet)
            {
                if (pointCutAction.Frequency == 0)
                    return false;

                if (this.World.Commander.Random.NextDouble() <= pointCutAction.Frequency)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each stored timestamp is the time that occurrence expires. The action is blocked when
        /// the occurrences within any limit's interval reach its Max. Example: Max 2 with two such
        /// entries blocks it.
        /// </summary>
        private bool TimeLimitsSatisfied(string limitId, IEnumerable<PointCutLimit> limits)
        {
            // Purges expired entries under every id, so the counts below see only live
            // occurrences.
            DeleteExpiredLimits();

            if (!limits.Any() || !crmData.CRMLimits.ContainsKey(limitId) || crmData.CRMLimits[limitId].TimeStamps.Count == 0)
                return true;

            List<DateTime> timestamps = crmData.CRMLimits[limitId].TimeStamps;
            // A stored timestamp is its record time plus the longest interval, so subtracting
            // longest and adding this limit's interval gives when it leaves this limit's window.
            // Example: limits 60s Max 1 and 3600s Max 3, recorded at T: at T+30 the 60s limit
            // blocks; at T+90 only the hourly limit counts it, 1 of 3.
            TimeSpan longest = limits.Max(x => x.Interval);
            foreach (PointCutLimit limit in limits)
            {
                // An occurrence counts for this limit while it is within this limit's interval.
                if (timestamps.Count(x => x - longest + limit.Interval > DateTime.UtcNow) >= limit.Max)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The action's own limits are kept under its Id and its fatigue group's shared limits
        /// under the group name; both must pass. A group missing from the config adds no check.
        /// </summary>
        private bool TimeLimitsSatisfied(PointCutAction pointCutAction)
        {
            if (!TimeLimitsSatisfied(pointCutAction.Id, pointCutAction.Limits))
                return false;

            IEnumerable<PointCutLimit> fatigueLimits;
            if (!string.IsNullOrEmpty(pointCutAction.FatigueGroup) && CrmConfig.FatigueGroups.TryGetValue(pointCutAction.FatigueGroup, out fatigueLimits))
                return TimeLimitsSatisfied(pointCutAction.FatigueGroup, fatigueLimits);

            return true;
        }

        /// <summary>
        /// Expired entries are removed, but their CRMLimit objects stay in the map, even when
        /// empty.
        /// </summary>
        private void DeleteExpiredLimits()
        {
            foreach (CRMLimit crmLimit in crmData.CRMLimits.Values)
                crmLimit.TimeStamps.RemoveAll(x => x <= DateTime.UtcNow);
        }

        /// <summary>
        /// Records one occurrence lasting the longest Interval of the given limits. Example: limits
        /// of 60s and 3600s add an entry expiring in an hour, which the 60s limit counts for its
        /// first minute only.
        /// </summary>
        private void AddTimeLimit(string limitId, IEnumerable<PointCutLimit> limits)
        {
            // Consistent with the check, where no limits means always allowed.
            if (limits == null || !limits.Any())
                return;

            CRMLimit crmLimit = null;
            if (!crmData.CRMLimits.TryGetValue(limitId, out crmLimit))
                crmData.CRMLimits[limitId] = crmLimit = new CRMLimit();

            TimeSpan timeSpan = default(TimeSpan);
            foreach (PointCutLimit limit in limits)
                timeSpan = TimeSpan.FromSeconds(Math.Max(timeSpan.TotalSeconds, limit.Interval.TotalSeconds));

            crmLimit.TimeStamps.Add(DateTime.UtcNow + timeSpan);
        }

        /// <summary>
        /// Records under the same two ids that TimeLimitsSatisfied(PointCutAction) checks.
        /// </summary>
        private void AddTimeLimit(PointCutAction pointCutAction)
        {
            AddTimeLimit(pointCutAction.Id, pointCutAction.Limits);

            IEnumerable<PointCutLimit> fatigueLimits;
            if (!string.IsNullOrEmpty(pointCutAction.FatigueGroup) && CrmConfig.FatigueGroups.TryGetValue(pointCutAction.FatigueGroup, out fatigueLimits))
                AddTimeLimit(pointCutAction.FatigueGroup, fatigueLimits);
        }

        private void CheckPointcut(PointCutTrigger pointcutTrigger)
        {
            VerifyPointCutAction(pointcutTrigger.PointCut);
        }

        /// <summary>
        /// The static map keeps a strong reference, so the component stays reachable, and its
        /// finalizer cannot run, until UnassignInstanceId removes it.
        /// </summary>
        private static int AssignInstanceId(CRMComponent crmComponent)
        {
            var instanceId = nextInstanceId;
            instancesIdMap[instanceId] = crmComponent;
            ++nextInstanceId;
            return instanceId;
        }

        /// <summary>
        /// Removing an id that is not present does nothing.
        /// </summary>
        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }
    }
}
