/*
 * Bridges CRM popup campaigns to a native popup view. On the server, the component subscribes to
 * the user's CRMComponent pointcut triggers and lets a popup action through only while the
 * fullscreen slot is free. It forwards that action to the client through HandleActionOnClient. On
 * the local player's client, it owns a native object created in the constructor, pumps that object
 * every update, fetches an access token and asks the native object to show the popup. The native
 * side reports back through static callbacks keyed by an instance id. Closing or declining a popup
 * frees the slot again through SetCanShowFullscreen(true).
 */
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

namespace Ixtarex.Engine
{
    [Component("Online Platform/Business/PopUps", false)]
    public class PopUpsComponent : CrmBaseComponent, IDisposable, INativeReference, IFastAccess
    {
        /// <summary>
        /// Each callback's bool argument is marshalled as a one-byte value. Each callback
        /// identifies its component by the id that was given to PopUpsComponent_Construct.
        /// </summary>
        public delegate void OnPopupClosedCallback(int instance, [MarshalAs(UnmanagedType.U1)] bool animated);
        public delegate void OnPopupRedirectionCallback(int instance, string redirection);
        public delegate void OnPopupShownCallback(int instance, [MarshalAs(UnmanagedType.U1)] bool animated);
        public delegate void OnPopupWillNotShowCallback(int instance);
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_Destruct(IntPtr self);

        /// <summary>
        /// Creates the native object and registers the four callbacks. InitSelf stores the returned
        /// handle, and CloseHandle releases it through PopUpsComponent_Destruct.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PopUpsComponent_Construct(int instanceId,
                                                       PopUpsComponent.OnPopupRedirectionCallback redirectionCallback,
                                                       PopUpsComponent.OnPopupShownCallback shownCallback,
                                                       PopUpsComponent.OnPopupClosedCallback closedCallback,
                                                       PopUpsComponent.OnPopupWillNotShowCallback willNotShowCallback);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_Init_private(IntPtr self, string language);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_Update_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_ShowPopup_private(IntPtr self, string popupId, string json, string accessToken);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_SetLanguage_private(IntPtr self, string language);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PopUpsComponent_HidePopup(IntPtr self);

        /// <summary>
        /// Key under which this instance is registered in instances; the native callbacks pass it
        /// back to find this component.
        /// </summary>
        int selfId;

        [TemplateIgnore(true)]
        IntPtr self;
        
        /// <summary>
        /// Gate used by CRMComponent_PointcutActionTriggered. That handler clears the flag when it
        /// handles a popup action, and SetCanShowFullscreen(true) sets it again.
        /// </summary>
        bool canShowFullscreen = true;

        /// <summary>
        /// When false, the handle is not owned: CloseHandle leaves it alone, and InitSelf
        /// suppresses the finalizer.
        /// </summary>
        bool autoDestroy = true;

        bool disposed;

        static Dictionary<FastTokenKey, int> fastAccessTokens;

        /// <summary>
        /// Registry from instance id to component. AssignId fills it and UnassignId empties it in
        /// OnDestroy, so the static native callbacks can resolve only ids that are still present
        /// here.
        /// </summary>
        static Dictionary<int, PopUpsComponent> instances = new Dictionary<int, PopUpsComponent>();

        /// <summary>
        /// Last id handed out. Ids start at 1 and are not reused.
        /// </summary>
        static int currentId;

        public event EventHandler PopupWillNotShow;

        public event EventHandler<bool> PopupShown;

        public event EventHandler<bool> PopupClosed;

        public event EventHandler<string> PopupRedirection;

        public PopUpsComponent()
        {
            // The id is registered before the native object is built, because the id is what the
            // native side hands back to the callbacks.
            AssignId();
            ConstructNative(selfId, OnPopupRedirectionDelegate, OnPopupShownDelegate, OnPopupClosedDelegate,
                            OnPopupWillNotShowDelegate);
        }

        /// <summary>
        /// These static fields keep the delegates reachable while the type is loaded, so the
        /// garbage collector cannot reclaim delegates that native code still holds.
        /// </summary>
        static OnPopupRedirectionCallback OnPopupRedirectionDelegate = OnPopupRedirection;
        static OnPopupClosedCallback OnPopupClosedDelegate = OnPopupClosed;
        static OnPopupShownCallback OnPopupShownDelegate = OnPopupShown;
        static OnPopupWillNotShowCallback OnPopupWillNotShowDelegate = OnPopupWillNotShow;

        void AssignId()
        {
            this.selfId = ++currentId;
            instances[this.selfId] = this;
        }

