/*
 * Defines engine components for an online platform and for user profiles, each with a
 * reflection-free field access layer. OnlinePlatformComponent resolves a datacenter name and keeps
 * one main Federation plus a cache of others keyed by client id. It starts a native library once
 * the main federation's configuration arrives, and again each time the datacenter changes. It also
 * owns a native handle that it releases on disposal. Every class keeps a lazily built static map
 * from field keys to small integer tokens, and the SetFastValue and GetFastValue pair route a
 * token to this class or to a base class by its level.
 */
namespace Ixtarex.Engine {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixtarex.Aspects;
    using Ixtarex.Logs;
    using Ixtarex.OnlinePlatform;
    using Ixtarex.Templates;
    using Ixtarex.Util;
    using Newtonsoft.Json;
    using System.ComponentModel;
    using Ixtarex.Engine;
    
    /// <summary>
    /// Federations other than the main one, created on demand by FederationFor and reused for later
    /// requests with the same client id.
    /// </summary>
    [ComponentAttribute("Online Platform/Online Platform", false)]
    [KeepInHeadlessModeAttribute(true)]
    public class OnlinePlatformComponent : Component, IDisposable, INativeReference, IFastAccess {
        
        [TemplateIgnoreAttribute(true)]
        [Browsable(true)]
        protected List<Federation> Federations = new List<Federation>();
        
        /// <summary>
        /// Cached datacenter fallback used while the main federation has no datacenter name; null
        /// means not yet resolved.
        /// </summary>
        private string datacenter;
        
        private string environmentSwitcher;
        
        [TemplateIgnoreAttribute(true)]
        private System.IntPtr self;
        
        /// <summary>
        /// When true, CloseHandle destroys the native object; when false, native code owns it.
        /// </summary>
        private bool autoDestroy = true;
        
        private bool disposed = false;
        
        /// <summary>
        /// Token map built on the first GetFastToken call and shared by all instances.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokens;
        
        [DllImport("nativeengine", EntryPoint="OnlinePlatformComponent_Destruct", CallingConvention=CallingConvention.Cdecl)]
        private static extern void OnlinePlatformComponent_Destruct(System.IntPtr self);
        
        [DllImport("nativeengine", EntryPoint="OnlinePlatformComponent_Init_private", CallingConvention=CallingConvention.Cdecl)]
        private static extern void OnlinePlatformComponent_Init_private(string datacenter, string datacenterCountry, string eveConfig);
        
        /// <summary>
        /// Resolved in this order: the main federation's DatacenterName if non-empty, then the
        /// cached field. On the first fallback read the field is taken from the command-line
        /// argument, then from the saved "datacenter" entry when synchronization exists. Otherwise
        /// it becomes "". The field is only filled while it is null, so once cached, even as "",
        /// later reads don't consult the arguments or save data again.
        /// </summary>
        [TemplateIgnoreAttribute(true)]
        public string Datacenter {
            get {
                if (((this.Federation == null) 
                            || String.IsNullOrEmpty(this.Federation.DatacenterName))) {
                    if ((this.datacenter == null)) {
                        if ((false == String.IsNullOrEmpty(GameApplication.Instance.Args.DataCenter))) {
                            this.datacenter = GameApplication.Instance.Args.DataCenter;
                        }
                        else {
                            if (((this.World.Synchronization != null) 
                                        && SaveStream.Exists("datacenter"))) {
                                this.datacenter = SaveStream.ReadAllText("datacenter");
                            }
                        }
                        if ((this.datacenter == null)) {
                            this.datacenter = "";
                        }
                    }
                    return this.datacenter;
                }
                return this.Federation.DatacenterName;
            }
        }
        
        /// <summary>
        /// A command-line environment switcher URL, when given, overrides the stored field.
        /// </summary>
        [Browsable(true)]
        public string EnvironmentSwitcher {
            get {
                return (GameApplication.Instance.Args.EnvironmentSwitcherUrl ?? this.environmentSwitcher);
            }
            private set {
                this.NotifySet(ref this.environmentSwitcher, value, "EnvironmentSwitcher");
            }
        }
        
        [TemplateIgnoreAttribute(true)]
        [Browsable(true)]
        public Ixtarex.OnlinePlatform.Federation Federation {
            get;
            set;
        }
        
