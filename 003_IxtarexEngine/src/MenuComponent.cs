/*
 * Wraps a native menu object that loads a GameSWF file, exposes managed functions and event
 * handlers to the scripts inside it, and pushes localized text into its characters. Managed
 * delegates are registered by name as function overrides or event listeners. Each name gets an
 * integer ID kept in a static table, and the native side calls back through the single static
 * OnInvokeDelegate with that ID; it converts the arguments, runs the delegates and hands back the
 * last non-null result. Setting File unloads the current menu, which drops every registration, and
 * then loads the new one, applying whatever registrations remain; Reload saves and restores them
 * around that cycle. Events reach the menu at once or through a queue drained in OnUpdate, and
 * strings formatted for a character are remembered so they can be rewritten when a table reloads
 * or the language changes.
 */
namespace Ixtarex.Engine {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Ixtarex;
	using Ixtarex.Sequences;
	using Ixtarex.Templates;
	using Ixtarex.Util;
	using Newtonsoft.Json.Linq;

	[ComponentAttribute("UI/Menu")]
	[KeepInHeadlessModeAttribute(false)]
	[Scriptable]
	public class MenuComponent :
		Component, IPropertyProvider, ILoadingScreenProvider, IDisposable, INativeReference
	{
		/// <summary>
		/// Expected as "package.Class" with exactly one dot; any other shape makes
		/// GetReflectedClass return null, and so does an empty value.
		/// </summary>
		public string ReflectedClass { get; set; }
		public string ReflectedPropertySetEvent { get; set; }
		/// <summary>
		/// Splits ReflectedClass and looks it up in the loaded menu, for example "menus.Shop"
		/// becomes FindClass("menus", "Shop"), while "a.b.c" or "Shop" give null. The caller owns
		/// the returned ASClass and disposes it through a using block.
		/// </summary>
		ASClass GetReflectedClass()
		{
			if (string.IsNullOrEmpty(ReflectedClass))
			{
				return null;
			}
			var split = ReflectedClass.Split('.');
			if (split.Length != 2)
			{
				return null;
			}

			var cls = FindClass(split[0], split[1]);
			if (cls == null)
			{
				return null;
			}

			return cls;
		}

		#region IPropertyProvider implementation
		/// <summary>
		/// ToList gathers the member names while the class wrapper is still inside the using block,
		/// before it is disposed; with no reflected class the result is empty.
		/// </summary>
		public IEnumerable<string> GetPropertyNames ()
		{
			using (var cls = GetReflectedClass ()) {
				if (cls != null) {
					return cls.GetMemberNames ().ToList();
				}
			}

			return Enumerable.Empty<string>();
		}

		/// <summary>
		/// Looks the class up again and rebuilds the whole name list on every call.
		/// </summary>
		public bool HasProperty(string name)
		{
			return GetPropertyNames().Contains(name);
		}

		public bool ProvidesAllUnknownProperties()
		{
			return false;
		}

		/// <summary>
		/// The type comes from the runtime type of the current value, so the value must be non-null
		/// when GetType is called on it.
		/// </summary>
		public Type GetPropertyType(string name)
		{
			return GetPropertyValue(name).GetType();
		}

		/// <summary>
		/// Every property gets the same category, named after ReflectedClass, and name is not
		/// consulted; nothing is yielded when ReflectedClass is empty.
		/// </summary>
		public IEnumerable<Attribute> GetPropertyAttributes(string name)
		{
			if (!string.IsNullOrEmpty(ReflectedClass))
			{
				yield return new System.ComponentModel.CategoryAttribute(ReflectedClass);
			}
		}

		/// <summary>
		/// Returns null when the reflected class cannot be found.
		/// </summary>
		public object GetPropertyValue(string name)
		{
			using (var cls = GetReflectedClass())
			{
				if (cls != null)
				{
					return cls.GetMember<object>(name);
				}
			}
			return null;
		}

		/// <summary>
		/// Does nothing when the class cannot be found. Otherwise it writes the member and, if an
		/// event name is configured, dispatches it with an object carrying propertyName, which goes
		/// through the usual queue-or-send choice in DispatchEvent.
		/// </summary>
		public void SetPropertyValue(string name, object value)
		{
			using (var cls = GetReflectedClass())
			{
				if (cls != null)
				{
					cls.SetMember(name, value);
					if (!string.IsNullOrEmpty(ReflectedPropertySetEvent))
					{
						DispatchEvent(ReflectedPropertySetEvent, new { propertyName = name });
					}
				}
			}
		}

		public event EventHandler PropertyProviderChanged;
		#endregion

		/// <summary>
		/// Prefix joined to every function override name in ApplyNativeEventOrFunction, and split
		/// into package and class when DispatchEventOnNativeClass is set.
		/// </summary>
		public string NativeClass { 
			get { return nativeClass; } 
			set { nativeClass = value; }
		}
		private string nativeClass = "natives.Native";

		public bool DispatchEventOnNativeClass { get; set; }

		/// <summary>
		/// Read by World_PlayModeChanged; when true, the menu is reloaded each time the world
		/// enters PlayMode.Stopped.
		/// </summary>
		public bool ReloadOnStop { get; set; }

		private CancellationToken levelCancellationToken { get { return (levelCancellationTokenSource ??
																		(levelCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken))).Token; } }

		private CancellationTokenSource levelCancellationTokenSource;

		/// <summary>
		/// Pending (eventID, data) pairs guarded by a lock on the queue itself; they are filled by
		/// queued DispatchEvent calls, drained in OnUpdate and cleared in OnMenuUnloading.
		/// </summary>
		private Queue<Tuple<string, object>> eventsToDispatch = new Queue<Tuple<string, object>>();
		/// <summary>
		/// One reusable wrapper per component for values returned to the native side by
		/// OnInvokeDelegate; it is disposed and reset in OnMenuUnloading.
		/// </summary>
		private ASValue DelegateReturn;