        void UnassignId()
        {
            instances.Remove(this.selfId);
        }

        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        void SetCanShowFullscreen(bool value)
        {
            // When CheckAndInvoke returns true, the body is skipped; the flag is assigned only on
            // the path where it returns false.
            if (this.RemoteCall().CheckAndInvoke(value))
                return;

            canShowFullscreen = value;                
        }

        protected override void Init()
        {
            // Only the local player's component drives the native popup. It initialises the native
            // object with the current language and frees the fullscreen slot when a popup closes
            // or declines to show.
            if (this.BelongsToLocalPlayer)
            {
                Init_private(GameApplication.Instance.LanguageCode);
                PopupClosed += PopUpsComponent_PopupClosed;
                PopupWillNotShow += PopUpsComponent_PopupWillNotShow;
                World.Localization.LanguageChanged += Localization_LanguageChanged;
            }
            base.Init();
        }

        protected override async Task InitAsync(CancellationToken ct)
        {
            // A cancellation anywhere in this block is swallowed, so a cancelled start skips
            // base.InitAsync without raising an error.
            try
            {
                //server holds a CRMComponent
                if (SceneExtentions.IsServer(World) && World.CRM != null)
                {
                    // Looks up the CRMComponent of this component's FedId through World.CRM and
                    // listens to its pointcut triggers.
                    CRMComponent crm = await World.CRM.GetUserComponentAsync<CRMComponent>(FedId, ct);
                    ct.ThrowIfCancellationRequested();
                    if (crm != null)
                    {
                        crm.PointcutActionTriggered += CRMComponent_PointcutActionTriggered;
                    }
                }

                await base.InitAsync(ct);
            }
            catch (OperationCanceledException)
            {
            }
        }

        void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
        {
            this.SetLanguage_private(to.LanguageCode);
        }

        void PopUpsComponent_PopupWillNotShow(object sender, EventArgs e)
        {
            SetCanShowFullscreen(true);
        }
        
        void PopUpsComponent_PopupClosed(object sender, bool e)
        {
            SetCanShowFullscreen(true);
        }
        
        public override void OnStop()
        {
            // Undoes the subscriptions made in InitAsync on the server and in Init on the local
            // client. On the server side, the CRMComponent is found with GetComponent.
            base.OnStop();
            if (SceneExtentions.IsServer(World))
            {
                CRMComponent crm = GetComponent<CRMComponent>();
                if (crm != null)
                {
                    crm.PointcutActionTriggered -= CRMComponent_PointcutActionTriggered;
                }
            }
            else if (BelongsToLocalPlayer)
            {
                PopupClosed -= PopUpsComponent_PopupClosed;
                PopupWillNotShow -= PopUpsComponent_PopupWillNotShow;
                World.Localization.LanguageChanged -= Localization_LanguageChanged;
            }
        }

        protected override void OnDestroy()
        {
            // After this call, native callbacks carrying this id no longer find a component in
            // instances.
            UnassignId();
            base.OnDestroy();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            
            // Only clients pump the native object. Update_private throws ObjectDisposedException
            // once the handle has been closed.
            if (!SceneExtentions.IsServer(World))
            {
                Update_private();
            }
        }

        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        void HandleActionOnClient(string location, CRMComponent.TriggeredAction triggeredAction)
        {
            if (this.RemoteCall().CheckAndInvoke(location, triggeredAction))
                return;
            
            Console.WriteLine("Handling popup action on client");

            PointCutAction action = triggeredAction.Action;
            // Each condition is formatted as "LValueName Op RValueStr". For example, the
            // conditions level >= 5 and coins < 100 give pointcut_arguments "level >= 5, coins <
            // 100".
            var conditions = triggeredAction.Condition.Conditions.Select(
                x => string.Format("{0} {1} {2}", x.LValueName, x.Op, x.RValueStr)
            ); 
            
            // This payload becomes the JSON string passed to the native ShowPopup call;
            // crm_action_type is always 0 here.
            JObject data = new JObject
            {
                ["campaign_id"] = action.Id,
                ["pointcut_arguments"] = string.Join(", ", conditions),
                ["pointcut_id"] = location,
                ["popup_id"] = action.PopupId,
                ["priority"] = triggeredAction.Action.Priority,
                ["offline"] = triggeredAction.Action.Offline,
                ["crm_action_type"] = 0
            };
            
            // The access token is fetched asynchronously, so showing the popup runs detached under
            // the component's cancellation token.
            MoreAsync.FireAndForgetTask(ShowPopupOnClient(action, data, CancellationToken));
        }

