/*
 * Wraps a native in-game browser object behind a client-side component: the constructor builds the
 * native object and hands it static callback delegates, and every other call reaches it through
 * the stored handle. OnStart subscribes to session, ban, upgrade and language events and starts
 * background lookups of the marketing site and of the user's ads data. These feed
 * InitInGameBrowserTask, which initializes the native browser once and then pushes credentials,
 * while age and gender updates are posted to the game's synchronization context. Native callbacks
 * arrive on static methods and are forwarded through the static Instance to managed events.
 * Disposal destroys the native object once and zeroes the handle, so later calls that use
 * GetNativeSelf throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Util;
using MonoTouch;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    [Component("Online Platform/Browser", false)]
    [KeepInHeadlessMode(true)]
    public class BrowserComponent : Component, IDisposable, INativeReference
    {
        /// <summary>
        /// Managed event signatures. Unlike the native callback types below, they carry no instance
        /// number.
        /// </summary>
        public delegate void NewsRefreshedHandler(int unreadNews);

        public delegate void FacebookShareLinkHandler(string p1);

        public delegate void ModalWebViewHandler(string p1, string p2);

        public delegate void RewardReceivedHandler(string rewardType, bool delivered);

        public delegate void IgbStartedHandler();

        public delegate void IgbExitedHandler();

        public delegate void FreemiumIgpStateChangedHandler(bool onScreen);

        /// <summary>
        /// Signatures the native library calls back into. The leading int is passed by native code,
        /// and the handlers ignore it. Bools are marshaled as one byte (U1) to match the native
        /// side.
        /// </summary>
        public delegate void OnRefreshNewsCallback(int instance, int unreadNews);

        public delegate void OnFacebookShareLinkCallback(int instance, string p1);

        public delegate void OnModalWebViewCallback(int instance, string p1, string p2);

        public delegate void OnRewardCallback(int instance, string rewardType, [MarshalAs(UnmanagedType.U1)] bool delivered);

        public delegate void OnIgbStartCallback(int instance);

        public delegate void OnIgbExitCallback(int instance);

        public delegate void OnFreemiumIgpStateChangedCallback(int instance, [MarshalAs(UnmanagedType.U1)] bool onScreen);

        private const string NativeLibrary = "nativeengine";

        /// <summary>
        /// The delegates are held in static fields so they stay reachable for as long as native
        /// code may call them; a delegate handed to native code that the garbage collector reclaims
        /// would leave native code holding a dangling function pointer.
        /// </summary>
        private static OnRefreshNewsCallback OnRefreshNewsDelegate = new OnRefreshNewsCallback(OnRefreshNews);
        private static OnFacebookShareLinkCallback OnFacebookShareLinkDelegate = new OnFacebookShareLinkCallback(OnFacebookShareLink);
        private static OnModalWebViewCallback OnModalWebViewDelegate = new OnModalWebViewCallback(OnModalWebView);
        private static OnRewardCallback OnRewardDelegate = new OnRewardCallback(OnReward);
        private static OnIgbStartCallback OnIgbStartDelegate = new OnIgbStartCallback(OnIgbStart);
        private static OnIgbExitCallback OnIgbExitDelegate = new OnIgbExitCallback(OnIgbExit);
        private static OnFreemiumIgpStateChangedCallback OnFreemiumIgpStateChangedDelegate = new OnFreemiumIgpStateChangedCallback(OnFreemiumIgpStateChanged);

        /// <summary>
        /// Managed once-only guard for InitInGameBrowserTask. It is separate from
        /// IsInGameBrowserInitialized, which asks the native side.
        /// </summary>
        private bool inGameBrowserInitialized = false;

        /// <summary>
        /// Native object handle. It is set by InitSelf and reset to IntPtr.Zero by CloseHandle;
        /// GetNativeSelf treats zero as disposed.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;

        /// <summary>
        /// Makes Dispose2 run its body at most once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// When false, this component does not own the native object: CloseHandle never destroys it
        /// and the finalizer is suppressed.
        /// </summary>
        private bool autoDestroy = true;

        /// <summary>
        /// Empty until FindMarketingSite resolves a service address, and used as a cache by that
        /// method.
        /// </summary>
        public string MarketingUrl { get; private set; } = "";

        /// <summary>
        /// Fallback base URL used when neither a passed-in nor a located marketing site passes
        /// ValidateURL.
        /// </summary>
        public string DefaultMarketingUrl { get; set; } = "https://201205igp.publisher.example";

        public event NewsRefreshedHandler NewsRefreshed;

        public event FacebookShareLinkHandler FacebookShareLink;

        public event ModalWebViewHandler ModalWebView;

        public event RewardReceivedHandler RewardReceived;

        public event IgbStartedHandler IgbStarted;

        public event IgbExitedHandler IgbExited;

        public event FreemiumIgpStateChangedHandler FreemiumIgpStateChanged;

        /// <summary>
        /// Raised only from an explicit Dispose, never from the finalizer path.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// The most recently constructed component. All static native callbacks route through it,
        /// so with several instances alive only the last one constructed receives events.
        /// </summary>
        private static BrowserComponent Instance
        {
            get;
            set;
        }

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Queried from the native object on each read; nothing is cached on the managed side.
        /// </summary>
        public int NumberOfUnreadNews
        {
            get { return BrowserComponent_GetNumberOfUnreadNews(((INativeReference)this).Self); }
        }

        public bool IsInGameBrowserInitialized
        {
            get { return BrowserComponent_GetIsInGameBrowserInitialized(((INativeReference)this).Self); }
        }

        public bool IsInGameBrowserDisplayed
        {
            get { return BrowserComponent_GetIsInGameBrowserDisplayed(((INativeReference)this).Self); }
        }

        /// <summary>
        /// Native construction happens first, so Instance is only set once a handle exists.
        /// ConstructNative is virtual, so an override runs before any derived constructor body.
        /// </summary>
        public BrowserComponent()
        {
            // The instance number is always 1 here; the callbacks ignore the number native code
            // passes back.
            ConstructNative(
                1,
                OnRefreshNewsDelegate,
                OnFacebookShareLinkDelegate,
                OnModalWebViewDelegate,
                OnRewardDelegate,
                OnIgbStartDelegate,
                OnIgbExitDelegate,
                OnFreemiumIgpStateChangedDelegate
            );

            Instance = this;
        }

        /// <summary>
        /// Runs only when finalization was not suppressed, meaning Dispose was never called and
        /// InitSelf kept autoDestroy true. It logs a warning.
        /// </summary>
        ~BrowserComponent()
        {
            Console.WriteLine("WARNING: Object of type BrowserComponent was not disposed");
        }

        public override void OnStart()
        {
            base.OnStart();

            // IsServer is nullable. The comparison with false is true only when the value is known
            // and false, so an unknown value skips all client setup.
            if (World.IsServer == false)
            {
                // Stored age and gender are pushed only when local storage exists. An age of 0 or
                // less and an empty gender are treated as unset and not sent.
                if (World.LocalStorage != null)
                {
                    int age = GameApplication.Instance.Age;
                    string gender = GameApplication.Instance.Gender;

                    if (age > 0)
                    {
                        SetUserAgeThreadSafe(age);
                    }

                    if (!string.IsNullOrEmpty(gender))
                    {
                        SetUserGenderThreadSafe(gender);
                    }
                }

                // Every subscription here is removed in OnStop. Add or remove a handler in both
                // places together, or handlers will pile up across start and stop cycles.
                World.Authentication.OpenSessionSucceded += Authentication_OpenSessionSucceded;
                World.AddHandler<BannedFrom>(ClientLink.UserBanned, OnUserBanned);
                World.AddHandler<ClientLink.EventArgs>(ClientLink.UpgradeRequired, OnUpgradeRequired);

                World.Localization.LanguageChanged += Localization_LanguageChanged;

                // Both tasks use the level cancellation token and run without being awaited, so
                // their exceptions are left to FireAndForgetTask.
                MoreAsync.FireAndForgetTask(InitAdsCallbacks(World.LevelCancellationToken));
                MoreAsync.FireAndForgetTask(FindMarketingSite(World.LevelCancellationToken));
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // Mirrors the client-only check in OnStart, so the handlers are only removed where
            // they were added.
            if (World.IsServer == false)
            {
                World.Authentication.OpenSessionSucceded -= Authentication_OpenSessionSucceded;
                World.RemoveHandler<BannedFrom>(ClientLink.UserBanned, OnUserBanned);
                World.RemoveHandler<ClientLink.EventArgs>(ClientLink.UpgradeRequired, OnUpgradeRequired);

                World.Localization.LanguageChanged -= Localization_LanguageChanged;

                // Unhooks the ads PropertyChanged handler that InitAdsCallbacks may have attached.
                DeinitAdsCallback();
            }
        }
        /// <summary>
        /// Looks up the marketing service only when forced or when no URL is cached. Cancellation,
        /// upgrade-required, ban and failed-request errors are swallowed, so callers always get the
        /// current MarketingUrl, possibly empty, instead of an exception.
        /// </summary>
        public async Task<string> FindMarketingSite(CancellationToken ct, bool force = false)
        {
            try
            {
                if (force || string.IsNullOrEmpty(MarketingUrl))
                {
                    // MarketingUrl is assigned before the cancellation check. A lookup that
                    // completes just as the token is cancelled still stores its result, but skips
                    // the base URL update.
                    MarketingUrl = await World.OnlinePlatform.Federation.LocateService(OnlineService.Marketing, Federation.Protocol.HTTP, ct);
                    ct.ThrowIfCancellationRequested();

                    // A late lookup updates the native browser only if it was already initialized.
                    // Otherwise InitInGameBrowserTask passes the URL at init time.
                    if (!string.IsNullOrEmpty(MarketingUrl) && IsInGameBrowserInitialized)
                    {
                        SetBaseURL_private(MarketingUrl);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (UpgradeRequiredException) { }
            catch (UserBannedException) { }
            catch (OnlineRequestFailedException) { }

            return MarketingUrl;
        }
        private async Task InitAdsCallbacks(CancellationToken ct)
        {
            try
            {
                // Only clients and server slaves read the user's ads component.
                if (World.Synchronization.IsClient || World.Synchronization.IsServerSlave)
                {
                    if (World.CRM != null)
                    {
                        // The awaited component can be null. In that case nothing is subscribed
                        // and no age or gender is sent.
                        var ads = await World.CRM.GetUserComponentAsync<AdsComponent>(ct);
                        ct.ThrowIfCancellationRequested();

                        if (ads != null)
                        {
                            // Keeps age and gender in step with later changes. OnStop removes this
                            // handler through DeinitAdsCallback.
                            ads.PropertyChanged += Ads_PropertyChanged;

                            if (ads.Age.HasValue)
                            {
                                SetUserAgeThreadSafe(ads.Age.Value);
                            }

                            if (!string.IsNullOrEmpty(ads.Gender))
                            {
                                SetUserGenderThreadSafe(ads.Gender);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Only Birthdate and Gender changes matter. A Birthdate change forwards the derived Age,
        /// and only when it has a value. Empty genders are skipped, and other property names fall
        /// through with no effect.
        /// </summary>
        private void Ads_PropertyChanged(Component sender, string propertyName)
        {
            var ads = (AdsComponent)sender;

            switch (propertyName)
            {
                case "Birthdate" when ads.Age.HasValue:
                    SetUserAgeThreadSafe(ads.Age.Value);
                    break;
                case "Gender" when !string.IsNullOrEmpty(ads.Gender):
                    SetUserGenderThreadSafe(ads.Gender);
                    break;
            }
        }

        private void DeinitAdsCallback()
        {
            // Uses the synchronous lookup. If CRM or the component is null, there is nothing to
            // unhook.
            var ads = World.CRM?.GetUserComponent<AdsComponent>();

            if (ads != null)
            {
                ads.PropertyChanged -= Ads_PropertyChanged;
            }
        }

        /// <summary>
        /// Unlike OnStart, these handlers use GetValueOrDefault, so an unknown IsServer counts as
        /// client here. They use the component's own token rather than the level token.
        /// </summary>
        private void Authentication_OpenSessionSucceded(AuthenticationComponent sender, Session session)
        {
            if (World.IsServer.GetValueOrDefault())
            {
                return;
            }

            // Passes the opened session so InitInGameBrowserTask can read its credential list.
            MoreAsync.FireAndForgetTask(InitInGameBrowserTask(CancellationToken, session));
        }

        private void OnUserBanned(object sender, BannedFrom e)
        {
            if (World.IsServer.GetValueOrDefault())
            {
                return;
            }

            // The session is null here. isBanned makes InitInGameBrowserTask use the anonymous
            // credential instead of reading a session.
            MoreAsync.FireAndForgetTask(InitInGameBrowserTask(CancellationToken, null, true));
        }

        private void OnUpgradeRequired(object sender, EventArgs e)
        {
            if (World.IsServer.GetValueOrDefault())
            {
                return;
            }

            // Passing DefaultMarketingUrl lets InitInGameBrowserTask skip the marketing lookup,
            // since that URL is used directly when ValidateURL accepts it.
            MoreAsync.FireAndForgetTask(InitInGameBrowserTask(CancellationToken, null, true, DefaultMarketingUrl));
        }

        private void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
        {
            if (World.IsServer.GetValueOrDefault())
            {
                return;
            }

            // Forwards both the language code and its index; the native side is not told the
            // previous language.
            SetGameLanguage_private(to.LanguageCode, to.LanguageIndex);
        }

        /// <summary>
        /// Returns unless IsServer is known to be false. url must not be null, because Contains is
        /// called on it before any other check.
        /// </summary>
        public void OpenUrl(string url)
        {
            if (World.IsServer != false)
            {
                return;
            }

            // Any URL containing facebook.com also records a tracking hit, which runs without
            // being awaited.
            if (url.Contains("facebook.com"))
            {
                MoreAsync.FireAndForgetTask(World.TrackingHits.HitFacebookLink(World.CancellationToken));
            }

            if (url.Contains("youtube.com"))
            {
                try
                {
                    var parsedUrl = new Uri(url);
                    var videoId = parsedUrl.ParseQueryString()["v"];
                    if (!string.IsNullOrEmpty(videoId))
                    {
                        url = $"{parsedUrl.Scheme}://{parsedUrl.Authority}/embed/{videoId}";
                    }
                }
                catch
                {
                }
            }

            OpenURL_private(url);
        }

        public async Task OpenSurvey(string url, CancellationToken ct)
        {
            // Requests a token with the auth scope before opening the page. Cancellation after the
            // token arrives is rethrown to the caller.
            var accessToken = await World.Authentication.Session.GetAccessToken(new[] { "auth" }, true, null, ct);
            ct.ThrowIfCancellationRequested();

            // Adds its parameters with "?", so url is expected to carry no query string of its
            // own.
            OpenUrl($"{url}?fed_access_token={accessToken}&lang={World.Localization.Language.LanguageCode}&campaign=DUMMY");
        }

        /// <summary>
        /// A NotBanned type shows the plain customer care page at once. Any ban type first awaits
        /// the marketing lookup so the native browser has a base URL, then passes the enum as its
        /// int value.
        /// </summary>
        public async Task ShowCustomerCareWithBanType(CancellationToken ct, BanType banType = BanType.Total)
        {
            if (banType == BanType.NotBanned)
            {
                ShowCustomerCare();
            }
            else
            {
                await FindMarketingSite(ct);
                ct.ThrowIfCancellationRequested();

                ShowCustomerCareWithBanType((int)banType);
            }
        }

        /// <summary>
        /// Show more games from the publisher.
        /// </summary>
        public void ShowMoreGames()
        {
            var gameDefinition = GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>();
            var langIndex = World.Localization.Language.LanguageIndex;
            // Falls back to "Unknown" when the game definition has no GameDefinitionComponent or
            // no version.
            var version = gameDefinition?.Version ?? "Unknown";

            ShowMoreGames_private(version, langIndex);
        }

        /// <summary>
        /// Results are converted to ResultWithException from bool or Exception. The method returns
        /// false with no session, no marketing site or a null redirect link, and true after opening
        /// the link. Any exception from the request or from cancellation is returned rather than
        /// thrown.
        /// </summary>
        public async Task<ResultWithException> RedirectToAppStore(CancellationToken ct, string promotedGame, string ctg)
        {
            if (World.Authentication?.Session != null)
            {
                string marketingSite = await World.Browser?.FindMarketingSite(ct);
                if (string.IsNullOrEmpty(marketingSite))
                {
                    return false;
                }
                // Builds a redirect request against the marketing site. Each Add call appends one
                // parameter, here the promoted game and ctg along with device, ad-identifier and
                // user fields.
                var request = new HitsFedRequestMessage(World, marketingSite, "redir/");

                request.AddFrom();
                request.AddOperator();
                request.AddPP();
                request.AddPromotedGame(promotedGame);
                request.AddCtg(ctg);
                request.AddVersion();
                request.AddLanguage();
                request.AddCountry();
                request.AddDevice();
                request.AddFirmware();
                request.AddUniqueDeviceIdentifier();
                request.AddIdfa();
                request.AddIdfv();
                request.AddIdfaOptout();
                request.AddAge();
                request.AddGender();

                try
                {
                    string redirectLink = await request.GetRedirectLink(ct);
                    if (redirectLink == null)
                    {
                        return false;
                    }
                    // Runs inside the try, so cancellation here is returned as an exception result
                    // instead of propagating.
                    ct.ThrowIfCancellationRequested();
                    OpenUrl(redirectLink);
                }
                catch (Exception exception)
                {
                    return exception;
                }

                return true;
            }
            return false;
        }

        public void ShowGameReview()
        {
            // Both parameterless wrappers open in the external browser.
            ShowGameReview(true);
        }

        public void ShowGameUpdate()
        {
            ShowGameUpdate(true);
        }

        public void ShowPrivacyPolicy()
        {
            ShowPrivacyPolicy_private();
        }

        public void ShowTermsOfUse()
        {
            ShowTermsOfUse_private();
        }

        public void ShowEULA()
        {
            ShowEULA_private();
        }

        /// <summary>
        /// Native initialization happens once per component. Credentials are pushed on every call,
        /// so a later session, ban or upgrade event still updates them.
        /// </summary>
        private async Task InitInGameBrowserTask(CancellationToken ct, Session session, bool isBanned = false, string marketingSite = null)
        {
            if (!inGameBrowserInitialized)
            {
                // Chooses the base URL in this order: the passed-in URL if valid, then a located
                // marketing site, then DefaultMarketingUrl. For example, OnUpgradeRequired passes
                // the default, so no lookup happens. Session and ban events pass null and trigger
                // a lookup.
                if (!ValidateURL(marketingSite))
                {
                    marketingSite = await FindMarketingSite(ct);

                    if (!ValidateURL(marketingSite))
                    {
                        marketingSite = DefaultMarketingUrl;
                    }
                }
                // The five trailing parameters are always passed as empty strings.
                InitInGameBrowser_private(GameApplication.Instance.GameCode,
                                            GameApplication.Instance.Version,
                                            GameApplication.Instance.LanguageCode,
                                            GameApplication.Instance.LanguageIndex,
                                            GameApplication.Instance.ClientId,
                                            marketingSite,
                                            GameApplication.Instance.Anonymous,
                                            GameApplication.Instance.Age,
                                            "", "", "", "", "");
                // Next two statements re-set age and gender values after calling above function
                // as it unintentionally resets the values, if any.
                SetUserAgeThreadSafe(GameApplication.Instance.Age);
                SetUserGenderThreadSafe(GameApplication.Instance.Gender);
                // Set only after the native init and the age and gender re-posts, so a throw
                // before this point leaves the next call to retry initialization.
                inGameBrowserInitialized = true;
            }

            if (isBanned)
            {
                if (World.Authentication != null)
                {
                    // A banned user has no usable session, so only the anonymous credential's type
                    // name and username are sent.
                    SetCredential_private(World.Authentication.AnonymousCredential.CredentialType.ToString(), World.Authentication.AnonymousCredential.Username);
                }
            }
            else
            {
                // Requires a non-null session on this branch. Errors from the lookup are left to
                // FireAndForgetTask.
                var credentials = await session.GetCredentialList(Credential.Me, ct);
                if (ct.IsCancellationRequested)
                {
                    // A cancelled request returns without sending credentials. The browser stays
                    // initialized.
                    return;
                }

                // Each credential is sent separately as its type name and username.
                foreach (var credential in credentials)
                {
                    SetCredential_private(credential.CredentialType.ToString(), credential.Username);
                }
            }
        }

        private bool ValidateURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            else if (Regex.Matches(url, "://").Count > 1)
            {
                return false;
            }

            try
            {
                _ = new Uri(url);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private async Task<HitsFedRequestMessage> GetCommonParameterRequest(CancellationToken ct)
        {
            // Uses whatever FindMarketingSite returns, including an empty string, without checking
            // it.
            string marketingSite = await World.Browser.FindMarketingSite(ct);

            var request = new HitsFedRequestMessage(World, marketingSite, "redir/");

            // Compared with RedirectToAppStore, this parameter set has the game and client id, and
            // no promoted game, ctg or ad-tracking opt-out.
            request.AddFrom();
            request.AddOperator();
            request.AddPP();
            request.AddGame();
            request.AddVersion();
            request.AddLanguage();
            request.AddCountry();
            request.AddDevice();
            request.AddFirmware();
            request.AddClientId();
            request.AddUniqueDeviceIdentifier();
            request.AddIdfa();
            request.AddIdfv();
            request.AddAge();
            request.AddGender();

            return request;
        }

        /// <summary>
        /// Static methods marked MonoPInvokeCallback can be called from native code on
        /// ahead-of-time compiled platforms. Each forwards to Instance and does nothing if there is
        /// no instance or no subscriber.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(OnRefreshNewsCallback))]
        private static void OnRefreshNews(int instance, int unreadNews)
        {
            Instance?.NewsRefreshed?.Invoke(unreadNews);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnFacebookShareLinkCallback))]
        private static void OnFacebookShareLink(int instance, string p1)
        {
            Instance?.FacebookShareLink?.Invoke(p1);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnModalWebViewCallback))]
        private static void OnModalWebView(int instance, string p1, string p2)
        {
            Instance?.ModalWebView?.Invoke(p1, p2);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnRewardCallback))]
        private static void OnReward(int instance, string rewardType, bool delivered)
        {
            Instance?.RewardReceived?.Invoke(rewardType, delivered);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnIgbStartCallback))]
        private static void OnIgbStart(int instance)
        {
            // The mute here and the unmute in OnIgbExit use the same tag, so the pair must stay
            // matched. Sounds are muted before subscribers are told the browser started.
            VoxManager.MuteAllSounds("InGameBrowser", 0.5f);
            Instance?.IgbStarted?.Invoke();
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnIgbExitCallback))]
        private static void OnIgbExit(int instance)
        {
            VoxManager.UnmuteAllSounds("InGameBrowser", 0.5f);
            Instance?.IgbExited?.Invoke();
        }

        [MonoTouch.MonoPInvokeCallback(typeof(OnFreemiumIgpStateChangedCallback))]
        private static void OnFreemiumIgpStateChanged(int instance, bool onScreen)
        {
            Instance?.FreemiumIgpStateChanged?.Invoke(onScreen);
        }

        /// <summary>
        /// Posts the native update to the game's synchronization context instead of calling it
        /// directly, because callers include background tasks. The value is captured now and
        /// applied when the post runs. If the component was disposed by then, GetNativeSelf throws
        /// inside the posted callback.
        /// </summary>
        private void SetUserAgeThreadSafe(int userAge)
        {
            GameApplication.Instance.Context.Post(_ =>
                SetUserAge_private(userAge), null
            );
        }

        private void SetUserGenderThreadSafe(string gender)
        {
            GameApplication.Instance.Context.Post(_ =>
                SetUserGender_private(gender), null
            );
        }

        /// <summary>
        /// autoDestroy false marks the handle as not owned. Finalization is suppressed at once, and
        /// CloseHandle will never destroy it.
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
        /// Destroys only an owned, non-zero handle and then zeroes it, so a second call does
        /// nothing and later calls through GetNativeSelf report disposal.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                BrowserComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Both Dispose entry points lead here. Finalization is suppressed afterwards, so the
        /// finalizer warning never appears for a disposed component.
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
        /// The disposed flag makes repeated calls do nothing. Disposing subscribers run before the
        /// native handle is closed, so they can still use the native object.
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
        /// Virtual so a derived type can supply the native object differently. The default passes
        /// the static delegates and takes ownership of the returned handle.
        /// </summary>
        protected virtual void ConstructNative(int instanceId, OnRefreshNewsCallback refreshNewsCallback, OnFacebookShareLinkCallback facebookShareLinkCallback, OnModalWebViewCallback modalWebViewCallback, OnRewardCallback rewardCallback, OnIgbStartCallback igbStartCallback, OnIgbExitCallback igbExitCallback, OnFreemiumIgpStateChangedCallback freemiumIgpStateChangedCallback)
        {
            InitSelf(BrowserComponent_Construct(instanceId, refreshNewsCallback, facebookShareLinkCallback, modalWebViewCallback, rewardCallback, igbStartCallback, igbExitCallback, freemiumIgpStateChangedCallback), true);
        }

        /// <summary>
        /// nativeFunction only feeds the exception message. It names the extern entry that could
        /// not be called.
        /// </summary>
        private IntPtr GetNativeSelf(string nativeFunction)
        {
            var nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                throw new ObjectDisposedException("BrowserComponent", $"Failed to call {nativeFunction}. BrowserComponent is disposed.");
            }
            return nativeSelf;
        }

        /// <summary>
        /// The age passed here is re-sent afterwards by InitInGameBrowserTask.
        /// </summary>
        protected void InitInGameBrowser_private(string gameCode, string gameVersion, string gameLanguage, int gameLanguageIndex, string clientId, string baseUrl, string anonymous, int userAge, string apiKey, string domainName, string appId, string hdidfv, string xboxID)
        {
            var nativeSelf = GetNativeSelf(nameof(BrowserComponent_InitInGameBrowser_private));
            BrowserComponent_InitInGameBrowser_private(nativeSelf, gameCode, gameVersion, gameLanguage, gameLanguageIndex, clientId, baseUrl, anonymous, userAge, apiKey, domainName, appId, hdidfv, xboxID);
        }

        protected void OpenURL_private(string url)
        {
            BrowserComponent_OpenURL_private(GetNativeSelf(nameof(BrowserComponent_OpenURL_private)), url);
        }

        public void ShowCustomerCare()
        {
            BrowserComponent_ShowCustomerCare(GetNativeSelf(nameof(BrowserComponent_ShowCustomerCare)));
        }

        public void ShowCustomerCareWithBanType(int type)
        {
            BrowserComponent_ShowCustomerCareWithBanType(GetNativeSelf(nameof(BrowserComponent_ShowCustomerCareWithBanType)), type);
        }

        public void ShowNews()
        {
            BrowserComponent_ShowNews(GetNativeSelf(nameof(BrowserComponent_ShowNews)));
        }

        public void ShowForum()
        {
            BrowserComponent_ShowForum(GetNativeSelf(nameof(BrowserComponent_ShowForum)));
        }

        protected void ShowTermsOfUse_private()
        {
            BrowserComponent_ShowTermsOfUse_private(GetNativeSelf(nameof(BrowserComponent_ShowTermsOfUse_private)));
        }

        protected void ShowPrivacyPolicy_private()
        {
            BrowserComponent_ShowPrivacyPolicy_private(GetNativeSelf(nameof(BrowserComponent_ShowPrivacyPolicy_private)));
        }

        protected void ShowEULA_private()
        {
            BrowserComponent_ShowEULA_private(GetNativeSelf(nameof(BrowserComponent_ShowEULA_private)));
        }

        public void ShowFacebookShare(bool showInExternalBrowser)
        {
            BrowserComponent_ShowFacebookShare(GetNativeSelf(nameof(BrowserComponent_ShowFacebookShare)), showInExternalBrowser);
        }

        public void ShowFacebookPage(bool showInExternalBrowser)
        {
            BrowserComponent_ShowFacebookPage(GetNativeSelf(nameof(BrowserComponent_ShowFacebookPage)), showInExternalBrowser);
        }

        public void ShowGameUpdate(bool showInExternalBrowser)
        {
            BrowserComponent_ShowGameUpdate(GetNativeSelf(nameof(BrowserComponent_ShowGameUpdate)), showInExternalBrowser);
        }

        public void ShowGameReview(bool showInExternalBrowser)
        {
            BrowserComponent_ShowGameReview(GetNativeSelf(nameof(BrowserComponent_ShowGameReview)), showInExternalBrowser);
        }

        protected void ShowMoreGames_private(string version, int langIndex)
        {
            BrowserComponent_ShowMoreGames_private(GetNativeSelf(nameof(BrowserComponent_ShowMoreGames_private)), version, langIndex);
        }

        public void RefreshNews()
        {
            BrowserComponent_RefreshNews(GetNativeSelf(nameof(BrowserComponent_RefreshNews)));
        }

        public void GetFacebookShareLink(bool showInExternalBrowser)
        {
            BrowserComponent_GetFacebookShareLink(GetNativeSelf(nameof(BrowserComponent_GetFacebookShareLink)), showInExternalBrowser);
        }

        public void QuitIGB()
        {
            BrowserComponent_QuitIGB(GetNativeSelf(nameof(BrowserComponent_QuitIGB)));
        }

        /// <summary>
        /// jsonParams and the webView pointer go to native code as they are; their meaning is
        /// defined there.
        /// </summary>
        public void ShowModalWebView(string jsonParams, IntPtr webView)
        {
            BrowserComponent_ShowModalWebView(GetNativeSelf(nameof(BrowserComponent_ShowModalWebView)), jsonParams, webView);
        }

        public void CancelModalWebView()
        {
            BrowserComponent_CancelModalWebView(GetNativeSelf(nameof(BrowserComponent_CancelModalWebView)));
        }

        protected void SetGameLanguage_private(string language, int languageIndex)
        {
            BrowserComponent_SetGameLanguage_private(GetNativeSelf(nameof(BrowserComponent_SetGameLanguage_private)), language, languageIndex);
        }

        protected void SetBaseURL_private(string baseURL)
        {
            BrowserComponent_SetBaseURL_private(GetNativeSelf(nameof(BrowserComponent_SetBaseURL_private)), baseURL);
        }

        protected void SetUserAge_private(int userAge)
        {
            BrowserComponent_SetUserAge_private(GetNativeSelf(nameof(BrowserComponent_SetUserAge_private)), userAge);
        }

        protected void SetUserGender_private(string gender)
        {
            BrowserComponent_SetUserGender_private(GetNativeSelf(nameof(BrowserComponent_SetUserGender_private)), gender);
        }

        protected void SetCredential_private(string type, string id)
        {
            BrowserComponent_SetCredential_private(GetNativeSelf(nameof(BrowserComponent_SetCredential_private)), type, id);
        }

        protected void SetHelpShiftButtonState_private(bool isChatButtonActive)
        {
            BrowserComponent_SetHelpShiftButtonState_private(GetNativeSelf(nameof(BrowserComponent_SetHelpShiftButtonState_private)), isChatButtonActive);
        }

        /// <summary>
        /// All entry points come from the nativeengine library and use the cdecl convention. Every
        /// one except Construct takes the handle as its first argument.
        /// </summary>
        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_Destruct(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr BrowserComponent_Construct(int instanceId, OnRefreshNewsCallback refreshNewsCallback, OnFacebookShareLinkCallback facebookShareLinkCallback, OnModalWebViewCallback modalWebViewCallback, OnRewardCallback rewardCallback, OnIgbStartCallback igbStartCallback, OnIgbExitCallback igbExitCallback, OnFreemiumIgpStateChangedCallback freemiumIgpStateChangedCallback);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_GetNumberOfUnreadNews", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BrowserComponent_GetNumberOfUnreadNews(IntPtr self);

        /// <summary>
        /// The native bool is read as a single byte (U1), as in the callback signatures.
        /// </summary>
        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_GetIsInGameBrowserInitialized", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BrowserComponent_GetIsInGameBrowserInitialized(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_GetIsInGameBrowserDisplayed", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool BrowserComponent_GetIsInGameBrowserDisplayed(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_InitInGameBrowser_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_InitInGameBrowser_private(IntPtr self, string gameCode, string gameVersion, string gameLanguage, int gameLanguageIndex, string clientId, string baseUrl, string anonymous, int userAge, string apiKey, string domainName, string appId, string hdidfv, string xboxID);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_OpenURL_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_OpenURL_private(IntPtr self, string url);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowCustomerCare", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowCustomerCare(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowCustomerCareWithBanType", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowCustomerCareWithBanType(IntPtr self, int type);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowNews", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowNews(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowForum", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowForum(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowTermsOfUse_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowTermsOfUse_private(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowPrivacyPolicy_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowPrivacyPolicy_private(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowEULA_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowEULA_private(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowFacebookShare", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowFacebookShare(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool showInExternalBrowser);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowFacebookPage", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowFacebookPage(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool showInExternalBrowser);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowGameUpdate", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowGameUpdate(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool showInExternalBrowser);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowGameReview", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowGameReview(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool showInExternalBrowser);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowMoreGames_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowMoreGames_private(IntPtr self, string version, int langIndex);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_RefreshNews", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_RefreshNews(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_GetFacebookShareLink", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_GetFacebookShareLink(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool showInExternalBrowser);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_QuitIGB", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_QuitIGB(IntPtr self);

        /// <summary>
        /// The IntPtr is passed straight through and not owned or released by this component.
        /// </summary>
        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_ShowModalWebView", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_ShowModalWebView(IntPtr self, string jsonParams, IntPtr webView);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_CancelModalWebView", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_CancelModalWebView(IntPtr self);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetGameLanguage_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetGameLanguage_private(IntPtr self, string language, int languageIndex);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetBaseURL_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetBaseURL_private(IntPtr self, string baseURL);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetUserAge_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetUserAge_private(IntPtr self, int userAge);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetUserGender_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetUserGender_private(IntPtr self, string gender);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetCredential_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetCredential_private(IntPtr self, string type, string id);

        [DllImport(NativeLibrary, EntryPoint = "BrowserComponent_SetHelpShiftButtonState_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BrowserComponent_SetHelpShiftButtonState_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool isChatButtonActive);
    }
}