        /// <summary>
        /// Requires OnCreate to have set Federation, since its ClientId is read first. An empty or
        /// matching clientId returns the main federation. Any other id reuses or creates a cached
        /// entry, and GetConfig is awaited on every call, cached or not. With retrieveDataCenter
        /// true, a new federation gets a null datacenter instead of this component's Datacenter.
        /// </summary>
        public async Task<Ixtarex.OnlinePlatform.Federation> FederationFor(string clientId, CancellationToken ct, bool retrieveDataCenter = false) {
            if (((this.Federation.ClientId == clientId) 
                        || String.IsNullOrEmpty(clientId))) {
                await this.Federation.GetConfig(ct);
                return this.Federation;
            }
            Ixtarex.OnlinePlatform.Federation fedFor = this.Federations.FirstOrDefault(((Func<Ixtarex.OnlinePlatform.Federation, bool>)((x) => (x.ClientId == clientId))));
            if ((fedFor == null)) {
                fedFor = new Ixtarex.OnlinePlatform.Federation(clientId, this.EnvironmentSwitcher, (retrieveDataCenter ? null : this.Datacenter));
                this.Federations.Add(fedFor);
            }
            await fedFor.GetConfig(ct);
            return fedFor;
        }
        
        protected override void OnCreate() {
            base.OnCreate();
            this.Federation = new Ixtarex.OnlinePlatform.Federation(GameApplication.Instance.ClientId, this.EnvironmentSwitcher, this.Datacenter);
            // Native setup starts at once only when a datacenter is already known. Otherwise it
            // waits for the DatacenterChanged handler, which runs it later.
            if ((false == String.IsNullOrEmpty(this.Datacenter))) {
                MoreAsync.FireAndForgetTask(this.InitializeNative(this.CancellationToken));
            }
            // Subscribing after the first InitializeNative call means a datacenter change that
            // fires later also triggers native initialization.
            this.Federation.DatacenterChanged += this.Federation_DatacenterChanged;
        }
        
        /// <summary>
        /// Runs without being awaited, so its result and its exceptions stay inside the task passed
        /// to FireAndForgetTask.
        /// </summary>
        private async Task InitializeNative(CancellationToken ct) {
            try {
                Configuration config = await this.Federation.WaitForConfig(ct);
                // The wait above may end after the component is gone; this check stops a cancelled
                // run from reaching native code.
                ct.ThrowIfCancellationRequested();
                // The country argument is always passed empty, and the configuration is sent as
                // its string form.
                OnlinePlatformComponent.Init_private(this.Datacenter, "", config.Config.ToString());
            }
            catch (UpgradeRequiredException ) {
            }
        }
        
        protected override void OnDestroy() {
            this.Federation.DatacenterChanged -= this.Federation_DatacenterChanged;
            base.OnDestroy();
        }
        
        /// <summary>
        /// Clients persist a non-empty new datacenter so the Datacenter fallback can read it back
        /// on a later start. Servers skip persisting. Native initialization is rerun for every
        /// change, including an empty one.
        /// </summary>
        private void Federation_DatacenterChanged(object sender, string datacenter) {
            if (((false == this.World.Synchronization.IsServer) 
                        && (false == String.IsNullOrEmpty(datacenter)))) {
                using (SaveStream save = SaveStream.OpenWrite("datacenter")) {
                    save.Write(datacenter);
                }
            }
            MoreAsync.FireAndForgetTask(this.InitializeNative(this.CancellationToken));
        }
        
        [TemplateIgnoreAttribute(true)]
        System.IntPtr INativeReference.Self {
            get {
                return this.self;
            }
        }
        
        protected event Action Disposing;
        
        /// <summary>
        /// Passing autoDestroy false hands ownership to native code and suppresses the finalizer,
        /// so its warning won't be printed for this object.
        /// </summary>
        protected void InitSelf(System.IntPtr _self, bool autoDestroy = true) {
            this.self = _self;
            this.autoDestroy = autoDestroy;
            if ((false == autoDestroy)) {
                GC.SuppressFinalize(this);
            }
        }
        
        /// <summary>
        /// The pointer is zeroed after destruction so a second call doesn't destroy the same native
        /// object twice.
        /// </summary>
        private void CloseHandle() {
            if (((self != System.IntPtr.Zero) 
                        && autoDestroy)) {
                OnlinePlatformComponent_Destruct(self);
                this.self = System.IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Dispose2(true) raises Disposing and frees the handle. Suppressing finalization
        /// afterwards keeps the finalizer's warning from printing for a disposed object.
        /// </summary>
        void IDisposable.Dispose() {
            this.Dispose2(true);
            GC.SuppressFinalize(this);
        }
        
        public void Dispose() {
            ((IDisposable)this).Dispose();
        }
        
        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Disposing subscribers run only on the
        /// explicit path, before the native handle is closed.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if ((false == this.disposed)) {
                if (disposing) {
                    Action handler = this.Disposing;
                    if ((handler != null)) {
                        handler();
                    }
                }
                this.CloseHandle();
                this.disposed = true;
            }
        }
        