        async Task ShowPopupOnClient(PointCutAction action, JObject value, CancellationToken ct)
        {
            try
            {
                // Scoped access token passed to the native popup. A failed token request drops this
                // popup, reported as not shown so the server frees its fullscreen slot.
                string token =
                    await World.Authentication.Session.GetAccessToken(new[] {"auth"}, ct: ct);
                // A cancellation after the token arrives raises OperationCanceledException, which
                // this method does not catch. The popup is then not shown and no event is raised.
                ct.ThrowIfCancellationRequested();
                this.ShowPopup_private(action.PopupId, value.ToString(), token);
            }
            catch (OnlineRequestFailedException)
            {
                // Follows the same handler chain as a native will-not-show callback.
                PopupWillNotShow?.Invoke(this, EventArgs.Empty);
            }
        }

        void CRMComponent_PointcutActionTriggered(object sender, CRMComponent.PointcutActionTriggeredArgs args)
        {
            // Only actions of type "popup" are considered. Example: with the slot free and three
            // popup actions, the first is sent to the client and the flag is cleared, so the
            // second and third are marked unhandled.
            foreach (
                var action in args.Actions.Where(
                    x => x.Action.Type == "popup"
                ))
            {
                if (!canShowFullscreen)
                {
                    action.Handled = false; // one popup at a time
                }
                else
                {
                    HandleActionOnClient(args.Pointcut.Location, action);
                }

                // The flag is cleared after every popup action, rejected ones included, so the
                // slot stays taken until the client frees it.
                canShowFullscreen = false;
            }
        }

        /// <summary>
        /// Native entry point. MonoPInvokeCallback marks it for reverse P/Invoke under
        /// ahead-of-time compilation. Each of these callbacks finds its component through the
        /// instances indexer, which throws KeyNotFoundException for an unregistered id, and then
        /// raises the matching event.
        /// </summary>
        [MonoPInvokeCallback(typeof(PopUpsComponent.OnPopupRedirectionCallback))]
        static void OnPopupRedirection(int instanceId, string redirection)
        {
            Console.WriteLine(String.Format("OnPopupRedirection : {0}", redirection));
            PopUpsComponent instance = instances[instanceId];
            instance.PopupRedirection?.Invoke(instance, redirection);
        }

        [MonoPInvokeCallback(typeof(PopUpsComponent.OnPopupClosedCallback))]
        static void OnPopupClosed(int instanceId, bool animated)
        {
            Console.WriteLine(String.Format("OnPopupClosed : {0}", animated));
            PopUpsComponent instance = instances[instanceId];
            instance.PopupClosed?.Invoke(instance, animated);
        }

        [MonoPInvokeCallback(typeof(PopUpsComponent.OnPopupShownCallback))]
        static void OnPopupShown(int instanceId, bool animated)
        {
            Console.WriteLine(String.Format("OnPopupShown : {0}", animated));
            PopUpsComponent instance = instances[instanceId];
            instance.PopupShown?.Invoke(instance, animated);
        }

        [MonoPInvokeCallback(typeof(PopUpsComponent.OnPopupWillNotShowCallback))]
        static void OnPopupWillNotShow(int instanceId)
        {
            Console.WriteLine(String.Format("OnPopupWillNotShow"));
            PopUpsComponent instance = instances[instanceId];
            instance.PopupWillNotShow?.Invoke(instance, new EventArgs());
        }

