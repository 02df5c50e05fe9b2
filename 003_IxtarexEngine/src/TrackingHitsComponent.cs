/*
 * Sends tracking hits for a game client and handles push notifications that carry an igpcode. The
 * first successful session open sends a launch hit; each later app-focus gain sends a resume hit,
 * and public methods send buy-link, review, facebook, privacy-policy and terms-of-use hits. Each
 * hit first resolves a marketing URL through World.Browser and gives up quietly if there is no
 * session or the URL is empty. On Wp8, launch and resume hits are built as HitsFedRequestMessage
 * and sent through the session's Federation, and failed ones are appended to a local storage log.
 * Other platforms hand launch and resume to native functions. The class also owns a native handle
 * that is released through Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using Ixtarex.Aspects;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Component responsible for sending the Hits that are sent to Tracking DataBase and FED Server
    /// </summary>
    [KeepInHeadlessMode(true)]
    [Component("Online Platform/Business/Tracking Hits", false)]
    public class TrackingHitsComponent : Component, IDisposable, INativeReference
    {        
        public const string TrackingHitsLogCategory = "TrackingHits";
        /// <summary>
        /// Path appended to the marketing URL for Wp8 launch and resume hits; the other hits use
        /// "redir/" instead.
        /// </summary>
        public const string LoadingHitBaseUrlDirectory = "redir/iphoneloading.php";

        /// <summary>
        /// References the native object
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;

        /// <summary>
        /// Starts true and is cleared on the first session open, so that event sends the launch hit
        /// and focus gains after it send resume hits. A focus gain before any session has opened
        /// sends nothing.
        /// </summary>
        private bool isFirstTime = true;
        /// <summary>
        /// Makes Dispose2 idempotent, so the native destructor runs at most once however many times
        /// Dispose is called.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// When false, CloseHandle leaves the native object alone, so its lifetime is managed
        /// outside this instance.
        /// </summary>
        private bool autoDestroy = true;

        /// <summary>
        /// Native destructor for the handle in self; it is called only from CloseHandle.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void TrackingHitsComponent_Destruct(IntPtr self);

        #region Methods
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TrackingHitsComponent_HitLaunched(string gameCode, string gameVersion, string gameLanguage, int languageIndex, string ggi, string baseUrl);
        /// <summary>
        /// Native launch hit used on every platform except Wp8; the resolved marketing URL is
        /// passed as baseUrl.
        /// </summary>
        public static void HitLaunched(string gameCode, string gameVersion, string gameLanguage, int languageIndex, string ggi, string baseUrl) => TrackingHitsComponent_HitLaunched(gameCode, gameVersion, gameLanguage, languageIndex, ggi, baseUrl);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TrackingHitsComponent_HitResumed(string gameCode, string gameVersion, string gameLanguage, int languageIndex, string ggi, string baseUrl);
        /// <summary>
        /// Native resume hit, the non-Wp8 counterpart of HitGameResumed.
        /// </summary>
        public static void HitResumed(string gameCode, string gameVersion, string gameLanguage, int languageIndex, string ggi, string baseUrl) => TrackingHitsComponent_HitResumed(gameCode, gameVersion, gameLanguage, languageIndex, ggi, baseUrl);
        #endregion Methods

        #region Native Reference
        /// <summary>
        /// Returns IntPtr.Zero before InitSelf runs and after CloseHandle has released the handle.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only on the explicit Dispose path, before the native handle is closed, so
        /// handlers can still use it.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Must run before the handle is used. Passing autoDestroy false also suppresses the
        /// finalizer, because there is then nothing for this instance to release.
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
        /// Resets self to IntPtr.Zero after destructing, so a repeated call does nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                TrackingHitsComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Passes disposing true, so Disposing handlers run; the finalizer is then suppressed
        /// because the handle is already closed.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface implementation so that both ways of disposing
        /// share one path.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Subclasses can override this to release their own state. The disposing argument is true
        /// only when called from Dispose.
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
        /// Runs only when Dispose was not called and finalization was not suppressed. It writes a
        /// warning and does not call Dispose2.
        /// </summary>
        ~TrackingHitsComponent()
        {
            Console.WriteLine("WARNING: Object of type TrackingHitsComponent was not disposed");
        }
        #endregion Native Reference

        #region Overrides
        /// <summary>
        /// Clients only: subscribes to notifications and focus gains, then replays the
        /// notifications already held as launch notifications, which arrived before this handler
        /// was attached.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();

            //Register event notification listener if it's a client

            if (this.World.IsServer == false)
            {
                NotificationReceiver.Instance.NotificationReceived += NotificationReceiver_NotificationReceived;
                this.World.AppFocusGained += World_AppFocusGained;
                // Passes each stored launch notification through the same handler as live ones, so
                // a notification that launched the app still leads to a redirect.
                foreach (NotificationMessage _Notification in NotificationReceiver.Instance.LaunchNotifications)
                {
                    NotificationReceiver_NotificationReceived(NotificationReceiver.Instance, _Notification);
                }
            }            
        }

        /// <summary>
        /// Pairs with OnStop, so a stop followed by a start leaves exactly one session-open
        /// subscription.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            //Register to the event of Open Session if it's a client
            if (this.World.IsServer == false)
            {
                this.World.Authentication.OpenSessionSucceded += Authentication_OpenSessionSucceded;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            //Unregister to the event of Open Session if it's a client
            if (this.World.IsServer == false)
            {
                this.World.Authentication.OpenSessionSucceded -= Authentication_OpenSessionSucceded;
            }
        }

        /// <summary>
        /// Removes both handlers without the IsServer check that guarded adding them in OnCreate.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            NotificationReceiver.Instance.NotificationReceived -= NotificationReceiver_NotificationReceived;
            this.World.AppFocusGained -= World_AppFocusGained;
        }
        #endregion Overrides

        #region Events Handlers
        /// <summary>
        /// Acts only when the "type" param is "igpcode", the "igpcode" param is non-empty and the
        /// notification is Remote. Missing params default to "", so a notification without them is
        /// ignored.
        /// </summary>
        private void NotificationReceiver_NotificationReceived(object sender, NotificationMessage e)
        {
            string _Type = e.Params.Get<string>("type", "");
            string _Igpcode = e.Params.Get<string>("igpcode", "");

            if (_Type == "igpcode" && !string.IsNullOrEmpty(_Igpcode))
            {
                if (e.Type == NotificationType.Remote)
                {
                    // The redirect is started without awaiting, so the notification callback
                    // returns at once.
                    MoreAsync.FireAndForgetTask(RedirectToAppStoreFromIgp(this.World.CancellationToken, _Igpcode, e));
                }
            }
        }

        //The event called when a game resumes
        private void World_AppFocusGained()
        {
            //Only clients send this HIT
            if (this.World.IsServer == true)
                return;

            //This HIT must be not sent on first time because HIT game launched includes it
            if (!isFirstTime)
            {
                // Runs only after a session open has cleared isFirstTime, because the launch hit
                // already covers the first start.
                MoreAsync.FireAndForgetTask(HitGameResumed(this.World.CancellationToken));
            }
        }

        /// <summary>
        /// Each session open refreshes the credentials in GameApplication, but only the first one
        /// sends the launch hit.
        /// </summary>
        private void Authentication_OpenSessionSucceded(AuthenticationComponent sender, OnlinePlatform.Session session)
        {
            //Only clients send this HIT
            if (this.World.IsServer == true)
                return;

            //Update the credentials from GameApplication
            MoreAsync.FireAndForgetTask(UpdateCredentials(sender, session));

            //This HIT must be sent only on first time
            if (isFirstTime)
            {
                // Cleared before the hit is started, so a later session open in the same run sends
                // no second launch hit, even if this one fails.
                isFirstTime = false;
                MoreAsync.FireAndForgetTask(HitGameLaunched(this.World.CancellationToken));
            }
        }

        #endregion Events Handlers
        
        #region HIT Methods

        /// <summary>
        /// Returns without sending when there is no session, no browser, or the marketing URL
        /// resolves to null or empty.
        /// </summary>
        public async Task HitGameLaunched(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null || this.World.Browser == null)
                return;
                                                
            string marketingUrl = await this.World.Browser.FindMarketingSite(ct);
            
            if (String.IsNullOrEmpty(marketingUrl))
                return;

            // Only Wp8 builds the request in managed code; every other platform delegates to the
            // native launch hit.
            if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Wp8)
            {
                HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, LoadingHitBaseUrlDirectory);
                _Message.AddGame();
                _Message.AddCountry();
                _Message.AddLanguage();
                _Message.AddIgpVersion();
                _Message.AddDevice();
                _Message.AddFirmware();
                _Message.AddUniqueDeviceIdentifier();
                _Message.AddInstallDate();
                _Message.AddGVersion();
                _Message.AddJailBroken();
                _Message.AddDeviceDate();
                _Message.AddIdfa();
                _Message.AddIdfv();
                _Message.AddIdfaOptout();
                
                // StartHitRequest returns null on cancellation, on an online request error or when
                // the session is gone.
                HttpResponseMessage _Response = await StartHitRequest(_Message, ct);

                // A null response counts as a failure, so the launch is logged as offline with a
                // "#" suffix.
                SaveOfflineLaunchResume(_Response?.IsSuccessStatusCode ?? false, true);
            }
            else
            {
                HitLaunched(GameApplication.Instance.GameCode, GameApplication.Instance.Version, GameApplication.Instance.LanguageCode, GameApplication.Instance.LanguageIndex, GameApplication.Instance.GGI, marketingUrl); 
            }
        }

        /// <summary>
        /// Same guards and platform split as HitGameLaunched, but the Wp8 message also carries the
        /// resume marker and the offline log.
        /// </summary>
        public async Task HitGameResumed(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null || this.World.Browser == null)              
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);

            if (String.IsNullOrEmpty(marketingUrl))
                return;

            if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Wp8)
            {
                HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, LoadingHitBaseUrlDirectory);
                _Message.AddGame();
                _Message.AddCountry();
                _Message.AddLanguage();
                _Message.AddIgpVersion();
                _Message.AddDevice();
                _Message.AddFirmware();
                _Message.AddUniqueDeviceIdentifier();
                _Message.AddInstallDate();
                _Message.AddGVersion();
                _Message.AddJailBroken();
                _Message.AddDeviceDate();
                _Message.AddIdfa();
                _Message.AddIdfv();
                _Message.AddIdfaOptout();
                // AddResume and AddOfflineLaunches are what separate this request from the launch
                // request built above.
                _Message.AddResume();
                _Message.AddOfflineLaunches();

                HttpResponseMessage _Response = await StartHitRequest(_Message, ct);
                
                // Passing false for wasLaunch means a success clears the offline log, and a
                // failure appends an entry ending in "F#".
                SaveOfflineLaunchResume(_Response?.IsSuccessStatusCode ?? false, false);
            }
            else
            {
                HitResumed(GameApplication.Instance.GameCode, GameApplication.Instance.Version, GameApplication.Instance.LanguageCode, GameApplication.Instance.LanguageIndex, GameApplication.Instance.GGI, marketingUrl);
            }
        }
        
        /// <summary>
        /// Sends the buy-link hit. Unlike the launch and resume hits, it does not check
        /// World.Browser for null before using it.
        /// </summary>
        public async Task HitIgpBuyLink(CancellationToken ct, string promotedGame = "", string ctg = "")
        {
            if (this.World.Authentication?.Session == null)             
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);

            if (String.IsNullOrEmpty(marketingUrl))
                return;
            

            HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, "redir/");
            _Message.AddOperator();
            _Message.AddPP();
            _Message.AddPromotedGame(promotedGame);
            _Message.AddVersion();
            _Message.AddLanguage();
            _Message.AddCountry();
            _Message.AddDevice();
            _Message.AddClientId();
            _Message.AddFirmware();
            _Message.AddUniqueDeviceIdentifier();
            // An empty ctg falls back to GameApplication.Instance.Game. For example,
            // HitIgpBuyLink(ct, "X") sends ctg equal to the game, while HitIgpBuyLink(ct, "X",
            // "menu") sends "menu".
            _Message.AddCtg(String.IsNullOrEmpty(ctg) ? GameApplication.Instance.Game : ctg);
            _Message.AddIdfa();
            _Message.AddIdfv();
            _Message.AddAge();
            _Message.AddGender();
        
            // The request is not awaited, so the returned Task completes once sending has started,
            // and the response is ignored.
            MoreAsync.FireAndForgetTask(StartHitRequest(_Message, ct));
        }

        /// <summary>
        /// The review hit identifies itself with AddType("review") and sends the game's own Game
        /// value as ctg.
        /// </summary>
        public async Task HitReview(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null)             
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);

            if (String.IsNullOrEmpty(marketingUrl))
                return;
            

            HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, "redir/");
            _Message.AddFrom();
            _Message.AddOperator();
            _Message.AddPP();
            _Message.AddType("review");
            _Message.AddGame();
            _Message.AddVersion();
            _Message.AddLanguage();
            _Message.AddCountry();
            _Message.AddDevice();
            _Message.AddFirmware();
            _Message.AddUniqueDeviceIdentifier();
            _Message.AddCtg(GameApplication.Instance.Game);
            _Message.AddIdfa();
            _Message.AddIdfv();
            _Message.AddAge();
            _Message.AddGender();
        
            MoreAsync.FireAndForgetTask(StartHitRequest(_Message, ct));
        }
        
        /// <summary>
        /// The facebook hit sends the game as the promoted game and carries no ctg, idfa or idfv.
        /// </summary>
        public async Task HitFacebookLink(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null)             
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);

            if (String.IsNullOrEmpty(marketingUrl))
                return;


            HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, "redir/");
            _Message.AddFrom();
            _Message.AddOperator();
            _Message.AddType("facebook");
            _Message.AddPromotedGame(GameApplication.Instance.Game);
            _Message.AddGameVersion();
            _Message.AddLanguage();
            _Message.AddCountry();
            _Message.AddDevice();
            _Message.AddFirmware();
            _Message.AddAge();
            // Android also gets its own OS and device identifier parameters; other platforms send
            // only the shared set.
            if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Android)
            {
                _Message.AddAndroidOS();
                _Message.AddAndroidUDID();
                _Message.AddAndroidHDIDFV();
                _Message.AddAndroidUID();
            }

            MoreAsync.FireAndForgetTask(StartHitRequest(_Message, ct));
        }

        /// <summary>
        /// The privacy-policy hit uses the same parameter set as HitTermsOfUse; the two differ only
        /// in which method the caller invokes.
        /// </summary>
        public async Task HitPrivacyPolicy(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null)             
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);

            if (String.IsNullOrEmpty(marketingUrl))
                return;


            HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, "redir/");
            _Message.AddFrom();
            _Message.AddOperator();
            _Message.AddVersion();
            _Message.AddLanguage();
            _Message.AddCountry();
            _Message.AddDevice();
            _Message.AddFirmware();
            _Message.AddUniqueDeviceIdentifier();
            _Message.AddCtg(GameApplication.Instance.Game);
            _Message.AddIdfa();
            _Message.AddIdfv();

            MoreAsync.FireAndForgetTask(StartHitRequest(_Message, ct));
        }
        
        /// <summary>
        /// Builds the same message as HitPrivacyPolicy.
        /// </summary>
        public async Task HitTermsOfUse(CancellationToken ct)
        {
            if (this.World.Authentication?.Session == null)             
                return;

            var marketingUrl = await this.World.Browser.FindMarketingSite(ct);
            
            if (String.IsNullOrEmpty(marketingUrl))
                return;


            HitsFedRequestMessage _Message = new HitsFedRequestMessage(World, marketingUrl, "redir/");
            _Message.AddFrom();
            _Message.AddOperator();
            _Message.AddVersion();
            _Message.AddLanguage();
            _Message.AddCountry();
            _Message.AddDevice();
            _Message.AddFirmware();
            _Message.AddUniqueDeviceIdentifier();
            _Message.AddCtg(GameApplication.Instance.Game);
            _Message.AddIdfa();
            _Message.AddIdfv();

            MoreAsync.FireAndForgetTask(StartHitRequest(_Message, ct));
        }

        /// <summary>
        /// Returns the federation response, or null when there is no session, the operation is
        /// cancelled, or the exception implements IOnlineRequestException. Any other exception is
        /// rethrown to the caller.
        /// </summary>
        public async Task<HttpResponseMessage> StartHitRequest(HitsFedRequestMessage request, CancellationToken ct)
        {
            try
            {
                if (this.World.Authentication.Session == null)
                    return null;

                return await this.World.Authentication.Session.Federation.SendRequest(request,ct);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception e)
            {
                if (e is IOnlineRequestException)
                {
                    return null;
                }

                // A bare throw keeps the original stack trace of the unexpected exception.
                throw;
            }
        }

        /// <summary>
        /// Updates the credentials in Game Application, so when other components request them, they are already updated.
        /// </summary>
        private async Task UpdateCredentials(AuthenticationComponent sender, OnlinePlatform.Session session)
        {
            // Fetches the current user's credential list through the session, using the world
            // token rather than a per-call token.
            IReadOnlyList<OnlinePlatform.Credential> _CredentialList = await session.GetCredentialList(OnlinePlatform.Credential.Me, this.World.CancellationToken);

            // Stops before writing anything if the world was cancelled while the list was loading.
            if (this.World.CancellationToken.IsCancellationRequested)
                return;

            // Each known credential type overwrites its GameApplication property, so with
            // duplicates of one type the last in the list wins. Types not listed in the switch are
            // skipped.
            foreach (OnlinePlatform.Credential _Credential in _CredentialList)
            {
                switch (_Credential.CredentialType)
                {
                    case OnlinePlatform.CredentialType.facebook:
                        GameApplication.Instance.Facebook = _Credential;
                        break;
                    case OnlinePlatform.CredentialType.gamecenter:
                        GameApplication.Instance.GameCenter = _Credential;
                        break;
                    case OnlinePlatform.CredentialType.gllive:
                        GameApplication.Instance.GLLive = _Credential;
                        break;
                    case OnlinePlatform.CredentialType.gameapi:
                        GameApplication.Instance.GameApi = _Credential;
                        break;
                    case OnlinePlatform.CredentialType.gamecircle:
                        GameApplication.Instance.GameCircle = _Credential;
                        break;
                    case OnlinePlatform.CredentialType.msnlive:
                        GameApplication.Instance.Msn = _Credential;
                        break;
                }
            }            
        }

        /// <summary>
        /// Redirect to AppStore based on some parameters (igpcode, if it is launched from IGP or no)
        /// It does not check the network connection, if there is no, it will probably put the application in background and the redirection will appear when re open the app
        /// </summary>
        /// <param name="igpcode">Igp Code Passed in Push Notification Params</param>
        /// <param name="e">Notification Callback with all notification information (isAppLaunchedFromNotification, isInBackground)</param>
        private async Task RedirectToAppStoreFromIgp(CancellationToken ct, string igpcode, NotificationMessage e)
        {
            if (this.World.Browser == null)
                return;

            // Launched from the notification or in background gives ctg "PUSH_R" and an immediate
            // redirect. A notification received in the foreground gives "PUSH" and leaves the
            // decision to ShouldRedirectToAppStore.
            string _CTG = e.WasAppLaunchedFromNotification || e.WasInBackground ? "PUSH_R" : "PUSH";
            bool _CanRedirect = e.WasAppLaunchedFromNotification || e.WasInBackground;

            if (!_CanRedirect)
            {
                _CanRedirect = await ShouldRedirectToAppStore(ct, e);
            }

            if (_CanRedirect)
            {
                // A false result from the browser redirect is handed to OnRedirectFailed.
                var result = await this.World.Browser.RedirectToAppStore(World.CancellationToken, igpcode, _CTG);
                if (!result)
                {
                    OnRedirectFailed(result);
                }
            }
        }

        /// <summary>
        /// Empty hook that subclasses can override to react to a failed redirect.
        /// </summary>
        protected virtual void OnRedirectFailed(ResultWithException result)
        {
        }

        /// <summary>
        /// By default a notification received in the foreground never redirects; subclasses
        /// override this to allow it.
        /// </summary>
        protected virtual async Task<bool> ShouldRedirectToAppStore(CancellationToken ct, NotificationMessage notification)
        {
            return await Task.FromResult(false);
        }

        #endregion HIT Methods

        /// <summary>
        /// Keeps a log of failed hits under "hitOfflineDateS": each entry is a local "yyyy-MM-dd
        /// HH:mm:ss" timestamp followed by "#" for a launch or "F#" for a resume. After a failed
        /// launch then a failed resume, the string holds two entries ending "#" and "F#".
        /// </summary>
        private void SaveOfflineLaunchResume(bool wasRequestSuccess, bool wasLaunch)
        {
            // Without a LocalStorageComponent on the same object, nothing is logged or saved.
            LocalStorageComponent localStorage = this.GetComponent<LocalStorageComponent>();
            if (localStorage == null)
            {
                return;
            }
            
            // A successful launch leaves the log unchanged, since only the resume message reports
            // it.
            if (wasRequestSuccess)
            {
                // A successful resume hit clears the whole offline log. The resume
                // message adds the offline launches before it is sent, so a success means they
                // have been reported.
                if (!wasLaunch)
                    localStorage.Set("hitOfflineDateS", "");
            }
            else
            {
                // Reads the existing log, defaulting to "" when none has been stored yet, then
                // appends to it.
                string dateString = localStorage.Get<string>("hitOfflineDateS", "");
                dateString += DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (wasLaunch ? "#" : "F#");
                localStorage.Set("hitOfflineDateS", dateString);
            }

            // Saves whenever storage exists, including after a successful launch that changed
            // nothing.
            localStorage.Save();
        }
    }
}