        /// <summary>
        /// Only prints a warning; the finalizer does not release the native handle itself.
        /// </summary>
        ~OnlinePlatformComponent() {
            System.Console.WriteLine("WARNING: Object of type OnlinePlatformComponent was not disposed");
        }
        
        protected static void Init_private(string datacenter, string datacenterCountry, string eveConfig) {
            OnlinePlatformComponent_Init_private(datacenter, datacenterCountry, eveConfig);
        }
        
        void IFastAccess.SetFastValue(int token, int level, object value) {
            // A nonzero level means the token belongs to a base class. The level is reduced by one
            // and the call forwarded, mirroring how GetFastToken raised it on lookup.
            if ((level != 0)) {
                base.SetBaseFastValue(token, (level - 1), value);
                return;
            }
            switch (token) {
                // Token 8 is Datacenter and token 11 is INativeReference.Self. Neither has a
                // setter, so both are accepted and ignored rather than thrown on.
                case 8:
                    break;
                case 11:
                    break;
                case 1:
                    this.datacenter = ((string)(value));
                    break;
                // Token 2 writes the field without notification. Token 9 below sets the same value
                // through the property's NotifySet.
                case 2:
                    this.environmentSwitcher = ((string)(value));
                    break;
                case 3:
                    this.Federations = ((List<Federation>)(value));
                    break;
                case 4:
                    this.self = ((System.IntPtr)(value));
                    break;
                case 5:
                    this.Disposing = ((Action)(value));
                    break;
                case 6:
                    this.autoDestroy = ((bool)(value));
                    break;
                case 7:
                    this.disposed = ((bool)(value));
                    break;
                case 9:
                    this.EnvironmentSwitcher = ((string)(value));
                    break;
                case 10:
                    this.Federation = ((Federation)(value));
                    break;
                // A level-0 token not listed here throws FastAccessException; the mapped tokens
                // run from 1 to 11.
                default:
                    throw new Ixtarex.Aspects.FastAccessException(token);
            }
        }
        
        /// <summary>
        /// Synchronized on a static method locks on the type, so only one thread can build the map
        /// the first time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if ((OnlinePlatformComponent.fastTokens == null)) {
                OnlinePlatformComponent.fastTokens = new Dictionary<FastTokenKey, int>(11) {
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "datacenter"),
                        1},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "environmentSwitcher"),
                        2},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "Federations"),
                        3},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "self"),
                        4},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "Disposing"),
                        5},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "autoDestroy"),
                        6},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "disposed"),
                        7},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "Datacenter"),
                        8},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "EnvironmentSwitcher"),
                        9},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "Federation"),
                        10},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.OnlinePlatformComponent", "Ixtarex.Engine.INativeReference.Self"),
                        11}};
            }
            int retVal;
            // A miss asks the base class with level plus one, so deeper matches carry a higher
            // level. A hit stores the level in the bits from 24 up. Example: "Federation" matched
            // at level 1 returns 10 | (1 << 24), which is 16777226. SetFastValue then sees level 1
            // and passes the call down one class.
            if ((false == OnlinePlatformComponent.fastTokens.TryGetValue(fastTokenKey, out retVal))) {
                retVal = Component.GetFastToken(fastTokenKey, (level + 1));
            }
            else {
                retVal = (retVal | (level << 24));
            }
            return retVal;
        }
    }
}
namespace Ixtarex.Engine {
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ixtarex.Templates;
    using Ixtarex.Util;
    using Newtonsoft.Json;
    using Ixtarex.Aspects;
    using System.Runtime.CompilerServices;
    using Ixtarex.Engine;
    
    /// <summary>
    /// Adds Refresh as a public entry to RefreshTable and has no fast-access fields of its own.
    /// </summary>
    public class ProfilePropertyTableComponent : PropertyTableComponent, IFastAccess {
        
        private static Dictionary<FastTokenKey, int> fastTokens;
        
        public void Refresh() {
            this.RefreshTable();
        }
        
        /// <summary>
        /// The switch is empty, so a level-0 token is ignored rather than rejected.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value) {
            if ((level != 0)) {
                base.SetBaseFastValue(token, (level - 1), value);
                return;
            }
            switch (token) {
            }
        }
        