        /// <summary>
        /// Native handle, which becomes IntPtr.Zero once CloseHandle has destroyed it. The wrappers
        /// below treat a zero handle as disposed.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get
            {
                return this.self;
            }
        }

        protected event Action Disposing;

        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            this.self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        void CloseHandle()
        {
            // Only owned handles are destroyed. The field is zeroed afterwards, so a second call
            // does nothing.
            if (self != IntPtr.Zero && this.autoDestroy)
            {
                PopUpsComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            // Dispose2(true) raises Disposing before the handle is closed.
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        protected virtual void Dispose2(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls no-ops.
            if (!this.disposed)
            {
                if (disposing)
                {
                    Action disposing2 = Disposing;
                    if (disposing2 != null)
                        disposing2();
                }
                CloseHandle();
                this.disposed = true;
            }
        }

        ~PopUpsComponent()
        {
            // The finalizer only logs a warning and does not call Dispose2, so the native object
            // is released only through Dispose.
            Console.WriteLine("WARNING: Object of type PopUpsComponent was not disposed");
        }

        protected virtual void ConstructNative(int instanceId,
                                               PopUpsComponent.OnPopupRedirectionCallback redirectionCallback,
                                               PopUpsComponent.OnPopupShownCallback shownCallback,
                                               PopUpsComponent.OnPopupClosedCallback closedCallback,
                                               PopUpsComponent.OnPopupWillNotShowCallback willNotShowCallback)
        {
            // Creates the native object and takes ownership of its handle, so CloseHandle will
            // destroy it.
            InitSelf(PopUpsComponent_Construct(instanceId, redirectionCallback, shownCallback, closedCallback,
                                          willNotShowCallback), true);
        }

        protected void Init_private(string language)
        {
            // Each wrapper reads the handle through INativeReference.Self and refuses to call
            // native code with a zero handle.
            IntPtr intPtr = ((INativeReference)this).Self;
            if (intPtr == IntPtr.Zero)
                throw new ObjectDisposedException("PopUpsComponent", "Failed to call PopUpsComponent_Init_private. PopUpsComponent is disposed.");
            
                PopUpsComponent_Init_private(intPtr, language);
        }

        protected void Update_private()
        {
            IntPtr intPtr = ((INativeReference)this).Self;
            if (intPtr == IntPtr.Zero)
                throw new ObjectDisposedException("PopUpsComponent", "Failed to call PopUpsComponent_Update_private. PopUpsComponent is disposed.");
            
                PopUpsComponent_Update_private(intPtr);
        }

        protected void ShowPopup_private(string popupId, string json, string accessToken)
        {
            IntPtr intPtr = ((INativeReference)this).Self;
            if (intPtr == IntPtr.Zero)
                throw new ObjectDisposedException("PopUpsComponent", "Failed to call PopUpsComponent_ShowPopup_private. PopUpsComponent is disposed.");
            
                PopUpsComponent_ShowPopup_private(intPtr, popupId, json, accessToken);
        }

        protected void SetLanguage_private(string language)
        {
            IntPtr intPtr = ((INativeReference)this).Self;
            if (intPtr == IntPtr.Zero)
                throw new ObjectDisposedException("PopUpsComponent", "Failed to call PopUpsComponent_SetLanguage_private. PopUpsComponent is disposed.");
            
                PopUpsComponent_SetLanguage_private(intPtr, language);
        }

        public void HidePopup()
        {
            IntPtr intPtr = ((INativeReference)this).Self;
            if (intPtr == IntPtr.Zero)
                throw new ObjectDisposedException("PopUpsComponent", "Failed to call PopUpsComponent_HidePopup. PopUpsComponent is disposed.");
            
                PopUpsComponent_HidePopup(intPtr);
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            // Nonzero levels belong to base classes: the level is decremented and the call is
            // handed to the base. Level 0 tokens match the table in GetFastToken; token 11 is the
            // read-only Self property and is ignored.
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            {
                switch (token)
                {
                    case 1: this.PopupWillNotShow = (System.EventHandler)value; break;
                    case 2: this.PopupShown = (System.EventHandler<bool>)value; break;
                    case 3: this.PopupClosed = (System.EventHandler<bool>)value; break;
                    case 4: this.PopupRedirection = (System.EventHandler<string>)value; break;
                    case 5: this.selfId = (System.Int32)value; break;
                    case 6: this.canShowFullscreen = (System.Boolean)value; break;
                    case 7: this.self = (System.IntPtr)value; break;
                    case 8: this.Disposing = (System.Action)value; break;
                    case 9: this.autoDestroy = (System.Boolean)value; break;
                    case 10: this.disposed = (System.Boolean)value; break;
                    case 11: break;
                    default: throw new FastAccessException(token);
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            // The method is synchronized, so the table is built only once even if several threads
            // ask for it first.
            if(fastAccessTokens == null)
            {
                fastAccessTokens = new Dictionary<FastTokenKey, int>(11)
                {
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "PopupWillNotShow")] = 1,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "PopupShown")] = 2,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "PopupClosed")] = 3,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "PopupRedirection")] = 4,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "selfId")] = 5,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "canShowFullscreen")] = 6,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "self")] = 7,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "Disposing")] = 8,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "autoDestroy")] = 9,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "disposed")] = 10,
                    [new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PopUpsComponent", "Ixtarex.Engine.INativeReference.Self")] = 11,
                };
            }
			int ret;
			// Names not found here are resolved by the base class one level deeper. A token found
			// here carries its level in the top byte: canShowFullscreen asked at level 2 gives 6 |
			// (2 << 24) = 33554438.
			if (!fastAccessTokens.TryGetValue(fastTokenKey, out ret))
				ret = CrmBaseComponent.GetFastToken(fastTokenKey, level + 1);
			else
				ret |= level << 24;
			return ret;
        }
    }
}
