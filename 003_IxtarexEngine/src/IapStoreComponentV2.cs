/*
 * Connects a native in-app purchase library to the game and keeps the server's item counts in step
 * with completed purchases. The constructor creates the native object and registers this instance
 * under an integer id, so that static callbacks from native code can find it again. On the local
 * player, OnCreate hooks the GUI purchase function and initializes the native store with a JSON
 * parameter object. Each OnConstantUpdate then ticks the native library, drains its transaction
 * queue and sorts each transaction into complete, fail or retry. Outcomes flow into ProcessResult:
 * failures raise GUI and .NET events, and success on the server reloads the "inventory" profile
 * section and raises PurchaseCompleted with the per-item changes. CRM data and a one-shot timer
 * trigger store refreshes, which fill IapStoreFromLib for BuyItem to look items up in.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Util;
using MonoTouch;
using Newtonsoft.Json.Linq;
using CancellationToken = System.Threading.CancellationToken;
using Task = System.Threading.Tasks.Task;

#endregion

namespace Ixtarex.Engine
{
    /// <summary>
    /// Implements INativeReference so the wrappers at the bottom can read the native handle through
    /// Self, and implements IDisposable so that handle can be released.
    /// </summary>
    [Component("Online Platform/Business/IAP Store V2", false)] //Component path
    public class IapStoreComponentV2 : UserComponentBase, IDisposable, INativeReference
    {
        /// <summary>
        /// Maps instance ids to live components. The static native callbacks receive only an int,
        /// so they look the component up here; AssignId adds the entries.
        /// </summary>
        private static Dictionary<int, IapStoreComponentV2> instances = new Dictionary<int, IapStoreComponentV2>();
        /// <summary>
        /// Pre-incremented in AssignId, so the first id handed out is 1. It is static, so ids are
        /// shared across every instance.
        /// </summary>
        private static int currentId = 0;
        private int selfId;

        /// <summary>
        /// Kept in static fields so the delegate objects passed to native code in ConstructNative
        /// stay referenced and cannot be garbage collected while native code may still invoke them.
        /// </summary>
        private static AppReceiptCheckFunc AppReceiptCheckDelegate = AppReceiptCheck;
        private static PurchaseResultFunc PurchaseResultDelegate = OnPurchaseResult;

        /// <summary>
        /// RequestItems runs RequestItemsTask through this; the task's bool is true only when
        /// IapStoreFromLib was replaced with freshly parsed data.
        /// </summary>
        protected SharedTask<bool> requestItemsTask = new SharedTask<bool>(false);
        /// <summary>
        /// True while RequestItems_intern sits between RefreshStore and parsing the result, so an
        /// overlapping request returns null instead of starting a second refresh.
        /// </summary>
        private bool waitingForStore;
        /// <summary>
        /// Set by new CRM data or by a failed store parse; OnConstantUpdate consumes it by calling
        /// RequestItems once the native store reports it is no longer refreshing.
        /// </summary>
        private bool needStoreRefresh;
	    /// <summary>
	    /// Reset to false whenever a transaction is completed or failed.
	    /// </summary>
	    private bool waitingTransaction;

        /// <summary>
        /// Seconds thresholds indexed by attempt in RetryTransaction. With the default {10, 20}, a
        /// transaction can be retried while ProcessCount is at most 2; at 3 or more it fails.
        /// </summary>
        public List<int> RetryTimeThreshold { set; get; } = new List<int> {10, 20};

        private List<IapStoreItem> pendingBuys = new List<IapStoreItem>();
		
        /// <summary>
        /// Store items whose native buy call returned success are appended here by BuyItem.
        /// </summary>
        private List<IapStoreItem> transactionRequests = new List<IapStoreItem>();
		
        /// <summary>
        /// One-shot timer created in Init that calls RequestItems once, about a second after
        /// initialization.
        /// </summary>
        private Timer transactionInternetTimer;
        private Timer transactionLimitTimer;
        
        public const string IapStoreLogCategory = "IapStore";
		
        /// <summary>
        /// Replaced with the IapStore part of the CRM data each time OnNewCrmData runs.
        /// </summary>
        public IapStoreData IapStoreFromOnline { get; private set; }
		
        /// <summary>
        /// Parsed from the native store JSON. BuyItem looks items up here, so every purchase fails
        /// until at least one refresh has succeeded.
        /// </summary>
        public IapStoreData IapStoreFromLib { get; private set; }
		
		/// <summary>
		/// Server-side profile section holding the stored item counts; CheckInventory compares it
		/// against the cached inventory.
		/// </summary>
		private ProfileSection systemInventory;

        private CancellationTokenSource ctsrc = new CancellationTokenSource();

        /// <summary>
        /// Server-side cache of item counts, taken from CRM data. CheckInventory overwrites entries
        /// with profile values so the next diff reports only newer changes.
        /// </summary>
        private Dictionary<string, int> inventory;

        /// <summary>
        /// When false, CloseHandle leaves the native object alone.
        /// </summary>
        private bool autoDestroy = true;
		
        /// <summary>
        /// Profile section named "inventory" that starts as an empty JSON object, so a fresh
        /// profile yields no entries and CheckInventory reports no diff.
        /// </summary>
        public class InventorySection : ProfileSection
        {
            public InventorySection(Profile profile)
                : base(profile, "inventory")
            {
                ProfileString = "{}";
            }
        }

        /// <summary>
        /// Int-backed so it matches the integer the native purchase callback passes. ProcessResult
        /// treats anything other than Ok as a failure.
        /// </summary>
        public enum PurchaseResult : int
        {
            Ok = 0,
            Unavailable = -1
        }
        /// <summary>
        /// Callback signatures handed to native code. Each carries the instance id, because static
        /// callbacks have no other way to identify the component.
        /// </summary>
        public delegate void PurchaseResultFunc(int instance, PurchaseResult result);
        public delegate void AppReceiptCheckFunc(int instance);

        /// <summary>
        /// The id is assigned before the native object is constructed, so the id passed to native
        /// code is already in instances before any callback can arrive with it.
        /// </summary>
        public IapStoreComponentV2()
        {
            AssignId();

            ConstructNative(selfId, PurchaseResultDelegate, AppReceiptCheckDelegate);
        }

        #region
	
        /// <summary>
        /// Raised from the native receipt-check callback via the static AppReceiptCheck.
        /// </summary>
        public event EventHandler AppReceiptChecked;
		
        /// <summary>
        /// Raised by RaisePurchaseFailed with the failing result, after the GUI failure event has
        /// been dispatched.
        /// </summary>
        public event EventHandler<PurchaseResult> PurchaseFailed;
		
        /// <summary>
        /// Carries per-item count changes from CheckInventory: positive values for gains and
        /// negative values for drops.
        /// </summary>
        public event EventHandler<IReadOnlyDictionary<string, int>> PurchaseCompleted;

        #endregion

        #region TransactionMethods

        /// <summary>
        /// Drains the native transaction queue once per update. The count is read once, so the loop
        /// pops at most that many entries even when RetryTransaction pushes entries back during the
        /// loop.
        /// </summary>
        private void ProcessTransactionsCRM()
        {
            var transactionCount = GetTransactionCount();

            for (var i = 0; i < transactionCount; i++)
            {
                // A null string (a null native pointer) is skipped without counting as a failure.
                var transactionTemp = PopTransaction_private();
                if (transactionTemp != null)
                {
                    var transaction = new IapTransaction(transactionTemp);

                    // Must run before Valid and the state fields are read; the branches below
                    // depend on what it fills in.
                    transaction.GetBasicPurchaseInfo();

                    if (transaction.Valid)
                    {
                        // Branches are tested in order and the first match wins. For example, a
                        // state of 1 with error 0 completes at once, while the same error with an
                        // Undefined state falls through to the payment-state check.
                        if ((transaction.TransactionState > 0) && (transaction.Error >= 0))
                        {
                            //Transaction was finished right away
                            CompleteSuccessfulTransaction(transaction);
                        }
                        else if ((transaction.Error == -100104) || (transaction.Error == -100105) || (transaction.Error == -100106))
                        {
                            // These three error codes fail immediately, ahead of any retry rule.
                            CompleteFailedTransaction(transaction);
                        }
                        else if (transaction.TransactionState == TransactionResult.Undefined)
                        {
                            // With an undefined state, a negative payment state is final, and
                            // anything else is retried.
                            if (transaction.PaymentState < 0)
                            {
                                CompleteFailedTransaction(transaction);
                            }
                            else
                            {
                                RetryTransaction(transaction);
                            }
                        }
                        else if (transaction.PaymentState == -3)
                        {
                            // A payment state of -3 fails outright, even if its error code appears
                            // in a retry list below.
                            CompleteFailedTransaction(transaction);
                        }
                        else if ((transaction.Error == -7) || (transaction.Error == -11) || (transaction.Error == -16) || (transaction.Error == -20) || (transaction.Error == -39))
                        {
                            // This group of five error codes goes to RetryTransaction, which may
                            // still fail the transaction if it has used up its attempts.
                            RetryTransaction(transaction);
                        }
                        else if ((transaction.Error == -4) || (transaction.Error == -6) || (transaction.Error == -10) 
                            || (transaction.Error == -14) || (transaction.Error == -21) || (transaction.Error == -26) 
                            || (transaction.Error == -30) || (transaction.Error == -33) || (transaction.Error == -65) 
                            || (transaction.Error == -66) || (transaction.Error == -23) || (transaction.Error == -24) 
                            || (transaction.Error == -67) || (transaction.Error == -69) || (transaction.Error == -41))
                        {
                            // This group of fifteen error codes is retried the same way.
                            RetryTransaction(transaction);
                        }
                        else
                        {
                            // Any error code not matched above ends in failure.
                            CompleteFailedTransaction(transaction);
                        }
                    }
                    else
                    {
                        // A transaction that is not Valid fails without any of its fields being
                        // inspected.
                        CompleteFailedTransaction(transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Re-reads the purchase info, then hands the transaction JSON to native completion. Native
        /// Success becomes PurchaseResult.Ok, which on the server triggers the inventory check; any
        /// other native status is reported as Unavailable.
        /// </summary>
        private void CompleteSuccessfulTransaction(IapTransaction transaction)
        {
            transaction.GetBasicPurchaseInfo();
            var transactionStatus = transaction.TransactionState;
            var transactionNativeStatus = CompleteTransaction_private(transaction.Json.ToCompactString());

            if (transactionNativeStatus == IapError.Success)
            {
                // Fire-and-forget under the level token, so result processing is cancelled
                // together with the level.
                ProcessResult(PurchaseResult.Ok, World.LevelCancellationToken).FireAndForgetTask();
            }
            else
            {
                ProcessResult(PurchaseResult.Unavailable, World.LevelCancellationToken).FireAndForgetTask();
            }
            waitingTransaction = false;
        }

        /// <summary>
        /// Reports Unavailable whatever the underlying error was; the transaction JSON is not
        /// passed back to native code.
        /// </summary>
        private void CompleteFailedTransaction(IapTransaction transaction)
        {
            ProcessResult(PurchaseResult.Unavailable, World.LevelCancellationToken).FireAndForgetTask();
            waitingTransaction = false;
        }

        /// <summary>
        /// Gives up once ProcessCount exceeds the number of thresholds; otherwise it chooses
        /// between reprocessing now and re-queueing for a later update.
        /// </summary>
        private void RetryTransaction(IapTransaction transaction)
        {
            if (transaction.ProcessCount > RetryTimeThreshold.Count)
            {
                CompleteFailedTransaction(transaction);
                return;
            }

            // The index is clamped to 0 for ProcessCount 0. Example: ProcessCount 1 with 12
            // seconds elapsed exceeds threshold 10 and is reprocessed; with 8 seconds it is pushed
            // back to the queue.
            if (transaction.SecondsBeforeTransaction > RetryTimeThreshold[Math.Max(transaction.ProcessCount - 1, 0)])
            {
                // Past the threshold the transaction is handed back to native code for
                // reprocessing; below it, the transaction is pushed back into the queue for a
                // later update.
                ReprocessTransaction_private(transaction.Json.ToCompactString());
            }
            else
            {
                PushTransaction_private(transaction.Json.ToCompactString());
            }
        }
        #endregion

        #region Component

        /// <summary>
        /// Only the local player's component registers the GUI purchase hook and initializes the
        /// native store, and initialization happens only if the component is Enabled at creation.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            if (BelongsToLocalPlayer)
            {
                // Routes the GUI's "NativePurchaseItem" call to BuyItemNative; OnDestroy removes
                // this override.
                World.GUI?.OverrideNativeFunction("NativePurchaseItem", (Action<string>)BuyItemNative, true, false);

                if (Enabled)
                {
                    InitializeIapStore();
                }
            }
        }

        /// <summary>
        /// Subscribes to CRM data before base initialization, then applies any config already
        /// present, so data set before the subscription is not missed.
        /// </summary>
        protected override async Task InitAsync(CancellationToken ct)
        {
            // Cancellation at any await is swallowed; base.InitAsync is then skipped and the
            // method returns normally.
            try
            {
                if (World.CRM != null)
                {
                    var crmComponent = await World.CRM.GetUserComponentAsync<CRMComponent>(FedId, ct);

                    // Checked right after the await, so a cancelled load does not subscribe to CRM
                    // data.
                    ct.ThrowIfCancellationRequested();

                    if (crmComponent != null)
                    {
                        crmComponent.CrmDataSet += OnNewCrmData;
                        if (crmComponent.CrmConfig != null)
                        {
                            // The previous data is passed as null because this is the first
                            // application of the config.
                            OnNewCrmData(crmComponent, new CRMComponent.CrmDataSetArgs(null, crmComponent.CrmConfig));
                        }
                    }
                }

                await base.InitAsync(ct);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The null check prevents a second timer from being created if Init runs again.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            if (BelongsToLocalPlayer && (transactionInternetTimer == null))
            {
                // A due time of 1000 ms with an Infinite period fires exactly once, on a
                // thread-pool thread, and calls RequestItems.
                transactionInternetTimer = new Timer(transactionInternetTimer_Elapsed, null, 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs only for the local, enabled component; it ticks native code with the frame delta,
        /// then handles transactions and pending refreshes.
        /// </summary>
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            if (BelongsToLocalPlayer && Enabled)
            {
                Update_private((int)World.DeltaTime.Milliseconds);
                ProcessTransactionsCRM();

                // The refresh is deferred until native code has finished any running refresh; the
                // flag is cleared only when RequestItems is actually started.
                if (needStoreRefresh)
                {
                    if (!IsStoreRefreshing())
                    {
                        RequestItems();
                        needStoreRefresh = false;
                    }
                }
                else if (!IsStoreRefreshing() && (!waitingForStore) && pendingBuys.Any())
                {
                }
            }
        }

        /// <summary>
        /// Cleanup runs only when initialization finished: it unhooks the CRM handler added in
        /// InitAsync and, for the local player, disposes both timers.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            
            if (IsInitialized)
            {
                var crmComponent = World.CRM?.GetUserComponent<CRMComponent>(FedId);
                if (crmComponent != null)
                {
                    crmComponent.CrmDataSet -= OnNewCrmData;
                }
                if (BelongsToLocalPlayer)
                {
                    transactionInternetTimer?.Dispose();
                    transactionLimitTimer?.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes the GUI override registered in OnCreate, under the same local-player condition.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (World.GUI != null && BelongsToLocalPlayer)
            {
                World.GUI?.RemoveNativeFunctionOverride("NativePurchaseItem");
            }
        }

        /// <summary>
        /// Entry point with CRM data; it delegates to InitInventory, which does work only on the
        /// server.
        /// </summary>
        public Task InitAsync(CrmStandardData data, CancellationToken ct)
        {
            return InitInventory(data, ct);
        }

        /// <summary>
        /// Seeds the cached inventory from CRM data, binds the "inventory" profile section, and
        /// reconciles the two at once.
        /// </summary>
        private async Task InitInventory(CrmStandardData data, CancellationToken ct)
        {
            if (World.IsServer())
            {
                inventory = data.Inventory;
                systemInventory = Session.GetService<StorageService>().GetProfile().GetProfileSection<InventorySection>("inventory");
                await CheckInventory(ct);
            }
        }

        /// <summary>
        /// Reloads the profile section and compares it with the cache. Example: cache {gems:5},
        /// profile {gems:8, coins:2} gives the diff {gems:3, coins:2}, and the cache becomes
        /// {gems:8, coins:2}. Keys present only in the cache are neither reported nor removed.
        /// </summary>
        private async Task CheckInventory(CancellationToken ct)
        {
            try
            {
                await systemInventory.Load(ct);

                ct.ThrowIfCancellationRequested();

                var diff = new Dictionary<string, int>();

                foreach (var pair in systemInventory.JsonProfile)
                {
                    string key = pair.Key;
                    // Profile values must be integer JSON values. Any other kind fails this cast
                    // with an exception that is not an IOnlineRequestException, so it is rethrown
                    // below.
                    var value = (int)(long)((JValue)pair.Value).Value;
                    int diffValue;
                    if (inventory.TryGetValue(key, out diffValue))
                    {
                        if (diffValue != value)
                        {
                            diff[key] = value - diffValue;
                        }
                    }
                    else
                    {
                        diff[key] = value;
                    }
                    inventory[key] = value;
                }

                // PurchaseCompleted is raised only when at least one count changed.
                if (diff.Count != 0)
                {
                    RaisePurchaseCompleted(diff);
                }
            }
            catch (Exception exc)
            {
                // Online request failures are swallowed, leaving the cache partly or wholly
                // unchanged; every other exception propagates.
                if (!(exc is IOnlineRequestException))
                {
                    throw;
                }
            }
        }
		
        /// <summary>
        /// Builds the JSON parameters for native initialization. Null values become empty strings
        /// so each common key is always present, except federation_dc, which is added as is.
        /// Platform-specific keys follow, and platforms not listed in the switch get none.
        /// </summary>
        private void InitializeIapStore()
        {
            var pathSettings = GameApplication.Instance.Settings.GetComponent<PathsSettingsComponent>();

            var availableStores = new JArray();
            var jsonStringParams = new JObject();

            jsonStringParams.Add("IGP_shortcode", GameApplication.Instance.GameCode ?? "");
            jsonStringParams.Add("app_version", GameApplication.Instance.Version ?? "");
            jsonStringParams.Add("client_id", GameApplication.Instance.ClientId ?? "");
            jsonStringParams.Add("ggi", GameApplication.Instance.GGI ?? "");
            jsonStringParams.Add("product_id", GameApplication.Instance.Pid ?? "");
            jsonStringParams.Add("language", World.Localization?.Language?.LanguageCode ?? "");
            jsonStringParams.Add("bundle_id", GameApplication.Instance.BundleId ?? "");
            jsonStringParams.Add("bundle_name", GameApplication.Instance.BundleId ?? "");
            jsonStringParams.Add("federation_dc", World.OnlinePlatform.Federation.DatacenterName);
            jsonStringParams.Add("save_path", TalrolinStream.SavePath ?? "");

            switch (PlatformInfo.CurrentPlatform)
            {
                case PlatformInfo.PlatformType.Win32:
                    // On Win32, the fake billing file name from the path settings is made absolute
                    // and passed to native code.
                    jsonStringParams.Add("ios_fake_billing_data", GameApplication.GetAbsolutePath(pathSettings?.IapFakeBillingFilename) ?? "");
                    break;
                case PlatformInfo.PlatformType.iOS:
                    jsonStringParams.Add("default_ruleset", "ios_ios");
                    break;
                case PlatformInfo.PlatformType.Android:
                    jsonStringParams.Add("default_ruleset", "android_crm");
                    // On Android the store list is a single entry; the Windows cases below list
                    // several stores in one array.
                    availableStores.Add("googleplay");
                    jsonStringParams.Add("available_stores", availableStores);
                    break;
                case PlatformInfo.PlatformType.WindowsPhone8:
                    jsonStringParams.Add("device_type", "3126");
                    jsonStringParams.Add("mac_address", "");
                    jsonStringParams.Add("supports_wapother", "0");
                    jsonStringParams.Add("default_ruleset", "wp8_crm_hybrid");
                    availableStores.Add("gl_shop");
                    availableStores.Add("gl_psms_shop");
                    availableStores.Add("windows_store");
                    availableStores.Add("windows_store_legacy");
                    jsonStringParams.Add("available_stores", availableStores);
                    break;
                case PlatformInfo.PlatformType.Windows8:
                    jsonStringParams.Add("device_type", "3126");
                    jsonStringParams.Add("mac_address", "");
                    jsonStringParams.Add("supports_wapother", "0");
                    jsonStringParams.Add("default_ruleset", "wp8_crm");
                    availableStores.Add("gl_shop");
                    availableStores.Add("windows_store");
                    jsonStringParams.Add("available_stores", availableStores);
                    break;
            }

            // Native code receives the whole parameter set as one compact JSON string.
            Initialize_private(jsonStringParams.ToCompactString());
        }

        /// <summary>
        /// Fetches an access token with the "config" and "storage_ro" scopes and passes it to
        /// native code with the UI language, falling back to English. BuyItem aborts the purchase
        /// when this returns false.
        /// </summary>
        private async Task<bool> UpdateImportantSettings(CancellationToken ct)
        {
            var accessToken = await Session.GetAccessToken(new [] {"config", "storage_ro"}, ct: ct);

            ct.ThrowIfCancellationRequested();
            
            var language = World.Localization?.Language?.LanguageCode ?? LanguageInfo.English.LanguageCode;
            var languageString = $"{{\"access_token\": \"{accessToken}\", \"language\": \"{language}\"}}";
            return UpdateSettings_private(languageString) == IapError.Success;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fire-and-forget; it is called both from the update loop and from the timer's thread-pool
        /// thread.
        /// </summary>
        public void RequestItems()
        {
            requestItemsTask.RunTask(() => RequestItemsTask(CancellationToken)).FireAndForgetTask();
        }

        /// <summary>
        /// IapStoreFromLib is replaced only on success, so a failed refresh keeps the previous
        /// store data.
        /// </summary>
        private async Task<bool> RequestItemsTask(CancellationToken ct)
        {
            var storeData = await RequestItems_intern(ct);

            if (storeData != null)
            {
                IapStoreFromLib = storeData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when native code accepted the buy request; the actual result arrives
        /// later through the transaction queue. It needs loaded store data, a session, a match on
        /// Id or EntryId, and updated settings, and it uses the item's first billing method.
        /// </summary>
        public async Task<bool> BuyItem(string item, CancellationToken ct)
        {
            try
            {
                if ((IapStoreFromLib?.Items != null) && (World.Authentication?.Session != null))
                {
                    var itemBuy = IapStoreFromLib.Items.FirstOrDefault(x => x.Id == item || x.EntryId == item);

                    if (itemBuy != null && await UpdateImportantSettings(ct))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (BuyItem_private(itemBuy.Json.ToCompactString(), itemBuy.BillingMethods.First().Json.ToCompactString()) == IapError.Success)
                        {
                            transactionRequests.Add(itemBuy);
                            return true;
                        }
                    }
                }

                // Each non-exception path that did not return true ends here with a failure event.
                RaisePurchaseFailed(PurchaseResult.Unavailable);

            }
            catch (Exception)
            {
                // bad error from native side
                RaisePurchaseFailed(PurchaseResult.Unavailable);
            }
            return false;
        }

        /// <summary>
        /// GUI entry point; it runs BuyItem under the component's own token without awaiting it.
        /// </summary>
        private void BuyItemNative(string item)
        {
            BuyItem(item, CancellationToken).FireAndForgetTask();
        }

        /// <summary>
        /// Passes the diff to RemoteCall under the Remote attribute, then notifies the GUI with
        /// IAP_TRANSACTION_COMPLETE and raises PurchaseCompleted locally.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private void RaisePurchaseCompleted(Dictionary<string, int> diff)
        {
            this.RemoteCall(true, "RaisePurchaseCompleted").CheckAndInvoke(new object[] { diff });

            World.GUI?.DispatchEvent("IAP_TRANSACTION_COMPLETE", diff);

            PurchaseCompleted?.Invoke(this, diff);
        }

        /// <summary>
        /// Local only. The GUI payload carries the numeric code and the enum name; for Unavailable
        /// that is code -1 with msg "Unavailable".
        /// </summary>
        private void RaisePurchaseFailed(PurchaseResult result)
        {
            World.GUI?.DispatchEvent("IAP_TRANSACTION_FAILED", new { code = (int)result, msg = result.ToString()});
            PurchaseFailed?.Invoke(this, result);
        }

        /// <summary>
        /// Remote-attributed variant that passes the result to RemoteCall before raising the
        /// failure locally.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private void RaisePurchaseFailedRemote(PurchaseResult result)
        {
            this.RemoteCall(true, "RaisePurchaseFailedRemote").CheckAndInvoke(new object[] { result });

            RaisePurchaseFailed(result);
        }

        /// <summary>
        /// Shared sink for native callbacks and queued transactions. A failure raises events;
        /// success runs CheckInventory only on the server, so a client receives PurchaseCompleted
        /// only through the remote RaisePurchaseCompleted.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private async Task ProcessResult(PurchaseResult result, CancellationToken ct)
        {
            this.RemoteCall(true, "ProcessResult").CheckAndInvoke(new object[] { result, ct });

            if (result != PurchaseResult.Ok)
            {
                RaisePurchaseFailed(result);
            }
            else
            {
                if (World.IsServer())
                {
                    await CheckInventory(ct);
                }
            }
        }

        /// <summary>
        /// The attribute marks this static method as callable from native code under ahead-of-time
        /// compilation. Ids missing from instances are ignored.
        /// </summary>
        [MonoPInvokeCallback(typeof(AppReceiptCheckFunc))]
        private static void AppReceiptCheck(int instanceId)
        {
            IapStoreComponentV2 iapStore;
            if (instances.TryGetValue(instanceId, out iapStore))
            {
                iapStore.OnAppReceiptChecked();
            }
        }

        private void OnAppReceiptChecked()
        {
            AppReceiptChecked?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Same lookup pattern as AppReceiptCheck, forwarding the native purchase result to the
        /// matching instance.
        /// </summary>
        [MonoPInvokeCallback(typeof(PurchaseResultFunc))]
        private static void OnPurchaseResult(int instanceId, PurchaseResult result)
        {
            IapStoreComponentV2 iapStore;
            if (instances.TryGetValue(instanceId, out iapStore))
            {
                iapStore.OnPurchaseResult(result);
            }
        }

        private void OnPurchaseResult(PurchaseResult result)
        {
            // Uses the level token, so processing is cancelled together with the level.
            ProcessResult(result, World.LevelCancellationToken).FireAndForgetTask();
        }

        /// <summary>
        /// Store data from CRM is kept on every peer, but only the local player schedules a native
        /// store refresh.
        /// </summary>
        private void OnNewCrmData(object sender, CRMComponent.CrmDataSetArgs crm)
        {
            IapStoreFromOnline = crm.NewData.IapStore;
            if (BelongsToLocalPlayer)
            {
                needStoreRefresh = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the update thread.
        /// </summary>
        private void transactionInternetTimer_Elapsed(Object stateInfo)
        {
            RequestItems();
        }

        #endregion

        #region IapStore methods

        /// <summary>
        /// Starts a native refresh only when none is running or awaited, waits for it to finish,
        /// then parses the store JSON. An empty or unparsable result sets needStoreRefresh so the
        /// update loop tries again.
        /// </summary>
        private async Task<IapStoreData> RequestItems_intern(CancellationToken ct)
        {
            if (!waitingForStore && !IsStoreRefreshing())
            {
                waitingForStore = true;
                var libReturn = RefreshStore();

                if (libReturn == IapError.Success)
                {
                    // The polling runs on a thread-pool thread, so the calling thread is not held
                    // while native code refreshes.
                    await Task.Run(() => { do { } while (IsStoreRefreshing()); });

                    string storeDataJsonStr;
                
                    storeDataJsonStr = GetStoreDataAsJsonString_private();

                    if (string.IsNullOrEmpty(storeDataJsonStr))
                    {
                        waitingForStore = false;
                        needStoreRefresh = true;
                        return null;
                    }
                    var storeDataJObject = Json.LoadObject(storeDataJsonStr);
                    if (storeDataJObject == null)
                    {
                        waitingForStore = false;
                        needStoreRefresh = true;
                        return null;
                    }

                    var parsedStoreData = new IapStoreData(storeDataJObject);

                    waitingForStore = false;
                    return parsedStoreData;
                }
            }
            return null;
        }

        #endregion

        #region PInvoke

        #region Default
		/// <summary>
		/// Registers this instance in the static map under a new id before the native object
		/// exists.
		/// </summary>
		private void AssignId()
		{
			this.selfId = ++(currentId);
			IapStoreComponentV2.instances[this.selfId] = this;
		}
		
		/// <summary>
		/// Removes this instance from the static map, after which callbacks carrying its id are
		/// ignored.
		/// </summary>
		private void UnassignId()
		{
			IapStoreComponentV2.instances.Remove(this.selfId);
		}
		
		/// <summary>
		/// Native object handle; IntPtr.Zero means it was never set or has been closed, and every
		/// wrapper below then throws ObjectDisposedException.
		/// </summary>
		[TemplateIgnore(true)]
		private IntPtr self;
		
		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get { return this.self; }
		}
		
		protected event Action Disposing;
		
		/// <summary>
		/// With autoDestroy false, the finalizer is suppressed and CloseHandle will not destroy the
		/// native object.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			this.self = _self;
			this.autoDestroy = autoDestroy;
			
			if(!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}
		
		/// <summary>
		/// Zeroing the handle after destruction makes a second call a no-op.
		/// </summary>
		private void CloseHandle()
		{
			if(this.self != IntPtr.Zero && this.autoDestroy)
			{
                IapStoreComponentV2_Destruct(this.self);
				self = IntPtr.Zero;
			}
		}
		
		/// <summary>
		/// Suppressing finalization after cleanup keeps the finalizer's warning from being printed.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}
		
		public void Dispose()
		{
			((IDisposable) this).Dispose();
		}
		
		bool disposed = false;
		/// <summary>
		/// The disposed flag makes repeat calls no-ops; the Disposing event fires only on the
		/// explicit path, where disposing is true.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(!this.disposed)
			{
				if(disposing)
				{
					var handler = this.Disposing;
					if (handler != null)
					{
						handler();
					}
				}
				
				CloseHandle();
				
				disposed = true;
			}
		}
		
		/// <summary>
		/// Runs only when Dispose was never called and finalization was not suppressed; it just
		/// logs a warning.
		/// </summary>
		~IapStoreComponentV2()
		{
            Console.WriteLine("WARNING: Object of type IapStoreComponentV2 was not disposed");
		}
		#endregion
		
		/// <summary>
		/// Each native entry point uses Cdecl and takes the handle from Self as its first argument.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void IapStoreComponentV2_Destruct(IntPtr self);
		
		/// <summary>
		/// Every wrapper in this region follows the same pattern: read Self, throw
		/// ObjectDisposedException if it is zero, otherwise forward to the native function.
		/// </summary>
		protected void CheckAppReceipt_private()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_CheckAppReceipt_private. IapStoreComponentV2 is disposed.");
				
			IapStoreComponentV2_CheckAppReceipt_private(__self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void IapStoreComponentV2_CheckAppReceipt_private(IntPtr self);
		
		/// <summary>
		/// Virtual, so a subclass can construct its native side differently; the static delegates
		/// are passed so they stay rooted.
		/// </summary>
		protected virtual void ConstructNative(int instance, PurchaseResultFunc onPurchaseResult, AppReceiptCheckFunc appReceiptCheck)
		{
			InitSelf(IapStoreComponentV2_Construct(instance, onPurchaseResult, appReceiptCheck), true);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr IapStoreComponentV2_Construct(int instance, PurchaseResultFunc onPurchaseResult, AppReceiptCheckFunc appReceiptCheck);
		
		/// <summary>
		/// Receives the item JSON and the JSON of the chosen billing method from BuyItem.
		/// </summary>
		protected IapError BuyItem_private(string jsonItem, string billingJsonString)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_BuyItem_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_BuyItem_private(__self, jsonItem, billingJsonString);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_BuyItem_private(IntPtr self, string jsonItem, string billingJsonString);
		
		protected IapError Initialize_private(string jsonStringParams)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_Initialize_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_Initialize_private(__self, jsonStringParams);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_Initialize_private(IntPtr self, string jsonStringParams);
		
		protected void Update_private(int deltaMs)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_Update_private. IapStoreComponentV2 is disposed.");
				
			IapStoreComponentV2_Update_private(__self, deltaMs);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void IapStoreComponentV2_Update_private(IntPtr self, int deltaMs);
		
		/// <summary>
		/// Receives the JSON object with the access token and language built by
		/// UpdateImportantSettings.
		/// </summary>
		protected IapError UpdateSettings_private(string paramNameIfNeeded)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_UpdateSettings_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_UpdateSettings_private(__self, paramNameIfNeeded);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_UpdateSettings_private(IntPtr self, string paramNameIfNeeded);
		
		public bool HasWaitingTransaction()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_HasWaitingTransaction. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_HasWaitingTransaction(__self);
		}
		
		/// <summary>
		/// U1 marshals the return value as a one-byte bool rather than the default four-byte Win32
		/// BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool IapStoreComponentV2_HasWaitingTransaction(IntPtr self);
		
		public bool CheckIfLimitationActive()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_CheckIfLimitationActive. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_CheckIfLimitationActive(__self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool IapStoreComponentV2_CheckIfLimitationActive(IntPtr self);
		
		/// <summary>
		/// Polled both by the update loop and by the background wait in RequestItems_intern.
		/// </summary>
		public bool IsStoreRefreshing()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_IsStoreRefreshing. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_IsStoreRefreshing(__self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool IapStoreComponentV2_IsStoreRefreshing(IntPtr self);
		
		public IapError RefreshStore()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_RefreshStore. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_RefreshStore(__self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_RefreshStore(IntPtr self);
		
		/// <summary>
		/// PtrToStringAnsi copies the native string into a managed one and returns null for a null
		/// pointer, which RequestItems_intern treats as empty.
		/// </summary>
		protected string GetStoreDataAsJsonString_private()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_GetStoreDataAsJsonString_private. IapStoreComponentV2 is disposed.");
				
			return Marshal.PtrToStringAnsi(IapStoreComponentV2_GetStoreDataAsJsonString_private(__self));
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr IapStoreComponentV2_GetStoreDataAsJsonString_private(IntPtr self);
		
		/// <summary>
		/// Read once per update by ProcessTransactionsCRM to bound its loop.
		/// </summary>
		public int GetTransactionCount()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_GetTransactionCount. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_GetTransactionCount(__self);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int IapStoreComponentV2_GetTransactionCount(IntPtr self);
		
		/// <summary>
		/// A null native pointer becomes a null string, which the transaction loop skips.
		/// </summary>
		protected string PopTransaction_private()
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_PopTransaction_private. IapStoreComponentV2 is disposed.");
				
			return Marshal.PtrToStringAnsi(IapStoreComponentV2_PopTransaction_private(__self));
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr IapStoreComponentV2_PopTransaction_private(IntPtr self);
		
		/// <summary>
		/// Used by RetryTransaction to re-queue a transaction whose wait is still below its
		/// threshold.
		/// </summary>
		protected IapError PushTransaction_private(string transactionJsonStr)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_PushTransaction_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_PushTransaction_private(__self, transactionJsonStr);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_PushTransaction_private(IntPtr self, string transactionJsonStr);
		
		/// <summary>
		/// Called only from CompleteSuccessfulTransaction; its status decides between Ok and
		/// Unavailable.
		/// </summary>
		protected IapError CompleteTransaction_private(string transactionJsonStr)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_CompleteTransaction_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_CompleteTransaction_private(__self, transactionJsonStr);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_CompleteTransaction_private(IntPtr self, string transactionJsonStr);
		
		/// <summary>
		/// Used by RetryTransaction once the elapsed seconds exceed the current threshold.
		/// </summary>
		protected IapError ReprocessTransaction_private(string transactionJsonStr)
		{
			IntPtr __self = ((INativeReference)this).Self;
			if(__self == IntPtr.Zero)
				throw new ObjectDisposedException("IapStoreComponentV2", "Failed to call IapStoreComponentV2_ReprocessTransaction_private. IapStoreComponentV2 is disposed.");
				
			return IapStoreComponentV2_ReprocessTransaction_private(__self, transactionJsonStr);
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IapError IapStoreComponentV2_ReprocessTransaction_private(IntPtr self, string transactionJsonStr);		
		#endregion
    }
}