        /// <summary>
        /// With no own fields, a level-0 read returns null instead of throwing.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level) {
            if ((level != 0)) {
                return base.GetBaseFastValue(token, (level - 1));
            }
            switch (token) {
            }
            ;
            return default(object);
        }
        
        /// <summary>
        /// The map stays empty, so every key is looked up in PropertyTableComponent one level
        /// deeper.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if ((ProfilePropertyTableComponent.fastTokens == null)) {
                ProfilePropertyTableComponent.fastTokens = new Dictionary<FastTokenKey, int>(0);
            }
            int retVal;
            if ((false == ProfilePropertyTableComponent.fastTokens.TryGetValue(fastTokenKey, out retVal))) {
                retVal = PropertyTableComponent.GetFastToken(fastTokenKey, (level + 1));
            }
            else {
                retVal = (retVal | (level << 24));
            }
            return retVal;
        }
    }
    
    public class ProfileBaseComponent : UserComponentBase, IFastAccess {
        
        private static Dictionary<FastTokenKey, int> fastTokens;
        
        /// <summary>
        /// Manager is assigned before base.OnCreate so the base creation step already sees the
        /// world's profile manager.
        /// </summary>
        protected override void OnCreate() {
            this.Manager = this.World.Profile;
            base.OnCreate();
        }
        
        void IFastAccess.SetFastValue(int token, int level, object value) {
            if ((level != 0)) {
                base.SetBaseFastValue(token, (level - 1), value);
                return;
            }
            switch (token) {
            }
        }
        
        /// <summary>
        /// Base levels are forwarded; a level-0 read yields null because this class has no own
        /// tokens.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level) {
            if ((level != 0)) {
                return base.GetBaseFastValue(token, (level - 1));
            }
            switch (token) {
            }
            ;
            return default(object);
        }
        
        /// <summary>
        /// An empty map means every lookup goes to UserComponentBase with level plus one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if ((ProfileBaseComponent.fastTokens == null)) {
                ProfileBaseComponent.fastTokens = new Dictionary<FastTokenKey, int>(0);
            }
            int retVal;
            if ((false == ProfileBaseComponent.fastTokens.TryGetValue(fastTokenKey, out retVal))) {
                retVal = UserComponentBase.GetFastToken(fastTokenKey, (level + 1));
            }
            else {
                retVal = (retVal | (level << 24));
            }
            return retVal;
        }
    }
    
    [ComponentAttribute("Online Platform/Profile", false)]
    public class ProfileComponent : ProfileBaseComponent, IFastAccess {
        
        /// <summary>
        /// Both routed events bubble and are raised on the World with this component as the
        /// payload.
        /// </summary>
        public static readonly RoutedEvent<ProfileEventArgs> ProfileLoaded = new RoutedEvent<ProfileEventArgs>(RoutingStrategy.Bubble);
        
        public static readonly RoutedEvent<ProfileEventArgs> ProfileUnloaded = new RoutedEvent<ProfileEventArgs>(RoutingStrategy.Bubble);
        
        private CheatSection cheatProfileSection;
        
        private static Dictionary<FastTokenKey, int> fastTokens;
        
        /// <summary>
        /// Defaults to 5.
        /// </summary>
        public uint AutoSaveIntervalMinutes {
            get;
            set;
        } = ((uint)(5));
        
        [TemplateIgnoreAttribute(true)]
        public CheatSection CheatProfileSection {
            get {
                return this.cheatProfileSection;
            }
            set {
                this.NotifySet(ref this.cheatProfileSection, value, "CheatProfileSection");
            }
        }
        
        public int Version {
            get;
            set;
        }
        
        /// <summary>
        /// Starts true; DisableSave turns it off.
        /// </summary>
        public bool EnableSave {
            get;
            protected set;
        } = true;
        
        public void DisableSave() {
            this.EnableSave = false;
        }
        
        /// <summary>
        /// The base version does nothing; subclasses override it to reload.
        /// </summary>
        public virtual async Task ReloadProfileAsync(System.Threading.CancellationToken ct) {
        }
        
        /// <summary>
        /// Saves when enabled, or when forceSaveIfPaused is set and the server is paused. Example:
        /// EnableSave false, force true, server running means no save. The same call with the
        /// server paused saves.
        /// </summary>
        public async Task SaveProfile(System.Threading.CancellationToken ct, bool forceSaveIfPaused = false) {
            if ((this.EnableSave || (forceSaveIfPaused && this.World.Server.IsPaused))) {
                await this.DoSaveProfile(ct);
            }
        }
        
        /// <summary>
        /// The default completes at once with nothing saved; subclasses supply the real save.
        /// </summary>
        protected virtual Task DoSaveProfile(System.Threading.CancellationToken ct) {
            return Task.FromResult<bool>(true);
        }
        
        /// <summary>
        /// Handlers are attached before base.OnCreate so they are in place when the base creation
        /// runs.
        /// </summary>
        protected override void OnCreate() {
            this.Initialized += this.ProfileComponent_Initialized;
            this.Uninitialized += this.ProfileComponent_Uninitialized;
            base.OnCreate();
        }
        
        private void ProfileComponent_Uninitialized(object sender, EventArgs e) {
            this.OnProfileUnloaded();
        }
        
        private void ProfileComponent_Initialized(object sender, EventArgs e) {
            this.OnProfileLoaded();
        }
        
        /// <summary>
        /// Detaching after base.OnDestroy keeps the handlers attached while base teardown runs.
        /// </summary>
        protected override void OnDestroy() {
            base.OnDestroy();
            this.Initialized -= this.ProfileComponent_Initialized;
            this.Uninitialized -= this.ProfileComponent_Uninitialized;
        }
        
        /// <summary>
        /// Every property change on a profile also asks World synchronization to sync.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName) {
            base.OnPropertyChanged(propertyName);
            this.World.Synchronization.RequestSynchronization();
        }
        
        /// <summary>
        /// Raised through the Initialized handler and routed from the World with a new
        /// ProfileEventArgs.
        /// </summary>
        protected virtual void OnProfileLoaded() {
            this.World.RaiseEvent(ProfileLoaded, new ProfileEventArgs(this));
        }
        
        protected virtual void OnProfileUnloaded() {
            this.World.RaiseEvent(ProfileUnloaded, new ProfileEventArgs(this));
        }
        
        void IFastAccess.SetFastValue(int token, int level, object value) {
            if ((level != 0)) {
                base.SetBaseFastValue(token, (level - 1), value);
                return;
            }
            switch (token) {
                // Token 1 writes the backing field directly; token 2 assigns the same value
                // through the notifying setter.
                case 1:
                    this.cheatProfileSection = ((CheatSection)(value));
                    break;
                case 2:
                    this.CheatProfileSection = ((CheatSection)(value));
                    break;
                case 3:
                    this.AutoSaveIntervalMinutes = ((uint)(value));
                    break;
                case 4:
                    this.Version = ((int)(value));
                    break;
                case 5:
                    // Goes through the protected setter, so it can turn saving back on, which
                    // DisableSave alone cannot.
                    this.EnableSave = ((bool)(value));
                    break;
                default:
                    throw new Ixtarex.Aspects.FastAccessException(token);
            }
        }
        
        object IFastAccess.GetFastValue(int token, int level) {
            if ((level != 0)) {
                return base.GetBaseFastValue(token, (level - 1));
            }
            // Unlike the two base classes above, an unknown level-0 token throws instead of
            // returning null.
            switch (token) {
                case 1:
                    return this.cheatProfileSection;
                case 2:
                    return this.CheatProfileSection;
                case 3:
                    return this.AutoSaveIntervalMinutes;
                case 4:
                    return this.Version;
                case 5:
                    return this.EnableSave;
            }
            ;
            throw new Ixtarex.Aspects.FastAccessException(token);
        }
        
        /// <summary>
        /// Same scheme as the classes above. Example: "Version" hit at level 0 returns 4; at level
        /// 2 it returns 4 | (2 &lt;&lt; 24), which is 33554436.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level) {
            if ((ProfileComponent.fastTokens == null)) {
                ProfileComponent.fastTokens = new Dictionary<FastTokenKey, int>(5) {
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ProfileComponent", "cheatProfileSection"),
                        1},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ProfileComponent", "CheatProfileSection"),
                        2},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ProfileComponent", "AutoSaveIntervalMinutes"),
                        3},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ProfileComponent", "Version"),
                        4},
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.ProfileComponent", "EnableSave"),
                        5}};
            }
            int retVal;
            if ((false == ProfileComponent.fastTokens.TryGetValue(fastTokenKey, out retVal))) {
                // Lookups that miss here go to ProfileBaseComponent.GetFastToken, one level deeper.
                retVal = ProfileBaseComponent.GetFastToken(fastTokenKey, (level + 1));
            }
            else {
                retVal = (retVal | (level << 24));
            }
            return retVal;
        }
        
        /// <summary>
        /// Carries the profile that was loaded or unloaded to the routed event's handlers.
        /// </summary>
        public class ProfileEventArgs : RoutedEventArgs {
            
            public readonly ProfileComponent Profile;
            
            public ProfileEventArgs(ProfileComponent profile) {
                this.Profile = profile;
            }
        }
    }
}