		/// <summary>
		/// The native handle must exist before anything else, because the bindings go through
		/// SelfOrThrow and Loaded reads it. The callback is handed over through a static field,
		/// which keeps that delegate reachable for the GC while native code holds it. The overrides
		/// registered below are stored by name and reach the native side when
		/// ApplyNativeEventOrFunction runs, either at once if the menu is loaded or later in
		/// OnMenuLoaded.
		/// </summary>
		public MenuComponent ()
		{
			MenuManager.WakeUp();
			ConstructNative();
			SetOnInvokeDelegate(OnInvokeDelegateDelegate);

			Disposing += MenuComponent_Disposing;
			GameApplication.Instance.DataChanged += GameApplication_DataChanged;
			World.PlayModeChanged += World_PlayModeChanged;

			// Names are relative to NativeClass: with the default, "LoadScene" becomes
			// "natives.Native.LoadScene", which resolves to package "natives", class "Native" and
			// function "LoadScene".
			OverrideNativeFunction("LoadScene", new Func<string, bool>(NativeLoadScene));
			OverrideNativeFunction("LoadSceneByIndex", new Func<int, bool>(NativeLoadSceneByIndex));
			OverrideNativeFunction("LoadNextScene", new Func<bool>(NativeLoadNextScene));
			OverrideNativeFunction("GetScenes", new Func<object>(NativeGetScenes));
			OverrideNativeFunction("GetVersion", new Func<object>(NativeGetVersion));
			OverrideNativeFunction("GetPlatform", new Func<string>(NativeGetPlatform));
			// Hands the script a reference to this component itself.
			OverrideNativeFunction("Managed", new Func<MenuComponent>(() => this));
			OverrideNativeFunction("Pointcut", new Action<string,object>(NativePointcut));
			OverrideNativeFunction("PurchaseIapItem", new Action<string>(NativePurchaseIapItem));
			OverrideNativeFunction("PurchaseOfflineItem", new Action<string, int>(NativePurchaseOfflineItem));
			OverrideNativeFunction("GetAllOfflineItems", new Func<IReadOnlyList<object>>(NativeGetAllOfflineItems));
			OverrideNativeFunction("ToggleInfoBar", new Func<bool>(NativeToggleInfoBar));
			OverrideNativeFunction("OpenUrl", new Action<string,bool>(NativeOpenUrl));
			OverrideNativeFunction("GetGeneralInfo", new Func<object>(NativeGetGeneralInfo));

			OverrideNativeFunction("SimulateKeyboardWillShow", new Action(NativeSimulateKeyboardWillShow));
			OverrideNativeFunction("SimulateKeyboardWillHide", new Action(NativeSimulateKeyboardWillHide));

			OverrideNativeFunction("FormatStringWithAlign", new Func<ASCharacter, object, string, object[], string>(NativeFormatStringWithAlign));
			OverrideNativeFunction("FormatString", new Func<ASCharacter, object, object[], string>(NativeFormatString));
			OverrideNativeFunction("FormatStringWithParameters", new Func<ASCharacter, object, string, string, int, object[], string>(NativeFormatStringWithParameters));
			OverrideNativeFunction("FormatNumber", new Func<object, string>(NativeFormatNumber));
			OverrideNativeFunction("FormatMoney", new Func<object, string>(NativeFormatMoney));
			OverrideNativeFunction("FormatName", new Func<string, string>(NativeFormatName));
			OverrideNativeFunction("FormatDate", new Func<object, string>(NativeFormatDate));
			OverrideNativeFunction("ApplyFontAsLengthEncode", new Func<string, string>(NativeApplyFontAsLengthEncode));
			OverrideNativeFunction("ApplyDirection", new Func<string, string, string>(NativeApplyDirection));
			OverrideNativeFunction("ApplyAlignment", new Func<string, string, string>(NativeApplyAlignment));

			OverrideNativeFunction("GetLanguage", new Func<string>(NativeGetLanguage));
			OverrideNativeFunction("SetLanguage", new Action<string>(NativeSetLanguage));
			OverrideNativeFunction("SetLanguageWithCallback", new Action<string, string>(NativeSetLanguageWithCallback));
			OverrideNativeFunction("ContainsArabic", new Func<string, bool>(NativeContainsArabic));
			OverrideNativeFunction("GetCredits", new Func<object>(NativeGetCredits));

			DispatchEventOnNativeClass = false;
		}

		/// <summary>
		/// Builds an anonymous object from GameApplication values; its property names are the keys
		/// the script sees once OnInvokeDelegate converts the return value through ASValue.
		/// igpVersion is read from a static member, all the others from the instance.
		/// </summary>
		object NativeGetGeneralInfo()
		{
			return new
			{
				age=GameApplication.Instance.Age,
				anonymous=GameApplication.Instance.Anonymous,
				bin_appid=GameApplication.Instance.BundleId,
				clientId=GameApplication.Instance.ClientId,
				device=GameApplication.Instance.Device,
				facebook=GameApplication.Instance.Facebook,
				firmware=GameApplication.Instance.Firmware,
				game=GameApplication.Instance.Game,
				gameApi=GameApplication.Instance.GameApi,
				gamecenter=GameApplication.Instance.GameCenter,
				gameCode=GameApplication.Instance.GameCode,
				gameCircle=GameApplication.Instance.GameCircle,
				gender=GameApplication.Instance.Gender,
				ggi=GameApplication.Instance.GGI,
				glLive=GameApplication.Instance.GLLive,
				helpshiftAPIKey=GameApplication.Instance.HelpshiftApiKey,
				helpshiftAppDomain=GameApplication.Instance.HelpshiftDomainName,
				helpshiftApplicationId=GameApplication.Instance.HelpshiftAppId,
				idfa=GameApplication.Instance.Idfa,
				idfaOptout=GameApplication.Instance.IdfaOptout,
				idfv=GameApplication.Instance.Idfv,
				igpVersion=GameApplication.IgpVersion,
				installDate=GameApplication.Instance.InstallDate,
				jailBroken=GameApplication.Instance.JailBroken,
				language=GameApplication.Instance.LanguageCode,
				languageId=GameApplication.Instance.LanguageIndex,
				mac=GameApplication.Instance.MacAddress,
				offlineLaunches=GameApplication.Instance.OfflineLaunches,
				pid=GameApplication.Instance.Pid,
				revision=GameApplication.Instance.Revision,
				version=GameApplication.Instance.Version
			};
		}

		private void NativeSimulateKeyboardWillShow()
		{
		}

		private void NativeSimulateKeyboardWillHide()
		{
		}

		/// <summary>
		/// Forwards the keyboard event args to the menu; DispatchEvent decides whether they are
		/// queued or sent at once.
		/// </summary>
		private void DeviceEventDispatcher_KeyboardWillShow(DeviceEventDispatcherComponent sender, KeyboardEventArgs e)
		{
			LogGeneric();
			DispatchEvent("KEYBOARD_WILL_SHOW", e);
		}

		private void DeviceEventDispatcher_KeyboardWillHide(DeviceEventDispatcherComponent sender, KeyboardEventArgs e)
		{
			LogGeneric();
			DispatchEvent("KEYBOARD_WILL_HIDE", e);
		}

		/// <summary>
		/// Expanding or closing an MRAID banner is reported to the native menu as a popup being
		/// shown or hidden.
		/// </summary>
		private void Ads_AdExpandMRAIDBanner(object sender, AdsComponent.AdMRAIDEventData e)
		{
			ShowPopup_private(true);
		}
		private void Ads_AdCloseMRAIDBanner(object sender, AdsComponent.AdMRAIDEventData e)
		{
			ShowPopup_private(false);
		}

		/// <summary>
		/// The boolean event argument is not used; shown always maps to true and closed always maps
		/// to false.
		/// </summary>
		private void Popups_PopupShown(object sender, bool e)
		{
			ShowPopup_private(true);
		}
		private void Popups_PopupClosed(object sender, bool e)
		{
			ShowPopup_private(false);
		}

		private void Ads_AdLoaded(object sender, AdsComponent.AdEventData e)
		{
			// If either an interstitial or incentivized ad is loaded, the MenuComponent must be informed
			// so that it can show/hide the displayed popup, that is in fact an ad
			if(e.AdType == AdsComponent.AdType.Incentivized || e.AdType == AdsComponent.AdType.Interstitial)
				ShowPopup_private(true);
		}

		private void Ads_AdFinished(object sender, AdsComponent.AdEventData e)
		{
			// On ad finish, the MenuComponent must be informed
			// so that it can hide the popup shown here
			if(e.AdType == AdsComponent.AdType.Incentivized || e.AdType == AdsComponent.AdType.Interstitial)
				ShowPopup_private(false);
		}

		/// <summary>
		/// Subscribes to localization and keyboard events right away. On a client, the popup and
		/// ads subscriptions wait for their user components in the background, tied to the
		/// component's CancellationToken, and are not awaited here.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			if (World.Localization != null)
			{
				World.Localization.LanguageChanged += Localization_LanguageChanged;
			}

