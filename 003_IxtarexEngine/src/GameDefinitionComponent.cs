using Ixtarex.Aspects;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Used to set properties about the game
    /// </summary>
    [Component("Game Definition/Game Definition")]
    [KeepInHeadlessMode(true)]
    public unsafe class GameDefinitionComponent : Component, IDisposable, INativeReference, IFastAccess
    {
        /// <summary>
        /// Designates which Dlc package slot an app grabs from to replace binadata.
        /// </summary>
        /// <remarks>
        /// This field is used instead of the version given in the glue to find the Dlc package.
        /// 
        /// If this field is blank or empty, then the version in glue is used to find the package.
        /// </remarks>
        private string dlcSlot;

        /// <summary>
        /// Gets the game code from client ID.
        /// </summary>
        [TemplateIgnore]
        public string GameCode => Marshal.PtrToStringAnsi(GameDefinitionComponent_GetGameCode(((INativeReference)this).Self));

        /// <summary>
        /// Gets or sets the profile selector.
        /// </summary>
        public string GameProfileSelector { get; set; }

        #region ClientID
        /// <summary>
        /// Gets or sets the version from glue.
        /// </summary>
        /// <value>System.String.</value>
        [TemplateIgnore]
        public string Version
        {
            // Each read calls into the native object and marshals the returned ANSI pointer into a
            // new managed string, so repeated reads cost a native call each time.
            get => Marshal.PtrToStringAnsi(GameDefinitionComponent_GetVersion(((INativeReference)this).Self));
            set => GameDefinitionComponent_SetVersion(((INativeReference)this).Self, value);
        }

        /// <summary>
        /// Gets or sets the bundle identifier from glue.
        /// </summary>
        /// <value>The bundle identifier.</value>
        [TemplateIgnore]
        public string BundleId
        {
            get => Marshal.PtrToStringAnsi(GameDefinitionComponent_GetBundleId(((INativeReference)this).Self));
            set => GameDefinitionComponent_SetBundleId(((INativeReference)this).Self, value);
        }

        /// <summary>
        /// Gets or sets the game name from glue.
        /// </summary>
        /// <value>The game name.</value>
        public string GameName { get; set; }

        /// <summary>
        /// Gets or sets the client identifier from glue.
        /// </summary>
        /// <value>The client identifier.</value>
        [TemplateIgnore]
        public string ClientID
        {
            get => Marshal.PtrToStringAnsi(GameDefinitionComponent_GetClientID(((INativeReference)this).Self));
            set => GameDefinitionComponent_SetClientID(((INativeReference)this).Self, value);
        }

        /// <summary>
        /// Gets or sets the revision.
        /// </summary>
        /// <value>The revision.</value>
        [TemplateIgnore]
        public string Revision
        {
            get => Marshal.PtrToStringAnsi(GameDefinitionComponent_GetRevision(((INativeReference)this).Self));
            set => GameDefinitionComponent_SetRevision(((INativeReference)this).Self, value);
        }

        /// <summary>
        /// Gets or sets the product code from ClientID.
        /// </summary>
        /// <value>The style, including ones from realms, eg, 'AND', 'HD_AND', 'RB_AND'</value>
        [TemplateIgnore]
        public string ClientID_PID
        {
            // ClientID is a colon-separated list; index 0 is the first field. The indexes 0 to 4
            // used by these five properties fix the field order, so changing one index moves that
            // property onto a different field.
            get { return GetClientIDPart(0); }
            set { SetClientIDPart(0, value); }
        }

        /// <summary>
        /// Gets or sets the game code from ClientID.
        /// </summary>
        /// <value>The game code.</value>
        [TemplateIgnore]
        public string ClientID_GGI
        {
            get { return GetClientIDPart(1); }
            set { SetClientIDPart(1, value); }
        }

        /// <summary>
        /// Gets or sets the version from ClientID.
        /// </summary>
        /// <value>The version.</value>
        [TemplateIgnore]
        public string ClientID_Version
        {
            get { return GetClientIDPart(2); }
            set { SetClientIDPart(2, value); }
        }

        /// <summary>
        /// Gets or sets the platform from ClientID.
        /// </summary>
        /// <value>The platform.</value>
        [TemplateIgnore]
        public string ClientID_Platform
        {
            get { return GetClientIDPart(3); }
            set { SetClientIDPart(3, value); }
        }

        /// <summary>
        /// Gets or sets the store from ClientID.
        /// </summary>
        /// <value>The store.</value>
        [TemplateIgnore]
        public string ClientID_Store
        {
            get { return GetClientIDPart(4); }
            set { SetClientIDPart(4, value); }
        }
        #endregion

        #region Dlc Slot
        /// <summary>
        /// Gets the current version of DLC in slot.
        /// </summary>
        [TemplateIgnore]
        public string DlcSlot
        {
            // Falls back to Version when no slot was read from the glue or the slot is empty. For
            // example, slot "" and Version "1.2" gives "1.2".
            get => !string.IsNullOrEmpty(dlcSlot) ? dlcSlot : Version;
        }

        /// <summary>
        /// Gets the previous version of DLC in slot.
        /// </summary>
        [TemplateIgnore]
        public string PreviousDlcSlot { get; }
        #endregion

        #region Framerates
        /// <summary>
        /// The framerate limit
        /// </summary>
        /// <value>1.0 - 60.0.  Set to -1 for no limit.</value>
        public float FramerateLimit { get; set; }

        /// <summary>
        /// If the game has an Editor mode, this is the framerate limit when in that mode.
        /// </summary>
        /// <value>1.0 - 60.0.  Set to -1 for no limit.</value>
        public float EditorFramerateLimit { get; set; }

        /// <summary>
        /// The framerate limit when loading levels
        /// </summary>
        /// <value>1.0 - 60.0.  Set to -1 for no limit.</value>
        public float LoadingFramerateLimit { get; set; }

        /// <summary>
        /// Applies in headless mode, eg, offline simulations with no display
        /// </summary>
        /// <value>1.0 - 60.0.  Set to -1 for no limit.</value>
        public float HeadlessFramerateLimit { get; set; }

        /// <summary>
        /// The physics framerate
        /// </summary>
        /// <value>Default is 30</value>
        public float PhysicsFramerate { get; set; }

        /// <summary>
        /// Allow or disallow multithreaded physics
        /// </summary>
        public bool PhysicsMultithreaded { get; set; }

        /// <summary>
        /// Maximum number of catchup ticks Havok will allow to run in a FrameMove when running
        /// below the PhysicsFramerate
        /// </summary>
        /// <remarks>
        /// Lower numbers of frames per update mean that Havok will run to catch up only if there is
        /// a smooth interruption in the framerate.  Higher numbers of frames per update mean Havok
        /// will be calculating with a larger delta timestep that could affect determinism if your
        /// framerate is very low.
        /// 
        /// Default value is 4.
        /// </remarks>
        public int PhysicsMaxFramesPerUpdate { get; set; }

        /// <summary>
        /// Number of frames to skip rendering for every frame rendered
        /// </summary>
        public int SkipRenderFrames { get; set; }
        #endregion

        #region File System
        /// <summary>
        /// Gets or sets a value indicating whether to use obfuscated file system.
        /// </summary>
        /// <value><c>true</c> if use obfuscated file system; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// If set, the data package must have been built by ggp_platform.py with build_obfuscated or package_obfuscated
        /// </remarks>
        public bool UseObfuscatedFileSystem { get; set; }
        #endregion

        #region GameInfo
        /// <summary>
        /// If set, filename pointing to a splash screen image to show during initialization
        /// <para>
        /// Splash image dimensions must be 1.776:1. We advice screens sizes of 1280x720 pixels (HD) and 854x480 (SD). (Tolerance is ~0.01 to work with slightly cropped screens)
        /// </para>
        /// </summary>
        public string SplashScreenFilename { get; set; }

        /// <summary>
        /// The list of layers that don't exist when running headlessly.
        /// </summary>
        /// <remarks>
        /// This is so when the headless layer requests a layer, it doesn't crash if the layer
        /// doesn't exist, and instead, won't load it.  Alternative is that it loads a layer
        /// that makes no changes, and headless data should be duplicates of the original so that
        /// if the layer doesn't exist, would end up with the same data as if it had loaded it.
        /// </remarks>
        public List<string> HeadlessLayersToExclude { get; set; } = new List<string>();

        /// <summary>
        /// When running headlessly, the <see cref="LevelDeserializer"/> still attempts to load the Collada mesh when request,
        /// which takes significant time for large games.
        /// If this option is set, all Collada meshes are inhibited.
        /// </summary>
        public bool HeadlessInhibitCollada { get; set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="GameDefinitionComponent"/> class.
        /// </summary>
        public GameDefinitionComponent()
        {
            // Must run before any native-backed property is touched. ClientID, BundleId, Revision
            // and Version all dereference self, which is IntPtr.Zero until this call.
            ConstructNative();
            GameName = "Game";
            GameProfileSelector = "game";
            // NOTE: These need to match the values specified in DefaultGameDefinition.xml
            FramerateLimit = -1f;
            // Editor and main limits both start at -1, meaning no limit.
            EditorFramerateLimit = -1f;
            LoadingFramerateLimit = 20f;
            HeadlessFramerateLimit = 40f;
            PhysicsFramerate = 30f;
            PhysicsMaxFramesPerUpdate = 4;
            PhysicsMultithreaded = false;
            UseObfuscatedFileSystem = true;
            SkipRenderFrames = 2;

            // set up the game definition to be based on the glue file.
            var glue = Json.LoadObject(AssetStream.ReadAllText(PathsSettingsComponent.GlueFilePath, false));

            // Glue identity values are copied only when the native object has no ClientID yet. A
            // ClientID already held natively is kept, and so are BundleId, Revision and Version,
            // even when the glue differs.
            if (string.IsNullOrEmpty(ClientID))
            {
                // SafeGetString is used for each key, so a key missing from the glue does not stop
                // the others from being read.
                ClientID = glue.SafeGetString("clientID");
                BundleId = glue.SafeGetString("bundleID");
                Revision = glue.SafeGetString("revision");
                Version = glue.SafeGetString("version");
            }

            // "previousSlot" and "slot" are read from the glue's "dlc" entry. Without one,
            // PreviousDlcSlot stays null and DlcSlot falls back to Version.
            if (glue["dlc"] is JObject dlc)
            {
                PreviousDlcSlot = dlc.SafeGetString("previousSlot");
                dlcSlot = dlc.SafeGetString("slot");
            }
        }

        /// <summary>
        /// Returns "" rather than throwing when the ClientID has fewer fields than requested. For
        /// example, "AND:abc:1.0" with id 3 gives "".
        /// </summary>
        private string GetClientIDPart(int id)
        {
            // Split keeps empty fields, so "AND::1.0" still puts "1.0" at index 2.
            var parts = ClientID.Split(':');
            if (id >= parts.Length)
                return "";
            return parts[id];
        }

        /// <summary>
        /// Writes one field and leaves the others untouched. If the ClientID is too short, it is
        /// first padded with empty fields.
        /// </summary>
        private void SetClientIDPart(int id, string part)
        {
            var parts = ClientID.Split(':');
            // Example: "AND:abc" with id 3 and part "x" pads to four fields and produces
            // "AND:abc::x".
            if (parts.Length <= id)
            {
                // pad with empty strings up to the requested part
                parts = parts.Concat(Enumerable.Repeat<string>("", id - parts.Length + 1)).ToArray();
            }
            // A part that itself contains ':' ends up as extra fields, which shifts every later
            // field on the next read.
            parts[id] = part;
            // Writes straight back to native storage, so each Set is a full read-modify-write of
            // the whole ClientID.
            ClientID = String.Join(":", parts);
        }

        [TemplateIgnore]
        IntPtr INativeReference.Self => self;

        protected event Action Disposing;

        /// <summary>
        /// autoDestroy decides who owns the native object. When it is false, this instance never
        /// destroys it and the finalizer is suppressed, so no "not disposed" warning is printed.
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
        /// Destroys the native object only when this instance owns it. Zeroing self afterwards
        /// makes a second call a no-op.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                GameDefinitionComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Disposal runs first, then finalization is suppressed, so an explicitly disposed object
        /// never prints the finalizer warning.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(disposing: true);
            GC.SuppressFinalize(this);
        }
        public void Dispose() => ((IDisposable)this).Dispose();

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The Disposing event is raised only on
        /// the explicit path, while the native handle is closed on both paths.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disposing?.Invoke();
                }
                // Runs even when disposing is false, so the native release does not depend on the
                // event subscribers.
                CloseHandle();
                disposed = true;
            }
        }
        /// <summary>
        /// Only prints a warning. This finalizer does not call Dispose2, so the native object is
        /// released only through Dispose.
        /// </summary>
        ~GameDefinitionComponent()
        {
            Console.WriteLine("WARNING: Object of type GameDefinitionComponent was not disposed");
        }

        private bool autoDestroy = true;

        private bool disposed;

        [TemplateIgnore]
        private IntPtr self;

        private static Dictionary<FastTokenKey, int> fastTokenMap;

        #region Platform Invoke
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameDefinitionComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_Construct();
        protected virtual void ConstructNative() => InitSelf(GameDefinitionComponent_Construct());

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_GetVersion(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameDefinitionComponent_SetVersion(IntPtr self, string value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_GetRevision(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameDefinitionComponent_SetRevision(IntPtr self, string value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_GetClientID(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameDefinitionComponent_SetClientID(IntPtr self, string value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_GetBundleId(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GameDefinitionComponent_SetBundleId(IntPtr self, string value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GameDefinitionComponent_GetGameCode(IntPtr self);

        #endregion

        #region IFastAccess
        /// <summary>
        /// level says how many base classes up the member lives. At 0 the token belongs to this
        /// class; any other value is passed to the base with one level removed.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
                base.SetFastValue(token, level - 1, value);
            else switch (token)
                {
                    // An unknown token throws rather than being ignored.
                    default: throw new FastAccessException(token);
                    
                    // Sets the backing field directly, bypassing any property logic.
                    case ((int)__Tok.M0_TO.dlcSlot): this.dlcSlot = (string)value; break;

                    case ((int)__Tok.M0_TO.self): this.self = (IntPtr)value; break;
                    case ((int)__Tok.M0_TO.Disposing): this.Disposing = (Action)value; break;
                    case ((int)__Tok.M0_TO.autoDestroy): this.autoDestroy = (Boolean)value; break;
                    case ((int)__Tok.M0_TO.disposed): this.disposed = (Boolean)value; break;

                    case ((int)__Tok.M0_TO.ClientID_PID): this.ClientID_PID = (string)value; break;
                    case ((int)__Tok.M0_TO.ClientID_GGI): this.ClientID_GGI = (string)value; break;
                    case ((int)__Tok.M0_TO.ClientID_Version): this.ClientID_Version = (string)value; break;
                    case ((int)__Tok.M0_TO.ClientID_Platform): this.ClientID_Platform = (string)value; break;
                    case ((int)__Tok.M0_TO.ClientID_Store): this.ClientID_Store = (string)value; break;
                    case ((int)__Tok.M0_TO.GameName): this.GameName = (string)value; break;
                    case ((int)__Tok.M0_TO.GameProfileSelector): this.GameProfileSelector = (string)value; break;
                    // DlcSlot and PreviousDlcSlot have no setter, so writes through these tokens
                    // are accepted and dropped.
                    case ((int)__Tok.M0_TO.DlcSlot): break;
                    case ((int)__Tok.M0_TO.PreviousDlcSlot): break;
                    case ((int)__Tok.M0_TO.FramerateLimit): this.FramerateLimit = (Single)value; break;
                    case ((int)__Tok.M0_TO.EditorFramerateLimit): this.EditorFramerateLimit = (Single)value; break;
                    case ((int)__Tok.M0_TO.LoadingFramerateLimit): this.LoadingFramerateLimit = (Single)value; break;
                    case ((int)__Tok.M0_TO.HeadlessFramerateLimit): this.HeadlessFramerateLimit = (Single)value; break;
                    case ((int)__Tok.M0_TO.PhysicsFramerate): this.PhysicsFramerate = (Single)value; break;
                    case ((int)__Tok.M0_TO.PhysicsMultithreaded): this.PhysicsMultithreaded = (Boolean)value; break;
                    case ((int)__Tok.M0_TO.PhysicsMaxFramesPerUpdate): this.PhysicsMaxFramesPerUpdate = (Int32)value; break;
                    case ((int)__Tok.M0_TO.SkipRenderFrames): this.SkipRenderFrames = (Int32)value; break;
                    case ((int)__Tok.M0_TO.UseObfuscatedFileSystem): this.UseObfuscatedFileSystem = (Boolean)value; break;
                    case ((int)__Tok.M0_TO.SplashScreenFilename): this.SplashScreenFilename = (string)value; break;
                    case ((int)__Tok.M0_TO.HeadlessLayersToExclude): this.HeadlessLayersToExclude = (List<string>)value; break;
                    case ((int)__Tok.M0_TO.HeadlessInhibitCollada): this.HeadlessInhibitCollada = (Boolean)value; break;
                    // Self and GameCode are read-only here too, so their tokens are also accepted
                    // and dropped.
                    case ((int)__Tok.M0_TO.Self): break;
                    case ((int)__Tok.M0_TO.GameCode): break;
                    // These go through the native setters, so self must already be constructed.
                    case ((int)__Tok.M0_TO.Version): this.Version = (string)value; break;
                    case ((int)__Tok.M0_TO.BundleId): this.BundleId = (string)value; break;
                    case ((int)__Tok.M0_TO.ClientID): this.ClientID = (string)value; break;
                    case ((int)__Tok.M0_TO.Revision): this.Revision = (string)value; break;
                }
        }
        /// <summary>
        /// Synchronized on a static method locks on the type. That lets the lazy map below be built
        /// by one thread only.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokenMap == null)
            {
                // The capacity of 32 matches the number of entries added below.
                Dictionary<FastTokenKey, int> mp0 = new Dictionary<FastTokenKey, int>(32);
                // Keys are the assembly-qualified type name plus the member name, and must match
                // exactly what callers pass in.
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "dlcSlot")] = ((int)__Tok.M0_TO.dlcSlot);

                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "self")] = ((int)__Tok.M0_TO.self);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "Disposing")] = ((int)__Tok.M0_TO.Disposing);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "autoDestroy")] = ((int)__Tok.M0_TO.autoDestroy);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "disposed")] = ((int)__Tok.M0_TO.disposed);

                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID_PID")] = ((int)__Tok.M0_TO.ClientID_PID);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID_GGI")] = ((int)__Tok.M0_TO.ClientID_GGI);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID_Version")] = ((int)__Tok.M0_TO.ClientID_Version);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID_Platform")] = ((int)__Tok.M0_TO.ClientID_Platform);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID_Store")] = ((int)__Tok.M0_TO.ClientID_Store);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "GameName")] = ((int)__Tok.M0_TO.GameName);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "GameProfileSelector")] = ((int)__Tok.M0_TO.GameProfileSelector);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "DlcSlot")] = ((int)__Tok.M0_TO.DlcSlot);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "PreviousDlcSlot")] = ((int)__Tok.M0_TO.PreviousDlcSlot);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "FramerateLimit")] = ((int)__Tok.M0_TO.FramerateLimit);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "EditorFramerateLimit")] = ((int)__Tok.M0_TO.EditorFramerateLimit);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "LoadingFramerateLimit")] = ((int)__Tok.M0_TO.LoadingFramerateLimit);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "HeadlessFramerateLimit")] = ((int)__Tok.M0_TO.HeadlessFramerateLimit);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "PhysicsFramerate")] = ((int)__Tok.M0_TO.PhysicsFramerate);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "PhysicsMultithreaded")] = ((int)__Tok.M0_TO.PhysicsMultithreaded);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "PhysicsMaxFramesPerUpdate")] = ((int)__Tok.M0_TO.PhysicsMaxFramesPerUpdate);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "SkipRenderFrames")] = ((int)__Tok.M0_TO.SkipRenderFrames);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "UseObfuscatedFileSystem")] = ((int)__Tok.M0_TO.UseObfuscatedFileSystem);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "SplashScreenFilename")] = ((int)__Tok.M0_TO.SplashScreenFilename);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "HeadlessLayersToExclude")] = ((int)__Tok.M0_TO.HeadlessLayersToExclude);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "HeadlessInhibitCollada")] = ((int)__Tok.M0_TO.HeadlessInhibitCollada);
                // The explicitly implemented Self is keyed by its interface-qualified name, not by
                // "Self".
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "Ixtarex.Engine.INativeReference.Self")] = ((int)__Tok.M0_TO.Self);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "GameCode")] = ((int)__Tok.M0_TO.GameCode);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "Version")] = ((int)__Tok.M0_TO.Version);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "BundleId")] = ((int)__Tok.M0_TO.BundleId);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "ClientID")] = ((int)__Tok.M0_TO.ClientID);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameDefinitionComponent", "Revision")] = ((int)__Tok.M0_TO.Revision);

                fastTokenMap = mp0;
            }

            // A member not found in this class is looked up in the base with level+1. A match has
            // its level packed into bits 24 and up. For example, token 5 found at level 2 returns
            // 5 | (2 << 24).
            if (!fastTokenMap.TryGetValue(fastTokenKey, out var fastToken))
                fastToken = GetFastToken2(fastTokenKey, level + 1);
            else
                fastToken |= (level << 24);
            return fastToken;
        }
        #endregion

        /// <summary>
        /// The tokens of this class's own fast-access members, in the order its map lists them.
        /// </summary>
        static class __Tok
        {
            internal enum M0_TO
            {
                dlcSlot = 1,
                self = 2,
                Disposing = 3,
                autoDestroy = 4,
                disposed = 5,
                ClientID_PID = 6,
                ClientID_GGI = 7,
                ClientID_Version = 8,
                ClientID_Platform = 9,
                ClientID_Store = 10,
                GameName = 11,
                GameProfileSelector = 12,
                DlcSlot = 13,
                PreviousDlcSlot = 14,
                FramerateLimit = 15,
                EditorFramerateLimit = 16,
                LoadingFramerateLimit = 17,
                HeadlessFramerateLimit = 18,
                PhysicsFramerate = 19,
                PhysicsMultithreaded = 20,
                PhysicsMaxFramesPerUpdate = 21,
                SkipRenderFrames = 22,
                UseObfuscatedFileSystem = 23,
                SplashScreenFilename = 24,
                HeadlessLayersToExclude = 25,
                HeadlessInhibitCollada = 26,
                Self = 27,
                GameCode = 28,
                Version = 29,
                BundleId = 30,
                ClientID = 31,
                Revision = 32
            }
        }
    }
}
