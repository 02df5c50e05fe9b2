/*
 * Connects the native menu engine to managed code in both directions. The static constructor gives
 * native code a set of managed callbacks and keeps each one alive in a static field. Those
 * callbacks cover font parameters, render hooks, texture lookup, the loading bracket, archive push
 * and pop, hyperlinks and screen connection. The public static methods and properties pass their
 * calls straight through to native entry points. During a native loading bracket, BeginLoading
 * installs GetFile, GetFile pushes an archive for each .swf request and counts the successful
 * pushes in pushedZipCount, and EndLoading removes GetFile and pops that many archives.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Every field, method and property is static, and native code calls back into the class only
    /// through the delegates registered in the static constructor.
    /// </summary>
    public class MenuManager
    {
        #region Delegates
        /// <summary>
        /// The needsBuildOnWin parameter crosses as a one-byte boolean, so it matches a native bool
        /// of one byte.
        /// </summary>
        public delegate bool PushZip(string relativePath, [MarshalAs(UnmanagedType.I1)] bool needsBuildOnWin);
        public delegate void PopZip();

        /// <summary>
        /// nativeStruct is never read here; GetFontParams passes it unchanged to
        /// MenuConfiguratorComponent.GetFontParams.
        /// </summary>
        public delegate int GetFontParamProc(string name, int size, IntPtr nativeStruct);
        /// <summary>
        /// OnScreenConnected and OnScreenDisconnected raise these events when native code reports a
        /// screen change; if there are no subscribers, nothing happens.
        /// </summary>
        public static event Action ScreenConnected;
        public static event Action ScreenDisconnected;

        public delegate void OnGameSwfRenderProc();

        public delegate IntPtr GetTextureProc(string exportName);

        public delegate void OnHyperlink(string url);

        public delegate void OnScreenConnectedFunction();

        public delegate void OnScreenDisconnectedFunction();

        public delegate IntPtr OnGetFile(string path);

        public delegate void OnLoading();
        #endregion

        /// <summary>
        /// Each callback delegate stays in a static field for the lifetime of the type. This keeps
        /// the garbage collector from reclaiming it while native code still holds the function
        /// pointer marshalled from it.
        /// </summary>
        static PushZip pushZipDelegate = new PushZip(pushZip);
        static PopZip popZipDelegate = new PopZip(popZip);

        protected static GetFontParamProc GetFontParamsDelegate = new GetFontParamProc(GetFontParams);

        protected static OnGameSwfRenderProc GameSwfBeforeRenderDelegate = new OnGameSwfRenderProc(OnGameSwfBeforeRender);
        /// <summary>
        /// OnGameSwfBeforeRender calls this public hook before each native render; AfterRender
        /// below does the same after the render. A null hook skips the call.
        /// </summary>
        public static OnGameSwfRenderProc BeforeRender;
        protected static OnGameSwfRenderProc GameSwfAfterRenderDelegate = new OnGameSwfRenderProc(OnGameSwfAfterRender);
        public static OnGameSwfRenderProc AfterRender;
        protected static GetTextureProc GetTextureDelegate = new GetTextureProc(GetTexture);

        /// <summary>
        /// Counts the archives that GetFile pushed successfully during the current loading bracket.
        /// EndLoading pops exactly this many and brings the count back to zero.
        /// </summary>
        static int pushedZipCount = 0;
        /// <summary>
        /// Unlike the other delegates, this one is not registered in the static constructor.
        /// BeginLoading installs it and EndLoading removes it, so GetFile is reachable only while
        /// loading is in progress.
        /// </summary>
        protected static OnGetFile OnGetFileDelegate = new OnGetFile(GetFile);
        protected static OnLoading OnBeginLoadingDelegate = new OnLoading(BeginLoading);
        protected static OnLoading OnEndLoadingDelegate = new OnLoading(EndLoading);
        protected static OnHyperlink OnHyperlinkDelegate = new OnHyperlink(Hyperlink);
        protected static OnScreenConnectedFunction OnScreenConnectedDelegate = new OnScreenConnectedFunction(OnScreenConnected);
        protected static OnScreenDisconnectedFunction OnScreenDisconnectedDelegate = new OnScreenDisconnectedFunction(OnScreenDisconnected);

        /// <summary>
        /// Field initializers run before this body, so every delegate passed here already exists.
        /// Because the class has an explicit static constructor, this body runs before the first
        /// access to any static member.
        /// </summary>
        static MenuManager()
        {
            SetGetFontParamsProc(GetFontParamsDelegate);
            SetOnGameSwfRenderEventProc(GameSwfBeforeRenderDelegate, GameSwfAfterRenderDelegate);
            SetGetTextureProc(GetTextureDelegate);
            SetOnLoading(OnBeginLoadingDelegate, OnEndLoadingDelegate);
            SetPushZip(pushZipDelegate);
            SetPopZip(popZipDelegate);
            SetHyperlinkCallback(OnHyperlinkDelegate);
            SetScreenConnectionCallbacks(OnScreenConnectedDelegate, OnScreenDisconnectedDelegate);
        }

        /// <summary>
        /// Every import uses cdecl in the nativeengine library. String parameters use the default
        /// DllImport marshalling, which is ANSI.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_InitTargets(IntPtr rt1, IntPtr rt2);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_OverrideText(String id, String text);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_ClearFonts();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetHyperlinkCallback(OnHyperlink onHyperlink);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetGetFontParamsProc(GetFontParamProc getFontParamProc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetOnGameSwfRenderEventProc(OnGameSwfRenderProc onGameSwfBeforeRenderProc, OnGameSwfRenderProc onGameSwfAfterRenderProc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetOnGetFile_private(OnGetFile onGetFile);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetOnLoading(OnLoading onBeginLoading, OnLoading onEndLoading);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetGetTextureProc(GetTextureProc getTextureProc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MenuManager_GetFont(int idx);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MenuManager_GetFontCount();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_ResetMenuTexts(String tableName);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_ResetMenuTexts0();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MenuManager_GetIAPTimeLimit_private();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetPushZip(PushZip pushZipProc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetPopZip(PopZip popZipProc);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetScreenConnectionCallbacks(OnScreenConnectedFunction connected, OnScreenDisconnectedFunction disconnected);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_RiseASElementEvent(String swfName, String elementName, String eventName);
        /// <summary>
        /// Without the one-byte return marshalling, .NET would read a four-byte BOOL and could
        /// misread the native bool result.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MenuManager_IsElementActive(String swfName, String elementName);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_ExitAppAndroid();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_ShowCannotGoBack();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowNews();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowForum();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowCustomerCare(int banType);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowMoreGames();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBOpenURL();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowRating();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowPrivacyPolicy();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowGameUpdate();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_IGBShowEula();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MenuManager_GetUseLowResMenu();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetUseLowResMenu([MarshalAs(UnmanagedType.I1)] bool useLowResMenu);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MenuManager_GetGlyphTextureSize();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetGlyphTextureSize(int glyphTextureSize);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern float MenuManager_GetFontScale();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetFontScale(float fontScale);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MenuManager_GetInvertAlignmentRTL();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuManager_SetInvertAlignmentRTL([MarshalAs(UnmanagedType.I1)] bool invertAlignmentRTL);

        #region original menu functions
        /// <summary>
        /// Ahead-of-time Mono targets need this attribute to call the static method through a
        /// native function pointer. The bool returned by AssetStream.PushZip tells native code
        /// whether the archive was pushed.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(MenuManager.PushZip))]
        private static bool pushZip(String relativePath, bool needsBuildOnWin)
        {
            return AssetStream.PushZip(relativePath, needsBuildOnWin);
        }

        /// <summary>
        /// Pops from TalrolinStream, while pushZip pushes through AssetStream. Every push from
        /// native code needs a matching pop, or the archive stack keeps growing.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(MenuManager.PopZip))]
        private static void popZip()
        {
            TalrolinStream.PopZip();
        }

        /// <summary>
        /// The body is empty, but calling it accesses the type. That access makes the static
        /// constructor register every native callback if it has not already run.
        /// </summary>
        public static void WakeUp()
        {
        }

        /// <summary>
        /// Looks up the MenuConfiguratorComponent on the game definition and lets it answer. If no
        /// such component exists, it returns 0 and leaves nativeStruct untouched.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(GetFontParamProc))]
        static int GetFontParams(String name, int size, IntPtr nativeStruct)
        {
            MenuConfiguratorComponent settings = GameApplication.Instance.GameDefinition.GetComponent<MenuConfiguratorComponent>();
            if (settings != null)
            {
                return settings.GetFontParams(name, size, nativeStruct);
            }
            return 0;
        }

        /// <summary>
        /// Reads the public BeforeRender field each time it is called, so a hook assigned after
        /// registration still takes effect.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnGameSwfRenderProc))]
        static void OnGameSwfBeforeRender()
        {
            if (BeforeRender != null)
                BeforeRender();
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnGameSwfRenderProc))]
        static void OnGameSwfAfterRender()
        {
            if (AfterRender != null)
                AfterRender();
        }

        /// <summary>
        /// Returns IntPtr.Zero for every export name, so no texture is ever supplied from managed
        /// code.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(GetTextureProc))]
        static IntPtr GetTexture(string exportName)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Called by native code only between BeginLoading and EndLoading. For a path ending in
        /// ".swf" (an ordinal, case-sensitive test, so ".SWF" does not match), it pushes the
        /// archive at that path and returns just the file name. For example, "menus/main.swf"
        /// pushes "menus/main.swf" and returns "main.swf", which is then looked up inside the
        /// archive just pushed. The count goes up only when PushZip reports that the push
        /// succeeded.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnGetFile))]
        static IntPtr GetFile(string path)
        {
            if (path.EndsWith(".swf", System.StringComparison.Ordinal))
            {
                // The file name below is returned even when PushZip returns false. Only
                // pushedZipCount reflects the failed push.
                if (AssetStream.PushZip(path, true))
                    ++pushedZipCount;
                path = Path.GetFileName(path);

                return MoreMarshal.CreateNativeString(path);
            }
            // Any other path, for example "menus/bg.png", pushes nothing and passes null to
            // CreateNativeString.
            return MoreMarshal.CreateNativeString(null); ;
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnLoading))]
        internal static void BeginLoading()
        {
            // Only from this point can native code request files through GetFile. Before this
            // call, and after EndLoading, the callback is null on the native side.
            SetOnGetFile_private(OnGetFileDelegate);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnLoading))]
        internal static void EndLoading()
        {
            // The callback is cleared before popping, so no new push can happen while the count is
            // unwound.
            SetOnGetFile_private(null);
            // For example, if three .swf requests produced two successful pushes, this loop runs
            // twice and leaves the count at 0. A count of 0 skips the loop.
            while (pushedZipCount > 0)
            {
                TalrolinStream.PopZip();
                --pushedZipCount;
            }
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnHyperlink))]
        internal static void Hyperlink(string url)
        {
            // If the world has no browser, the URL is dropped without any error.
            var browser = GameApplication.Instance.World.Browser;
            if (browser != null)
                browser.OpenUrl(url);
        }

        /// <summary>
        /// Forwards a native screen-connected notification to the ScreenConnected event. If there
        /// are no subscribers, it does nothing.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnScreenConnectedFunction))]
        internal static void OnScreenConnected()
        {
            if (ScreenConnected != null)
                ScreenConnected();
        }

        /// <summary>
        /// Forwards a native screen-disconnected notification to the ScreenDisconnected event. If
        /// there are no subscribers, it does nothing.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnScreenDisconnectedFunction))]
        internal static void OnScreenDisconnected()
        {
            if (ScreenDisconnected != null)
                ScreenDisconnected();
        }

        /// <summary>
        /// Passes both pointers to native code unchanged; managed code never reads them.
        /// </summary>
        public static void InitTargets(IntPtr rt1, IntPtr rt2)
        {
            MenuManager_InitTargets(rt1, rt2);
        }

        /// <summary>
        /// Hands the id and replacement text to native code as ANSI strings.
        /// </summary>
        public static void OverrideText(String id, String text)
        {
            MenuManager_OverrideText(id, text);
        }

        public static void ClearFonts()
        {
            MenuManager_ClearFonts();
        }

        /// <summary>
        /// A delegate passed to any of the public Set methods must stay reachable from the caller
        /// for as long as native code may call it, the same way the static fields keep the default
        /// delegates alive.
        /// </summary>
        public static void SetHyperlinkCallback(OnHyperlink onHyperlink)
        {
            MenuManager_SetHyperlinkCallback(onHyperlink);
        }

        public static void SetGetFontParamsProc(GetFontParamProc getFontParamProc)
        {
            MenuManager_SetGetFontParamsProc(getFontParamProc);
        }

        public static void SetOnGameSwfRenderEventProc(OnGameSwfRenderProc onGameSwfBeforeRenderProc, OnGameSwfRenderProc onGameSwfAfterRenderProc)
        {
            MenuManager_SetOnGameSwfRenderEventProc(onGameSwfBeforeRenderProc, onGameSwfAfterRenderProc);
        }

        /// <summary>
        /// Passing null removes the native GetFile callback, which is how EndLoading closes the
        /// loading bracket.
        /// </summary>
        protected static void SetOnGetFile_private(OnGetFile onGetFile)
        {
            MenuManager_SetOnGetFile_private(onGetFile);
        }

        /// <summary>
        /// Calling this replaces the BeginLoading and EndLoading pair registered by the static
        /// constructor. If the replacement never ends loading, pushedZipCount is never unwound.
        /// </summary>
        public static void SetOnLoading(OnLoading onBeginLoading, OnLoading onEndLoading)
        {
            MenuManager_SetOnLoading(onBeginLoading, onEndLoading);
        }

        public static void SetGetTextureProc(GetTextureProc getTextureProc)
        {
            MenuManager_SetGetTextureProc(getTextureProc);
        }

        /// <summary>
        /// PtrToStringAnsi copies the native text into a managed string and leaves the native
        /// memory as it is. A null native pointer produces null.
        /// </summary>
        public static String GetFont(int idx)
        {
            return Marshal.PtrToStringAnsi(MenuManager_GetFont(idx));
        }

        /// <summary>
        /// Native code supplies the count on each call; the value is not cached.
        /// </summary>
        public static int GetFontCount()
        {
            return MenuManager_GetFontCount();
        }

        /// <summary>
        /// The two overloads map to separate native entry points: this one takes a table name, and
        /// the one without arguments calls MenuManager_ResetMenuTexts0.
        /// </summary>
        public static void ResetMenuTexts(String tableName)
        {
            MenuManager_ResetMenuTexts(tableName);
        }

        public static void ResetMenuTexts()
        {
            MenuManager_ResetMenuTexts0();
        }

        /// <summary>
        /// Returns the raw native integer; GetIAPLimitExpiration turns it into a DateTime.
        /// </summary>
        protected static int GetIAPTimeLimit_private()
        {
            return MenuManager_GetIAPTimeLimit_private();
        }

        /// <summary>
        /// Replaces the pushZip callback set in the static constructor. GetFile still pushes
        /// through AssetStream directly, whatever is registered here.
        /// </summary>
        public static void SetPushZip(PushZip pushZipProc)
        {
            MenuManager_SetPushZip(pushZipProc);
        }


        /// <summary>
        /// Replaces the popZip callback set in the static constructor, but EndLoading still pops
        /// through TalrolinStream directly.
        /// </summary>
        public static void SetPopZip(PopZip popZipProc)
        {
            MenuManager_SetPopZip(popZipProc);
        }

        /// <summary>
        /// Replaces both screen callbacks at once. The ScreenConnected and ScreenDisconnected
        /// events fire only while the default delegates are registered.
        /// </summary>
        public static void SetScreenConnectionCallbacks(OnScreenConnectedFunction connected, OnScreenDisconnectedFunction disconnected)
        {
            MenuManager_SetScreenConnectionCallbacks(connected, disconnected);
        }

        /// <summary>
        /// Sends the three names to native code as ANSI strings; nothing is returned to confirm
        /// that the event was delivered.
        /// </summary>
        public static void RiseASElementEvent(String swfName, String elementName, String eventName)
        {
            MenuManager_RiseASElementEvent(swfName, elementName, eventName);
        }

        /// <summary>
        /// The answer comes from native code as a one-byte bool.
        /// </summary>
        public static bool IsElementActive(String swfName, String elementName)
        {
            return MenuManager_IsElementActive(swfName, elementName);
        }

        /// <summary>
        /// Calls the native entry point directly and adds no managed cleanup step first.
        /// </summary>
        public static void ExitAppAndroid()
        {
            MenuManager_ExitAppAndroid();
        }

        /// <summary>
        /// Passes the call straight to native code and returns nothing.
        /// </summary>
        public static void ShowCannotGoBack()
        {
            MenuManager_ShowCannotGoBack();
        }

        public static void IGBShowNews()
        {
            MenuManager_IGBShowNews();
        }

        public static void IGBShowForum()
        {
            MenuManager_IGBShowForum();
        }

        /// <summary>
        /// banType is passed to native code unchecked, so any int value goes through.
        /// </summary>
        public static void IGBShowCustomerCare(int banType)
        {
            MenuManager_IGBShowCustomerCare(banType);
        }

        public static void IGBShowMoreGames()
        {
            MenuManager_IGBShowMoreGames();
        }

        public static void IGBOpenURL()
        {
            MenuManager_IGBOpenURL();
        }

        public static void IGBShowRating()
        {
            MenuManager_IGBShowRating();
        }

        public static void IGBShowPrivacyPolicy()
        {
            MenuManager_IGBShowPrivacyPolicy();
        }

        public static void IGBShowGameUpdate()
        {
            MenuManager_IGBShowGameUpdate();
        }

        public static void IGBShowEula()
        {
            MenuManager_IGBShowEula();
        }

        /// <summary>
        /// This property and the three after it keep no managed copy: each get and each set crosses
        /// into native code, so a read always reflects the current native value.
        /// </summary>
        public static int GlyphTextureSize
        {
            get
            {
                return MenuManager_GetGlyphTextureSize();
            }
            set
            {
                MenuManager_SetGlyphTextureSize(value);
            }
        }

        /// <summary>
        /// Both directions marshal the value as a one-byte bool.
        /// </summary>
        public static bool UseLowResMenu
        {
            get
            {
                return MenuManager_GetUseLowResMenu();
            }
            set
            {
                MenuManager_SetUseLowResMenu(value);
            }
        }

        /// <summary>
        /// The float goes to native code unchanged; no range is enforced here.
        /// </summary>
        public static float FontScale
        {
            get
            {
                return MenuManager_GetFontScale();
            }
            set
            {
                MenuManager_SetFontScale(value);
            }
        }

        /// <summary>
        /// Both directions marshal the value as a one-byte bool.
        /// </summary>
        public static bool InvertAlignmentRTL
        {
            get
            {
                return MenuManager_GetInvertAlignmentRTL();
            }
            set
            {
                MenuManager_SetInvertAlignmentRTL(value);
            }
        }

        /// <summary>
        /// Treats the native integer as whole seconds after the start of the Unix epoch and gives a
        /// DateTime of Unspecified kind. For example, 86400 gives one day after the epoch, 0 gives
        /// the epoch itself, and a negative value gives a time before it.
        /// </summary>
        public static DateTime GetIAPLimitExpiration()
        {
            return new DateTime(1970, 1, 1).AddSeconds(GetIAPTimeLimit_private());
        }

        #endregion
    }
}