			if (World.DeviceEventDispatcher != null)
			{
				World.DeviceEventDispatcher.KeyboardWillShow += DeviceEventDispatcher_KeyboardWillShow;
				World.DeviceEventDispatcher.KeyboardWillHide += DeviceEventDispatcher_KeyboardWillHide;
			}

			if (! World.IsServer())
			{
				InitPopup(CancellationToken).FireAndForgetTask();
				InitAds(CancellationToken).FireAndForgetTask();
			}
		}

		/// <summary>
		/// Awaits the popup component; the check after the await keeps handlers from being attached
		/// once the token has been cancelled, and that cancellation is swallowed.
		/// </summary>
		private async Task InitPopup(CancellationToken ct)
		{
			try
			{
				if (World.CRM != null)
				{
					var popup = await World.CRM.GetUserComponentAsync<PopUpsComponent>(ct);
					ct.ThrowIfCancellationRequested();
					if (popup != null)
					{
						popup.PopupClosed += Popups_PopupClosed;
						popup.PopupShown += Popups_PopupShown;
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		/// <summary>
		/// Uses the synchronous lookup; removing a handler that was never attached leaves the event
		/// unchanged.
		/// </summary>
		private void UninitPopup()
		{
			var popup = World.CRM?.GetUserComponent<PopUpsComponent>();
			if (popup != null)
			{
				popup.PopupClosed -= Popups_PopupClosed;
				popup.PopupShown -= Popups_PopupShown;
			}
		}

		/// <summary>
		/// Same pattern as InitPopup: await the component, check the token again, then attach all
		/// four ad handlers.
		/// </summary>
		private async Task InitAds(CancellationToken ct)
		{
			try
			{
				if (World.CRM != null)
				{
					var adsC = await World.CRM.GetUserComponentAsync<AdsComponent>(ct);
					ct.ThrowIfCancellationRequested();
					if (adsC != null)
					{
						adsC.AdFinished += Ads_AdFinished;
						adsC.AdLoaded += Ads_AdLoaded;
						adsC.AdExpandMRAIDBanner += Ads_AdExpandMRAIDBanner;
						adsC.AdCloseMRAIDBanner += Ads_AdCloseMRAIDBanner;
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		private void UninitAds()
		{
			var adsComponent = World.CRM?.GetUserComponent<AdsComponent>();
			if (adsComponent != null)
			{
				adsComponent.AdFinished -= Ads_AdFinished;
				adsComponent.AdLoaded -= Ads_AdLoaded;
				adsComponent.AdExpandMRAIDBanner -= Ads_AdExpandMRAIDBanner;
				adsComponent.AdCloseMRAIDBanner -= Ads_AdCloseMRAIDBanner;
			}
		}

		/// <summary>
		/// Mirrors OnStart, detaching every handler that OnStart and the background initializers
		/// attached.
		/// </summary>
		public override void OnStop ()
		{
			base.OnStop ();
			if (World.Localization != null)
			{
				World.Localization.LanguageChanged -= Localization_LanguageChanged;
			}

			if (World.DeviceEventDispatcher != null)
			{
				World.DeviceEventDispatcher.KeyboardWillShow -= DeviceEventDispatcher_KeyboardWillShow;
				World.DeviceEventDispatcher.KeyboardWillHide -= DeviceEventDispatcher_KeyboardWillHide;
			}

			UninitAds();
			UninitPopup();
		}

		private void World_PlayModeChanged (object sender, PlayModeChangedEventArgs e)
		{
			if (e.PlayMode == PlayMode.Stopped && ReloadOnStop)
			{
				Reload();
			}
		}

		/// <summary>
		/// A changed .json file inside the localization tables folder has its language part
		/// stripped to obtain the table id, and that table is reloaded. Separately, a change to the
		/// loaded menu file itself triggers Reload, so string-table edits and menu edits are
		/// handled independently.
		/// </summary>
		private void GameApplication_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
		{
			var JsonDir = System.IO.Path.GetDirectoryName(e.FilePath);
			var JsonFileName = System.IO.Path.GetFileName(e.FilePath);
			if (System.IO.Path.GetExtension(e.FilePath) == ".json")
			{
				if (World.LocalizationFormatter?.CheckPathEquality(JsonDir, World.LocalizationFormatter.TablesLocation) == true)
				{
					JsonFileName = World.LocalizationFormatter.StripLanguageFromTableId(World.Localization.Language,JsonFileName);
					ReloadStringTable(JsonFileName);
				}
			}


			if (e.FilePath != File)
				return;
			
			Reload();
		}

		/// <summary>
		/// Runs from Dispose2 before CloseHandle, so clearing File can still unload the menu
		/// through a valid native handle. It then detaches the handlers added in the constructor,
		/// including itself.
		/// </summary>
		void MenuComponent_Disposing()
		{
			File = "";

			Disposing -= MenuComponent_Disposing;
			GameApplication.Instance.DataChanged -= GameApplication_DataChanged;
			World.PlayModeChanged -= World_PlayModeChanged;
		}

		/// <summary>
		/// Setting File to empty runs OnMenuUnloading, which removes every registration from the
		/// dictionary. The saved entries are written back with their original FuncIDs, so
		/// OnMenuLoaded re-applies them and re-adds them to the static table when the same file is
		/// assigned again.
		/// </summary>
		void Reload()
		{
			var file = File;

			var savedNativeEventOrFunctions = nativeEventOrFunctions.Values.ToArray();
			File = "";

			foreach (var nativeEventOrFunction in savedNativeEventOrFunctions)
			{
				this.nativeEventOrFunctions[nativeEventOrFunction.Name] = nativeEventOrFunction;
			}

			File = file;
		}

		protected virtual void OnMenuLoading()
		{
		}

		/// <summary>
		/// Pushes every stored registration to the native side; entries registered before the menu
		/// was loaded only become active here.
		/// </summary>
		protected virtual void OnMenuLoaded()
		{
			foreach (var nativeEventOrFunction in nativeEventOrFunctions.Values)
			{
				ApplyNativeEventOrFunction(nativeEventOrFunction);
			}
		}

		/// <summary>
		/// While loading, the menu advances on application time and returns early. Queued events
		/// and the forced fade wait for the first update after loading, and events dispatched
		/// during loading are queued by the two-argument DispatchEvent.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();
			if (World.PlayMode == PlayMode.Loading)
			{
				Update_private((float) GameApplication.Instance.ApplicationDeltaTime.Seconds);
				return;
			}

			Update_private((float) World.DeltaTime.Seconds);

			if (eventsToDispatch != null)
			{
				// Monitor locks are reentrant, so an event queued on the same thread while this
				// loop dispatches is picked up before the loop ends.
				lock (eventsToDispatch)
				{
					while (eventsToDispatch.Count > 0)
					{
						var pendingEvent = eventsToDispatch.Dequeue();
						DispatchEvent(pendingEvent.Item1, pendingEvent.Item2);
					}
				}
			}
			
			WindowsUpdate();
		}
		
		/// <summary>
		/// Hidden from the property browser; when true, the menu renders even in views where
		/// renderInfo.MenuVisible is false.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		[TemplateIgnoreAttribute(false)]
		public bool VisibleInAllViews
		{
			get;
			set;
		}

		/// <summary>
		/// During loading the menu renders only when UpdateOnLoad allows it.
		/// </summary>
		public override void OnAfter3DRender(RenderInfo renderInfo)
		{
			if (VisibleInAllViews || renderInfo.MenuVisible)
			{
				if (World.PlayMode != PlayMode.Loading || UpdateOnLoad)
					Render_private();
			}
		}

		/// <summary>
		/// Pending events are dropped so they cannot reach the next menu, and the shared return
		/// value is released. Every registration is removed; ToArray copies the values first
		/// because removal changes the dictionary being enumerated.
		/// </summary>
		protected virtual void OnMenuUnloading()
		{
			if (eventsToDispatch != null)
			{
				lock (eventsToDispatch)
				{
					eventsToDispatch.Clear();
				}
			}
			if (DelegateReturn != null)
			{
				DelegateReturn.Dispose();
				DelegateReturn = null;
			}

			foreach (var nativeEventOrFunction in nativeEventOrFunctions.Values.ToArray())
			{
				RemoveNativeEventOrFunction(nativeEventOrFunction);
			}
		}

		protected virtual void OnMenuUnloaded()
		{
		}

		private string file;

		// Path to GameSWF file. Full path must starts with 'GameSWF' folder
		[FileName("GameSWF", "*.swf")]
		public string File
		{
			get { return file; }
			// Assigning the current value does nothing. Otherwise the old menu is unloaded between
			// its hooks, and the new one is checked and loaded between its hooks. If the new file
			// is missing, the exception is thrown after the old menu has been unloaded and after
			// file already holds the new path.
			set
			{
				if (file != value)
				{
					if (! string.IsNullOrEmpty(file))
					{
						OnMenuUnloading();
						this.Unload_private(); // Tells the Engine to unload current menu
						OnMenuUnloaded();
					}

					file = value;
					if (! string.IsNullOrEmpty(file))
					{
						if (! GlfStream.Exists(file))
						{
							throw new System.IO.FileNotFoundException(file);
						}

						OnMenuLoading();
						LoadFromFile_private(file); // Tells the Engine the new file name to load
						OnMenuLoaded();
					}
				}
			}
		}

		public override void OnActivate()
		{
			base.OnActivate();
			Activate_private();
		}

		public override void OnDeactivate()
		{
			base.OnDeactivate();
			Deactivate_private();
		}

		/// <summary>
		/// Events are dropped silently unless the menu is both loaded and active. Unqueued data is
		/// wrapped in an ASValue that lives only for the native call. With
		/// DispatchEventOnNativeClass, NativeClass is split into package and class, so
		/// "natives.Native" gives "natives" and "Native", while a value without a dot gives an
		/// empty class name.
		/// </summary>
		public void DispatchEvent(string eventID, object data, bool queue)
		{
			if (Loaded && Active)
			{
				if (queue)
				{
					if (eventsToDispatch != null)
					{
						lock (eventsToDispatch)
						{
							eventsToDispatch.Enqueue(new Tuple<string, object>(eventID, data));
						}
					}
				}
				else
				{
					using (var value = new ASValue(this, data))
					{
                        if(DispatchEventOnNativeClass)
                        {
                            var splitClass = NativeClass.Split('.');
                            var packageName = splitClass.Length>0 ? splitClass[0] : "";
                            var className = splitClass.Length > 1 ? splitClass[1] : "";
                            DispatchEventFromASValue_private(eventID, ((INativeReference)value).Self,packageName, className);
                        }
                        else
                        {
                            DispatchEventFromASValue_private(eventID, ((INativeReference)value).Self);
                        }
					}
				}
			}
		}

		/// <summary>
		/// Queues during loading, or when PopUpRedirectionHelper asks for the event id to be
		/// queued; otherwise it sends at once.
		/// </summary>
		[Scriptable]
		public virtual void DispatchEvent(string eventID, object data)
		{
			DispatchEvent(eventID, data,
				World.PlayMode == PlayMode.Loading || PopUpRedirectionHelper.sendPopUpToQueue(eventID));
		}

		/// <summary>
		/// One entry per name per component. FuncID is the handle the native side passes back to
		/// OnInvokeDelegate, and Delegates are invoked in list order.
		/// </summary>
		private class NativeEventOrFunction
		{
			public NativeType Type;
			public int FuncID;
			public string Name;
			public MenuComponent Owner;

			public List<Delegate> Delegates = new List<Delegate>();

			public enum NativeType
			{
				Function,
				Event
			}
		}

		/// <summary>
		/// Receives the registered FuncID and a native argument value, and returns a native value
		/// pointer or IntPtr.Zero.
		/// </summary>
		public delegate IntPtr OnInvokeDelegateFunction(int delegateHandle, IntPtr argument);

		private static MenuComponent.OnInvokeDelegateFunction OnInvokeDelegateDelegate = OnInvokeDelegate;
		/// <summary>
		/// Shared by all components, starting at 1 and only ever incremented, so a FuncID is never
		/// handed out twice in a process.
		/// </summary>
		private static int nextFuncID = 1;
		/// <summary>
		/// Maps FuncID to entry for every component; an entry is added only when applied to the
		/// native side and removed with it, and OnInvokeDelegate resolves calls only through this
		/// table.
		/// </summary>
		private static Dictionary<int, NativeEventOrFunction> allNativeEventOrFunctions = new Dictionary<int, NativeEventOrFunction>();
		/// <summary>
		/// This component's entries, keyed by function or event name.
		/// </summary>
		private Dictionary<string, NativeEventOrFunction> nativeEventOrFunctions = new Dictionary<string, NativeEventOrFunction>();

		/// <summary>
		/// Returns the delegate so it can serve as the removal key. By default any earlier
		/// delegates for the name are discarded; with replaceOnlyMatchingDelegate only the one
		/// sharing the new delegate's Target is replaced, so delegates from other targets keep
		/// running.
		/// </summary>
		public object OverrideNativeFunction(string funcName, Delegate del, bool removePreviousOverrides = true, bool replaceOnlyMatchingDelegate = false)
		{
			RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType.Function, funcName, del, removePreviousOverrides, replaceOnlyMatchingDelegate);
			return del;
		}

		public void RemoveNativeFunctionOverride(string funcName)
		{
			RemoveNativeEventOrFunction(funcName);
		}

		public void RemoveNativeFunctionOverride(object key)
		{
			RemoveNativeEventOrFunction((Delegate)key);
		}

		/// <summary>
		/// Never removes earlier delegates, so several listeners for one event accumulate and all
		/// run.
		/// </summary>
		public object AddEventListener(string eventName, Delegate del)
		{
			RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType.Event, eventName, del, false, false);
			return del;
		}

		public void RemoveEventListener(object key)
		{
			RemoveEventListener((Delegate)key);
		}

		public void RemoveEventListener(Delegate del)
		{
			RemoveNativeEventOrFunction(del);
		}

		/// <summary>
		/// The first registration of a name creates the entry with a fresh FuncID and, if a menu is
		/// loaded, applies it immediately; later registrations only change the delegate list, since
		/// the native side already knows the ID.
		/// </summary>
		void RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType type, string funcName, Delegate del, bool removePreviousOverrides, bool replaceOnlyMatchingDelegate)
		{
			NativeEventOrFunction nativeEventOrFunction;
			if (! nativeEventOrFunctions.TryGetValue(funcName, out nativeEventOrFunction))
			{
				nativeEventOrFunction = new NativeEventOrFunction
				{
					Type = type,
					Name = funcName,
					FuncID = nextFuncID,
					Owner = this
				};

				nextFuncID++;
				nativeEventOrFunctions[funcName] = nativeEventOrFunction;

				if (Loaded)
				{
					ApplyNativeEventOrFunction(nativeEventOrFunction);
				}
			}

			if (removePreviousOverrides)
			{
				if (! replaceOnlyMatchingDelegate)
				{
					nativeEventOrFunction.Delegates.Clear();
				}
				else
				{
					// Static methods have a null Target, so they match one another;
					// SingleOrDefault throws InvalidOperationException if more than one existing
					// delegate shares the Target.
					var sameExactOldDelegate = nativeEventOrFunction.Delegates.SingleOrDefault(x => x.Target == del.Target);
					if (sameExactOldDelegate != null)
					{
						nativeEventOrFunction.Delegates.Remove(sameExactOldDelegate);
					}
				}
			}
			nativeEventOrFunction.Delegates.Add(del);
		}

		/// <summary>
		/// Adds the entry to the static table, then registers it natively. A function name is
		/// joined to NativeClass and split on dots: the last token is the function, the first is
		/// the package when there are three or more tokens, and the middle tokens form the class.
		/// With NativeClass "natives.Native" and name "x.y", the result is package "natives", class
		/// "Native.x" and function "y". With an empty NativeClass and name "Foo", the tokens are ""
		/// and "Foo", giving an empty package, an empty class and function "Foo".
		/// </summary>
		private void ApplyNativeEventOrFunction(NativeEventOrFunction nativeEventOrFunction)
		{
			allNativeEventOrFunctions[nativeEventOrFunction.FuncID] = nativeEventOrFunction;

			if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Function)
			{
				var tokens = string.Join(".", NativeClass, nativeEventOrFunction.Name).Split('.');
				string package = "";
				string cls = "";
				string func = tokens[tokens.Length - 1];
				if (tokens.Length >= 3)
				{
					package = tokens[0];
					cls = string.Join(".", tokens.Skip(1).Take(tokens.Length - 2).ToArray());
				}
				else
				{
					package = "";
					cls = tokens[0];
				}

				OverrideNativeFunction_private(package, cls, func, nativeEventOrFunction.FuncID);
			}
			else if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event)
			{
				AddEventListener_private(nativeEventOrFunction.Name, nativeEventOrFunction.FuncID);
			}
		}

		/// <summary>
		/// Searches the static table as well as this component's entries. It removes the delegate
		/// wherever it appears, and any entry left with no delegates, including one already empty,
		/// is removed completely.
		/// </summary>
		private void RemoveNativeEventOrFunction(Delegate del)
		{
			List<NativeEventOrFunction> nativeEventOrFunctionToRemove = new List<NativeEventOrFunction>();
			foreach (var nativeEventOrFunction in allNativeEventOrFunctions.Values.Union(nativeEventOrFunctions.Values))
			{
				nativeEventOrFunction.Delegates.Remove(del);
				if (! nativeEventOrFunction.Delegates.Any())
				{
					nativeEventOrFunctionToRemove.Add(nativeEventOrFunction);
				}
			}

			foreach (var nativeEventOrFunction in nativeEventOrFunctionToRemove)
			{
				RemoveNativeEventOrFunction(nativeEventOrFunction);
			}
		}

		private void RemoveNativeEventOrFunction(string name)
		{
			NativeEventOrFunction nativeEventOrFunction;
			if (nativeEventOrFunctions.TryGetValue(name, out nativeEventOrFunction))
			{
				RemoveNativeEventOrFunction(nativeEventOrFunction);
			}
		}

		/// <summary>
		/// Function overrides get no native removal call; once the ID leaves the static table,
		/// OnInvokeDelegate answers calls to it with IntPtr.Zero. Event listeners are removed
		/// natively only while a menu is loaded.
		/// </summary>
		private void RemoveNativeEventOrFunction(NativeEventOrFunction nativeEventOrFunction)
		{
			nativeEventOrFunctions.Remove(nativeEventOrFunction.Name);
			allNativeEventOrFunctions.Remove(nativeEventOrFunction.FuncID);

			if (Loaded && nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event)
			{
				RemoveEventListener_private(nativeEventOrFunction.Name);
			}
		}

		/// <summary>
		/// Static entry point called from native code for every registered ID. Delegates run over a
		/// copy of the list, so handlers may register or remove others while it runs. Each
		/// delegate's arguments are converted to its own parameter types. A handler shaped like
		/// (object, EventArgs-derived) instead gets the owning component as sender and the first
		/// array element as its args.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback (typeof (OnInvokeDelegateFunction))]
		private static IntPtr OnInvokeDelegate(int funcID, IntPtr argument)
		{
			NativeEventOrFunction nativeEventOrFunction;
			if (! allNativeEventOrFunctions.TryGetValue(funcID, out nativeEventOrFunction))
				return IntPtr.Zero;

			object oneDelegateReturn = null;
			using (var value = new ASValue(nativeEventOrFunction.Owner, argument, true))
			{
				foreach (var del in nativeEventOrFunction.Delegates.ToArray()) //Copy to avoid collection is modified while running function
				{
					var delTypes = Array.ConvertAll(del.Method.GetParameters(), X => X.ParameterType);

					object[] delArgs = null;
					if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event && delTypes.Length == 2 && delTypes[0] == typeof(object) && typeof(EventArgs).IsAssignableFrom(delTypes[1]))
					{
						// The bound method may declare a less derived parameter than the delegate
						// type, for example a method taking EventArgs bound to EventHandler<T>, so
						// the conversion target is taken from the delegate type's Invoke
						// signature.
						delTypes[1] = del.GetType().GetMethod("Invoke").GetParameters()[1].ParameterType;
						delArgs = new object[2];
						delArgs[0] = nativeEventOrFunction.Owner;

						using (var subValue = value.GetArrayElement(0))
						{
							delArgs[1] = subValue.GetObject(delTypes[1]);
						}
					}
					else
					{
						delArgs = value.GetObjectArray(delTypes);
					}

					try
					{
						// Each handler runs inside the owning world's context scope.
						using (nativeEventOrFunction.Owner.World.Context.Scope())
						{
							var ret = del.DynamicInvoke(delArgs);
							if (ret != null)
							{
								oneDelegateReturn = ret;
							}
						}
					}
					catch (Exception e)
					{
						var info = new ComponentExceptionInfo(nativeEventOrFunction.Owner, ComponentEventType.Other, e);
						Ixtarex.Logs.Log.Fatal("MenuComponent.OnInvokeDelegate : An exception has occured.", exception:e,data:info);
						// After logging, the exception propagates out of the callback and the
						// remaining delegates for this call do not run.
						throw;
					}
				}
			}

			//Only return the data if one of the delegate returned something
			if (oneDelegateReturn != null)
			{
				if (nativeEventOrFunction.Owner.DelegateReturn == null)
				{
					nativeEventOrFunction.Owner.DelegateReturn = new ASValue(nativeEventOrFunction.Owner);
				}
				nativeEventOrFunction.Owner.DelegateReturn.SetObject(oneDelegateReturn);
				return ((INativeReference)nativeEventOrFunction.Owner.DelegateReturn).Self;
			}
			else
				return System.IntPtr.Zero;
		}

		/// <summary>
		/// Returns null when the native lookup yields a zero pointer; the caller must dispose the
		/// returned ASClass.
		/// </summary>
		public ASClass FindClass(string packageName, string className)
		{
			var cls = FindClass_private(packageName, className);
			if (cls == IntPtr.Zero)
			{
				return null;
			}

			return new ASClass(this, cls);
		}

		/// <summary>
		/// Scene loads are started with CancellationToken.None, so they are not tied to this
		/// component, and the script always receives true.
		/// </summary>
		private bool NativeLoadScene(string level)
		{
			World.LoadLevelFromFile(level, CancellationToken.None);
			return true;
		}

		private bool NativeLoadSceneByIndex(int sceneIndex)
		{
			World.LoadLevelFromIndex(sceneIndex, CancellationToken.None);
			return true;
		}

		private bool NativeLoadNextScene()
		{
			World.LoadNextLevel(CancellationToken.None);
			return true;
		}

		/// <summary>
		/// Wraps the level list in an object with a scenes property for the script.
		/// </summary>
		private object NativeGetScenes()
		{
			return new
			{
				scenes = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>().Levels
			};
		}

		/// <summary>
		/// Data reaches the pointcut only when it is a Dictionary&lt;string, object&gt;; any other
		/// value is passed as null.
		/// </summary>
		private void NativePointcut(string location, object data)
		{
			World.CRM?.GetUserComponent<CRMComponent>()?.Pointcut(location, data as Dictionary<string,object>);
		}

		/// <summary>
		/// The purchase runs in the background with the store's own cancellation token, and its
		/// outcome is not returned to the script.
		/// </summary>
		private void NativePurchaseIapItem(string itemId)
		{
			var crm = World.CRM.GetUserComponent <IapStoreComponent>();
			crm.BuyItem(itemId, crm.CancellationToken).FireAndForgetTask();
		}
		
		private void NativePurchaseOfflineItem(string itemId, int quantity)
		{
			World.CRM?.GetUserComponent<OfflineStoreBase>()?.BuyItem(itemId, quantity);
		}
		
		/// <summary>
		/// Returns null when the CRM, the offline store or its data is missing.
		/// </summary>
		public IReadOnlyList<object> NativeGetAllOfflineItems()
		{
			return World.CRM?.GetUserComponent<OfflineStoreBase>()?.Data?.Items;
		}

		private object NativeGetVersion()
		{
			var gd = GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>();
			return new
			{
				version=gd.Version,
				revision=gd.Revision,
				clientId=gd.ClientID
			};
		}

		/// <summary>
		/// Returns the enum member name of the current platform.
		/// </summary>
		private string NativeGetPlatform()
		{
			return Enum.GetName(typeof(PlatformInfo.PlatformType), PlatformInfo.CurrentPlatform);
		}

		/// <summary>
		/// Returns the new enabled state, or false when there is no info bar component.
		/// </summary>
		private bool NativeToggleInfoBar()
		{
			var infoBar = World.GetGlobalComponent<InfoBarComponent>();
            if (infoBar != null)
            {
                infoBar.Enabled = !infoBar.Enabled;
                return infoBar.Enabled;
            }

            return false;
		}

		/// <summary>
		/// isInGame is not consulted; nothing happens when there is no browser.
		/// </summary>
		private void NativeOpenUrl(string url, bool isInGame)
		{
			World.Browser?.OpenUrl(url);
		}

		/// <summary>
		/// from selects which tables to reload, namely those loaded for the old language, and to is
		/// the language each is reloaded in; both default to the current language.
		/// </summary>
		public void ReloadAllStringTable(LanguageInfo from = null, LanguageInfo to = null)
		{
			if (World.Localization == null)
			{
				return;
			}

            from = from ?? World.Localization.Language;
            to = to ?? World.Localization.Language;

            foreach (var tableName in World.LocalizationFormatter.GetLoadTableNames(from))
			{
				ReloadStringTable(tableName, to);
			}
		}

		/// <summary>
		/// Reloads one table and rewrites every registered character whose LocId belongs to it and
		/// whose string id exists in the new table. Dead character handles are pruned first, and
		/// each remaining holder is reformatted with its stored params. Returns null when there is
		/// no localization or the table fails to load.
		/// </summary>
		public StringTable ReloadStringTable(string tableId, LanguageInfo lang = null)
		{
			if (World.Localization == null)
			{
				return null;
			}

			lang = lang ?? World.Localization.Language;
			var stringTable = World.Localization.LoadTable (tableId, lang);
			if (stringTable == null)
			{
				return null;
			}

			var requestedStrings = mRegisteredStrings.Where(x => x.Key.TableId == tableId);
			if (requestedStrings.Any())
			{
				foreach (var locidStrHolder in requestedStrings)
				{
					if (stringTable.StringMap.ContainsKey(locidStrHolder.Key.StringId))
					{
						CleanDeadCharacterHandles(locidStrHolder.Value);
						foreach (var strHolder in locidStrHolder.Value)
						{
							// Reformatting uses the language's DefaultLocParams; the LocParams
							// originally given to FormatString are not kept in the holder.
							var strFormatted = World.LocalizationFormatter.FormatString(lang, locidStrHolder.Key, lang.DefaultLocParams, strHolder.Params.ToArray());
							strHolder.CharacterHandle.SetMember("htmlText", strFormatted);
						}
					}
				}
			}
			return stringTable;
		}

		/// <summary>
		/// Stepping i back after RemoveAt rechecks the element that shifted down. For [A dead, B],
		/// A is removed at index 0, i becomes -1 then 0, and B is checked next.
		/// </summary>
		private void CleanDeadCharacterHandles(List<StringFormatHolder> holders)
		{
			for(var i = 0; i < holders.Count(); i++)
			{
				if(!holders[i].CharacterHandle.IsValid)
				{
					holders[i].CharacterHandle.Dispose();
					holders.RemoveAt(i);
					i--;
				}
			}
		}

		/// <summary>
		/// Compares holders to the requested character with ==. A valid match is returned at once;
		/// invalid matches met before it are disposed and removed. Returns null when no valid match
		/// exists.
		/// </summary>
		private StringFormatHolder RequestAndCleanDeadCharacterHandles(List<StringFormatHolder> holders, ASCharacter requested)
		{
			StringFormatHolder foundHolder = null;
			for(var i = 0; i < holders.Count(); i++)
			{
				var holder = holders[i];
				if(holder.CharacterHandle == requested)
				{
					if (holder.CharacterHandle.IsValid)
					{
						foundHolder = holder;
						break;
					}
					else
					{
						holder.CharacterHandle.Dispose();
						holders.RemoveAt(i);
						i--;
					}
				}
			}
			return foundHolder;
		}

		private void Localization_LanguageChanged(LanguageInfo from, LanguageInfo to)
		{
			ReloadAllStringTable(from, to);
		}

		private string NativeGetLanguage()
		{
			return World.Localization?.Language.LanguageCode ?? LanguageInfo.DefaultLanguage.LanguageCode;
		}

		/// <summary>
		/// Matches the exonym exactly; an unknown name changes nothing.
		/// </summary>
		private void NativeSetLanguage(string lang)
		{
			var langObj = LanguageInfo.Languages.FirstOrDefault(x => x.Exonym == lang);
			if (langObj != null)
			{
				World.Localization?.SetLanguage(langObj);
			}
		}

		/// <summary>
		/// An unknown exonym passes null on, so the language stays as it is but the input block
		/// events and the callback are still dispatched.
		/// </summary>
		private void NativeSetLanguageWithCallback(string lang, string callback)
		{
			var langObj = LanguageInfo.Languages.FirstOrDefault (x => x.Exonym == lang);
			SetLanguageWithCallbackTask (langObj, callback);
		}

		private bool NativeContainsArabic(string str)
		{
			return LanguageInfo.ArabicModernStandard.ContainsCharactersFromThisLanguage(str);
		}

		/// <summary>
		/// Runs synchronously. When the requested language differs from the current one, the change
		/// is wrapped in BLOCK_INPUT and UNBLOCK_INPUT events. The callback event fires whether or
		/// not the language changed.
		/// </summary>
		private void SetLanguageWithCallbackTask(LanguageInfo lang, string callback)
		{
			if (World.Localization?.Language != lang)
			{
				DispatchEvent("BLOCK_INPUT",null);
				if (World.Localization != null && lang != null)
				{
					World.Localization.SetLanguage (lang);
				}
				DispatchEvent("UNBLOCK_INPUT",null);
			}
			if (!string.IsNullOrEmpty (callback))
			{
				DispatchEvent (callback, null);
			}
		}

		/// <summary>
		/// Links one character to the params last used to format a LocId into it, so the text can
		/// be rebuilt later.
		/// </summary>
		public class StringFormatHolder
		{
			public ASCharacter CharacterHandle { get; set;  }
			public List<object> Params { get; private set;} = new List<object>();
		}

		//We don't put the string in the holder because that wouldn't allow to reload the string with another language
		Dictionary<LocId, List<StringFormatHolder>> mRegisteredStrings = new Dictionary<LocId, List<StringFormatHolder>>();

		/// <summary>
		/// A null stringId becomes an empty string, and the alignment is the only LocParams field
		/// set.
		/// </summary>
		string NativeFormatStringWithAlign(ASCharacter character, object stringId, string alignment, object[] formatParams)
		{
			//We don't own this object, dont destruct
			return FormatString(character, stringId?.ToString() ?? "", new LocParams { Alignment = alignment }, formatParams);
		}

		/// <summary>
		/// Suppresses the character wrapper's finalizer, since the holders keep it and dispose it
		/// themselves once it is found invalid. With a character, the formatted text is written to
		/// its htmlText and the character is registered under the LocId: formatting the same LocId
		/// for the same character again reuses the holder and replaces its params.
		/// </summary>
		public string FormatString(ASCharacter character, LocId locId, LocParams locParams, params object[] formatParams)
		{
			if(character != null)
				GC.SuppressFinalize(character);

			if(string.IsNullOrEmpty(locId.FullId))
				return "";

			// A null params array is treated as empty, so the format call and the stored params
			// never see null.
			formatParams = formatParams ?? new object[]{};
			var buff = World.Localization.FormatString(locId, locParams, formatParams);

			if(character != null)
			{
				List<StringFormatHolder> holders;
				StringFormatHolder holder = null;

				// When the LocId is not registered yet, holders stays null and a new list holding
				// the new holder is added.
				if (mRegisteredStrings.TryGetValue(locId, out holders) )
				{
					holder = RequestAndCleanDeadCharacterHandles(holders, character);
				}

				if (holder == null)
				{
					holder = new StringFormatHolder();
					holder.CharacterHandle = character;

					if (holders == null)
					{
						mRegisteredStrings.Add(locId, new List<StringFormatHolder> { holder });
					}
					else
					{
						mRegisteredStrings[locId].Add(holder);
					}
				}

				holder.Params.Clear();
				if (formatParams != null)
				{
					holder.Params.AddRange(formatParams);
				}
				character.SetMember("htmlText", buff);
			}
			return buff;
		}

		string NativeFormatString(ASCharacter character, object stringId, object[] formatParams)
		{
			//We don't own this object, dont destruct
			return FormatString(character, stringId?.ToString() ?? "", new LocParams(), formatParams);
		}

		/// <summary>
		/// formattingType is cast to LocFormattingType directly and not range-checked.
		/// </summary>
		string NativeFormatStringWithParameters(ASCharacter character, object stringId, string alignment, string direction, int formattingType, object[] formatParams)
		{
			var format = (LocFormattingType)formattingType;
			var locParams = new LocParams
			{
				Alignment = alignment,
				Direction = direction,
				LocFormattingType = format
			};

			//We don't own this object, dont destruct
			return FormatString(character, stringId?.ToString() ?? "", locParams, formatParams);
		}

		/// <summary>
		/// Unlike the other formatters, number and money formatting need World.Localization to be
		/// set.
		/// </summary>
		string NativeFormatNumber(object obj)
		{
			return World.Localization.FormatNumber(obj);
		}

		string NativeFormatMoney(object obj)
		{
			return World.Localization.FormatMoney(obj);
		}

		/// <summary>
		/// Without localization, the name, text or string is returned unchanged here and in the
		/// apply helpers below.
		/// </summary>
		string NativeFormatName(string name)
		{
			return World.Localization?.FormatName(name) ?? name;
		}

		/// <summary>
		/// A DateTime is formatted directly; anything else is converted to a string and parsed with
		/// DateTime.TryParse. Unparseable input comes back as its own string, and null comes back
		/// as null.
		/// </summary>
		string NativeFormatDate(object date)
		{
			if(date is DateTime)
				return World.Localization?.FormatDate((DateTime)date) ?? date.ToString();
			else
			{
				var val = date?.ToString();
				DateTime dateTime;
				if(DateTime.TryParse(val, out dateTime))
					return World.Localization?.FormatDate(dateTime) ?? val;
				return val;
			}
		}

		string NativeApplyFontAsLengthEncode(string text)
		{
			return World.Localization?.ApplyFontAsLengthEncode(text) ?? text;
		}

		string NativeApplyDirection(string str, string direction)
		{
			return World.Localization?.ApplyFontDirection(str, direction) ?? str;
		}

		string NativeApplyAlignment(string str, string alignment)
		{
			return World.Localization?.ApplyFontAlignment(str, alignment) ?? str;
		}

		/// <summary>
		/// Wraps the credits in an object with a children property.
		/// </summary>
		object NativeGetCredits()
		{
			return new {
				children = World.Credits.GetCredits()
			};
		}

		/// <summary>
		/// Set by ForceHidePopups and cleared by the next WindowsUpdate, so the fade is dispatched
		/// once per request.
		/// </summary>
		private bool bForceHidePopups = false;

        /// <summary>
        /// Runs at the end of each non-loading update; when a hide was requested it sends FADE_IN
        /// with a fadeTime of 0.5.
        /// </summary>
        public void WindowsUpdate()
        {
		    if(bForceHidePopups)
		    {
		        bForceHidePopups = false;
				DispatchEvent("FADE_IN", new { fadeTime = 0.5 });
            }
        }

        public void ForceHidePopups()
        {
		    bForceHidePopups = true;
        }

		#region Native bindings
		/// <summary>
		/// Every binding below except SetOnInvokeDelegate takes the native menu handle as its first
		/// argument.
		/// </summary>
		private const string NativeLibrary = "nativeengine";

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Destruct(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr MenuComponent_Construct();

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool MenuComponent_GetLoaded(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_LoadFromFile_private(IntPtr self, string fileName);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Unload_private(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_SetOnInvokeDelegate(OnInvokeDelegateFunction onInvokeDelegate);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Update_private(IntPtr self, float dt);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Render_private(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_ShowPopup_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool isShown);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Activate_private(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_Deactivate_private(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_DispatchEventFromJson_private(IntPtr self, string eventID, string dataJson);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_DispatchEventFromASValue_private(IntPtr self, string eventID, IntPtr data);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_DispatchEventFromASValue_private0(IntPtr self, string eventID, IntPtr data, string packageName, string className);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool MenuComponent_OverrideNativeFunction_private(IntPtr self, string packageName, string className, string funcName, int delegateHandle);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool MenuComponent_AddEventListener_private(IntPtr self, string eventName, int delegateHandle);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool MenuComponent_RemoveEventListener_private(IntPtr self, string eventName);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr MenuComponent_FindClass_private(IntPtr self, string packageName, string className);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern int MenuComponent_GetRenderPriority(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_SetRenderPriority(IntPtr self, int value);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool MenuComponent_GetTextBufferingEnabled(IntPtr self);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_SetTextBufferingEnabled(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_GetViewport(IntPtr self, IntPtr ret);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_RaiseActionScriptException(IntPtr self, string message);

		[DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
		private static extern void MenuComponent_ResetInputs_private(IntPtr self);

		/// <summary>
		/// Native menu handle, set by ConstructNative and zeroed by CloseHandle.
		/// </summary>
		[TemplateIgnoreAttribute(true)]
		private IntPtr self;
		private bool disposed;
		/// <summary>
		/// When false, CloseHandle leaves the native object alone and the finalizer is suppressed.
		/// </summary>
		private bool autoDestroy = true;

		[TemplateIgnoreAttribute(true)]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		/// <summary>
		/// Subclasses can adopt a handle they do not own by passing autoDestroy false.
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
		/// Destructs the native object only when this component owns it, then zeroes the handle, so
		/// later SelfOrThrow calls throw ObjectDisposedException.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero && autoDestroy)
			{
				MenuComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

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
		/// Runs only once. Disposing handlers fire only on an explicit Dispose and before
		/// CloseHandle, so they still see a valid handle.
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
		/// Only writes a warning; it does not call Dispose2 or release the native object.
		/// </summary>
		~MenuComponent()
		{
			Console.WriteLine("WARNING: Object of type MenuComponent was not disposed");
		}

		/// <summary>
		/// Guards the native calls below against a zero handle, naming the binding in the exception
		/// message.
		/// </summary>
		private IntPtr SelfOrThrow(string nativeFunction)
		{
			if (self == IntPtr.Zero)
			{
				throw new ObjectDisposedException("MenuComponent", "Failed to call " + nativeFunction + ". MenuComponent is disposed.");
			}
			return self;
		}

		/// <summary>
		/// Virtual so subclasses can create or adopt a different native object through InitSelf.
		/// </summary>
		protected virtual void ConstructNative()
		{
			InitSelf(MenuComponent_Construct(), true);
		}

		protected void LoadFromFile_private(string fileName)
		{
			MenuComponent_LoadFromFile_private(SelfOrThrow(nameof(MenuComponent_LoadFromFile_private)), fileName);
		}

		protected void Unload_private()
		{
			MenuComponent_Unload_private(SelfOrThrow(nameof(MenuComponent_Unload_private)));
		}

		/// <summary>
		/// Static: the one callback is shared by every MenuComponent.
		/// </summary>
		public static void SetOnInvokeDelegate(OnInvokeDelegateFunction onInvokeDelegate)
		{
			MenuComponent_SetOnInvokeDelegate(onInvokeDelegate);
		}

		protected void Update_private(float dt)
		{
			MenuComponent_Update_private(SelfOrThrow(nameof(MenuComponent_Update_private)), dt);
		}

		protected void Render_private()
		{
			MenuComponent_Render_private(SelfOrThrow(nameof(MenuComponent_Render_private)));
		}

		protected void ShowPopup_private(bool isShown)
		{
			MenuComponent_ShowPopup_private(SelfOrThrow(nameof(MenuComponent_ShowPopup_private)), isShown);
		}

		protected void Activate_private()
		{
			MenuComponent_Activate_private(SelfOrThrow(nameof(MenuComponent_Activate_private)));
		}

		protected void Deactivate_private()
		{
			MenuComponent_Deactivate_private(SelfOrThrow(nameof(MenuComponent_Deactivate_private)));
		}

		protected void DispatchEventFromJson_private(string eventID, string dataJson)
		{
			MenuComponent_DispatchEventFromJson_private(SelfOrThrow(nameof(MenuComponent_DispatchEventFromJson_private)), eventID, dataJson);
		}

		protected void DispatchEventFromASValue_private(string eventID, IntPtr data)
		{
			MenuComponent_DispatchEventFromASValue_private(SelfOrThrow(nameof(MenuComponent_DispatchEventFromASValue_private)), eventID, data);
		}

		protected void DispatchEventFromASValue_private(string eventID, IntPtr data, string packageName, string className)
		{
			MenuComponent_DispatchEventFromASValue_private0(SelfOrThrow(nameof(MenuComponent_DispatchEventFromASValue_private0)), eventID, data, packageName, className);
		}

		protected bool OverrideNativeFunction_private(string packageName, string className, string funcName, int delegateHandle)
		{
			return MenuComponent_OverrideNativeFunction_private(SelfOrThrow(nameof(MenuComponent_OverrideNativeFunction_private)), packageName, className, funcName, delegateHandle);
		}

		protected bool AddEventListener_private(string eventName, int delegateHandle)
		{
			return MenuComponent_AddEventListener_private(SelfOrThrow(nameof(MenuComponent_AddEventListener_private)), eventName, delegateHandle);
		}

		protected bool RemoveEventListener_private(string eventName)
		{
			return MenuComponent_RemoveEventListener_private(SelfOrThrow(nameof(MenuComponent_RemoveEventListener_private)), eventName);
		}

		protected IntPtr FindClass_private(string packageName, string className)
		{
			return MenuComponent_FindClass_private(SelfOrThrow(nameof(MenuComponent_FindClass_private)), packageName, className);
		}

		public void RaiseActionScriptException(string message)
		{
			MenuComponent_RaiseActionScriptException(SelfOrThrow(nameof(MenuComponent_RaiseActionScriptException)), message);
		}

		protected void ResetInputs_private()
		{
			MenuComponent_ResetInputs_private(SelfOrThrow(nameof(MenuComponent_ResetInputs_private)));
		}

		/// <summary>
		/// Passes self directly, without the SelfOrThrow check, as do TextBufferingEnabled and
		/// RenderPriority.
		/// </summary>
		public bool Loaded
		{
			get { return MenuComponent_GetLoaded(self); }
		}

		public bool TextBufferingEnabled
		{
			get { return MenuComponent_GetTextBufferingEnabled(self); }
			set { MenuComponent_SetTextBufferingEnabled(self, value); }
		}

		/// <summary>
		/// The native side writes the rectangle straight into a local struct through its address,
		/// which is why the getter is unsafe.
		/// </summary>
		public unsafe AxisBox2 Viewport
		{
			get
			{
				var handle = SelfOrThrow(nameof(MenuComponent_GetViewport));
				var viewport = default(AxisBox2);
				MenuComponent_GetViewport(handle, (IntPtr)(&viewport));
				return viewport;
			}
		}

		public int RenderPriority
		{
			get { return MenuComponent_GetRenderPriority(self); }
			set { MenuComponent_SetRenderPriority(self, value); }
		}
		#endregion
    }
}
