/*
 * Keeps the game language for one world and sends all string, number, date and font formatting
 * through World.LocalizationFormatter with that language. On clients, OnCreate picks the starting
 * language from local storage or the device, and may leave it waiting for the user to confirm.
 * SetLanguage updates local state, the native glue, the formatter tables and local storage, and
 * starts a profile write without waiting for it. When a session opens, the client asks the remote
 * side to compare the profile language and rewrite it if it differs. Each instance owns a native
 * object from its constructor until Dispose, and fast-access tokens map member names to numbered
 * setters.
 */
using Ixtarex.Aspects;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
	[Component("Game Definition/Localization", false)]
	public class LocalizationComponent : Component, IDisposable, INativeReference, IFastAccess
	{
		//*************************************************************

		private LanguageInfo language;

		/// <summary>
		/// The last selected language. Language can still be changed if network connection is active.
		/// </summary>
		public LanguageInfo Language
		{
			get
			{
				// OnCreate sets the language only on clients, so on a server the backing field
				// stays null unless it is set from outside, and the default is returned instead.
				// On a client the getter can still return null before OnCreate runs.
				if (World.IsServer == true && language == null)
				{
					return LanguageInfo.DefaultLanguage; // should not happen, but just in case
				}
				else
				{
					return language;
				}
			}

			set { language = value; }
		}

		/// <summary>
		/// True if current language needs to be consfirmed by user (based on device language selection or SetGlueLanguage).
		/// </summary>
		public bool LanguagePromptNeeded
		{
			// Set to true only by OnCreate, when there is no forced language and the device or
			// stored language is not supported. SetLanguage clears it.
			get;
			private set;
		}

		//*************************************************************
		public delegate void LanguageChangedHandler(LanguageInfo from, LanguageInfo to);

		/// <summary>
		/// The native call writes into this struct through a raw pointer, so its field layout must
		/// match what the native side writes.
		/// </summary>
		public struct StrToIntResult_private
		{
			[MarshalAs(UnmanagedType.U1)]
			public bool success;
			public int number;
		}

		/// <summary>
		/// LanguageChanged is raised when language is selected manually, or via profile.
		/// LanguageChanged is not raised when language is intially loaded upon loading profile, and is not raised when language gets the language setting from the glue code.
		/// </summary>
		public event LanguageChangedHandler LanguageChanged;

		//*************************************************************

		public bool DefaultArgumentsPassingIsDictionary { get; set; }=true;

		/// <summary>
		/// When false, CloseHandle leaves the native object alive and the finalizer is suppressed.
		/// </summary>
		bool autoDestroy = true;

		/// <summary>
		/// Handle to the native object. It is zero after destruction, and the native wrappers throw
		/// ObjectDisposedException when they see zero.
		/// </summary>
		[TemplateIgnore(true)]
		private IntPtr self;

		private bool disposed;

		/// <summary>
		/// Filled lazily, once, by GetFastToken under its type lock.
		/// </summary>
		private static Dictionary<Ixtarex.Aspects.FastTokenKey, System.Int32> fastTokens;

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LocalizationComponent_Destruct(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationComponent_Construct();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationComponent_GetDeviceLanguageName(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LocalizationComponent_SetGlueLanguage_private(IntPtr self, string language);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LocalizationComponent_StringToInt_private(string str, IntPtr ret);

		public LocalizationComponent()
		{
			// ConstructNative is virtual, so an override runs here, before any subclass
			// constructor body has run.
			ConstructNative();
		}

		//*************************************************************
		// not generated code, but complementing the generated code
		//*************************************************************

		protected override void OnCreate()
		{
			base.OnCreate();

			// this is called before server's OnAwake()
			if (World.LocalizationFormatter == null)
			{
				// Every formatting method and OnCreate itself use the formatter, so it is required
				// before anything else.
				throw new Exception("World.LocalizationFormatter cannot be null if you enabled World.Localization");
			}

			if (World.IsServer != true)
			{
				// this is called before server's OnAwake()
				string systemlanguage = GetDeviceLanguageName();
				// The stored choice wins and the device name is the fallback. With no LocalStorage
				// the device name is used directly.
				string lang = World.LocalStorage?.Get<string>("language", systemlanguage) ?? systemlanguage;
				// This value only acts as a flag. The language itself still comes from the stored
				// "language" key, which ForceSetLanguage writes through SetLanguage.
				string forcedLanguage = World.LocalStorage?.Get<string>("forcedLanguage", "");

				// A value shorter than two characters would make Substring(0, 2) throw, so it is
				// replaced with a two-character placeholder.
				if (string.IsNullOrEmpty(lang) || lang.Length < 2)
				{
					// no system language returned, try to select first supported language
					lang = "!!";
				}

				// now cut out country code and select language
				if (lang.StartsWith("zh-Hans"))
				{
					// The "zh-Hans" check must come before the "zh-" check. For example,
					// "zh-Hans-CN" becomes "zh".
					lang = "zh";
				}
				else if (lang.StartsWith("zh-"))
				{
					// Any other Chinese tag, such as "zh-Hant-TW" or "zh-TW", becomes "zt".
					lang = "zt";
				}
				else
				{
					// Keeps only the language part, so "en-US" becomes "en" and "de" stays "de".
					lang = lang.Substring(0, 2);
				}

				if (string.IsNullOrEmpty(forcedLanguage))
				{

					// With a single supported language, that language is used without any prompt,
					// whatever the device reports.
					if (World.LocalizationFormatter.SupportedLanguages.Count == 1)
					{
						lang = World.LocalizationFormatter.SupportedLanguages.First<string>();
					}
					// if language is not supported on this device, request language selection
					else if (World.LocalizationFormatter.IsLanguageSupported(LanguageInfo.FindLanguage(lang)) == false)
					{
						// The default language is applied for now and the user is asked to confirm
						// it.
						LanguagePromptNeeded = true;
						lang = LanguageInfo.DefaultLanguage.LanguageCode; // default supported language
					}
				}

				// When no language matches, such as the placeholder, English is used.
				Language = LanguageInfo.FindLanguage(lang) ?? LanguageInfo.English;

				// While a prompt is pending nothing is saved, so the next start runs these checks
				// again.
				if (LanguagePromptNeeded == false)
				{
					World.LocalStorage?.Set("language", lang); // if language is selected automatically, store properly capitalized language in local storage
					World.LocalStorage?.Save();
				}

				if (World.Authentication != null)
				{
					// OnDestroy removes this handler. The two calls must stay paired so the
					// component is not kept alive by the authentication component.
					World.Authentication.OpenSessionSucceded += Authentication_OpenSessionSucceded;

				}
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (World.IsServer != true)
			{
				if (World.Authentication != null)
				{
					World.Authentication.OpenSessionSucceded -= Authentication_OpenSessionSucceded;
				}
			}
		}



		void Authentication_OpenSessionSucceded(AuthenticationComponent sender, Session session)
		{
			// Ignores events for a session that is no longer current, and for a null session.
			if (World.Authentication?.Session != session || session == null) return;
			//Ensure the matching language with LNG
			EnsureMatchingLanguage(CancellationToken, Language.LanguageCode).FireAndForgetTask();
		}

		//language is NOT sent as HTTP request since requests are not so frequent, and also the actual network
		//connection is not yet established when this method is called on Client.
		[Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server, true)]
		async Task EnsureMatchingLanguage(CancellationToken ct, string languageCode, RemoteSource context = null)
		{
			// When ShouldInvoke is true, the language code is sent on to the remote side and this
			// call ends. The remote run arrives with a context.
			var request = this.RemoteRequest(nameof(EnsureMatchingLanguage));
			if (request.ShouldInvoke)
			{
				await request.InvokeAsync(ct, languageCode);
				return;
			}
			// A local call with no remote context has nothing to compare.
			if (context == null) return;

			// Reads the caller's profile. It writes only when the language differs, and passes the
			// context so the caller's session is the one updated.
			var localProfile = await context.Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
			if (localProfile.Language != languageCode)
			{
				await SetLanguageRequest(ct, languageCode, context);
			}
		}

		//*************************************************************

		/// <summary>
		/// Causes prompt for language to show the next time game loads.
		/// </summary>
		public void ClearForcedLanguage()
		{            
            // An empty value makes the next OnCreate run the support checks again, which can set
            // LanguagePromptNeeded.
            World.LocalStorage?.Set("forcedLanguage", "");
            World.LocalStorage?.Save();
        }

        public void ForceSetLanguage(LanguageInfo lang)
		{
            // lang must not be null, because its code is read before SetLanguage gets to check it.
            World.LocalStorage?.Set("forcedLanguage", lang.LanguageCode);
            World.LocalStorage?.Save();
            SetLanguage(lang);
		}

		/// <summary>
		/// Sets the language for the game by using BCP47 standard language code. Does not check against supported languages.
		/// </summary>
		public void SetLanguage(string languageCode)
		{
			// An unknown code yields null, which SetLanguage treats as "no change".
			SetLanguage(LanguageInfo.FindLanguage(languageCode));
		}

		public SetLanguageResult SetLanguage(LanguageInfo lang)
		{
			// A pending prompt lets the same language through, so confirming the default still
			// clears the prompt and saves it. An unknown language (null) leaves the language as it is.
			if (lang == null || lang == Language && !LanguagePromptNeeded)
			{
				// For example, with "en" current and no prompt pending, SetLanguage(English)
				// returns here. With a prompt pending it continues, so the choice is confirmed and
				// stored.
				return SetLanguageResult.SameLanguage;
			}

            // The profile update runs without being awaited. Its failures are swallowed inside
            // SetLanguageRequest and never reach this caller.
            SetLanguageRequest(CancellationToken, lang.LanguageCode).FireAndForgetTask();

            // The old value is captured before the property is overwritten, so handlers get the
            // real previous language.
            var from = Language;
			Language = lang;
			LanguagePromptNeeded = false;
			// If the native object is already disposed this throws, after Language and
			// LanguagePromptNeeded have already changed.
			SetGlueLanguage_private(Language.LanguageCode); // set glue language

			if (LanguageChanged != null)
			{
				// Handlers run synchronously, before the formatter tables are cleaned and before
				// storage is saved.
				LanguageChanged(from, lang);
			}

			World.LocalizationFormatter.CleanTables(Language);


			// Saved so the next OnCreate starts from this choice.
			World.LocalStorage?.Set("language", lang.LanguageCode);
            World.LocalStorage?.Save();
			return SetLanguageResult.Success;
		}        


		[Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Server, true)]
		async Task SetLanguageRequest(CancellationToken ct, string languageCode, RemoteSource context = null)
		{
			// Invalid codes are rejected before any remote hop.
			if (string.IsNullOrWhiteSpace(languageCode) || LanguageInfo.FindLanguage(languageCode) == null)
			{
				return; // an empty or unknown language string is considered invalid for profile
			}

			// force client's current session to set language
			var session = context?.Session ?? World.Authentication?.Session;
			// On the remote side the session comes from the caller's context. On a local call it
			// comes from the current authentication.
			if (session == null)
			{
				return; // there should not be modification to language if not logged in
			}

			var request = this.RemoteRequest(nameof(SetLanguageRequest));
			// Forwards the call and returns. The profile write and the event below happen only
			// where the request actually executes.
			if (request.ShouldInvoke)
			{
				await request.InvokeAsync(ct, languageCode);
				return;
			}

			try
			{
				var standardProfileService = session.GetService<StorageService>();

				// Without a StorageService there is no profile to write, so the call ends quietly.
				if (standardProfileService == null)
				{
					return;
				}

				// The code is wrapped in a JValue and serialized by ToCompactString before it is
				// stored as the profile field.
				await standardProfileService.SetProfileField("language",
											 new JValue(languageCode).ToCompactString(),
											 "storage storage_admin", Credential.Me, ct);

				// A cancellation after the write lands in the catch below, so no event is raised
				// even though the field may already have changed.
				ct.ThrowIfCancellationRequested();
			}
			catch (Exception)
			{
				return; // profile property change had error, don't change language
			}

			// Handlers receive null as the previous language here, which tells a profile-driven
			// change apart from a local SetLanguage.
			if (LanguageChanged != null)
				LanguageChanged(null, LanguageInfo.Languages.First(x=>x.LanguageCode== languageCode));
		}
		//*************************************************************

		public StringTable GetTable(string tableId)
		{
			// Always uses the current language. Use LoadTable to target another one.
			return World.LocalizationFormatter.GetTable(Language, tableId);
		}

		public StringTable LoadTable(string tableId, LanguageInfo lang = null)
		{
			// A null language means the current one.
			lang = lang ?? Language;
			return World.LocalizationFormatter.LoadTable(lang, tableId);
		}

		public StringTable LoadTable(string tableId, JToken token, LanguageInfo lang = null)
		{
			lang = lang ?? Language;
			return World.LocalizationFormatter.LoadTable(lang, tableId, token);
		}

		public bool IsTableLoaded(string tableId)
		{
			return World.LocalizationFormatter.IsTableLoaded(Language, tableId);
		}

		//NOTE: FormatString() without LocParams won't call any queries. LocParams are used to fetch query results.

        public string FormatString(LocId locId)
        {
            // The flag picks which formatter overload runs. True, the default, passes the shared
            // empty dictionary, and false passes a null argument array.
            if(DefaultArgumentsPassingIsDictionary)
                return FormatString(locId, null, empty);
            else
                return FormatString(locId, null, (object[])null);
        }

		public string FormatString(LocId locId, LocParams locParams)
		{
            if (DefaultArgumentsPassingIsDictionary)
                return FormatString(locId, locParams, empty);
            else
                return FormatString(locId, locParams, (object[])null);
        }
		
        /// <summary>
        /// Shared by every instance, so anything written into it would be seen by all later calls.
        /// </summary>
        static readonly Dictionary<string, object> empty = new Dictionary<string, object>();

		public string FormatString(LocId locId, Dictionary<string, object> formatParamsDictionary)
        {
            // A fresh LocParams is passed, so no queries are run for this string.
            return World.LocalizationFormatter.FormatString(Language, locId, new LocParams(), formatParamsDictionary);
        }

		public string FormatString(LocId locId, params object[] formatParams)
		{
			return World.LocalizationFormatter.FormatString(Language, locId, new LocParams(), formatParams);
		}

		public string FormatString(LocId locId, LocParams locParams, Dictionary<string, object> formatParamsDictionary)
        {
            return World.LocalizationFormatter.FormatString(Language, locId, locParams ,formatParamsDictionary);
        }

		public string FormatString(LocId locId, LocParams locParams, params object[] formatParams)
		{
			return World.LocalizationFormatter.FormatString(Language, locId, locParams, formatParams);
		}

		public string FormatStringWithParamsPredicate(LocId locId, LocParams locParams, Func<LocalizationComponent, bool> predicate)
        {
            // A literal null binds as the whole params array, so formatParams is null, not an
            // array holding one null.
            return FormatStringWithParamsPredicate(locId, locParams, predicate, null);
        }

		public string FormatStringWithParamsPredicate(LocId locId, LocParams locParams, Func<LocalizationComponent, bool> predicate, params object[] formatParams)
        {
            // The predicate is called once, with this component. When it returns false, the given
            // parameters are dropped in favour of empty ones.
            LocParams finalParams = predicate(this) ? locParams : new LocParams();
            return World.LocalizationFormatter.FormatString(Language, locId, finalParams, formatParams);
        }

		public string ApplyFontFromMyLanguage(string str)
		{
			return World.LocalizationFormatter.ApplyFontFromLanguage(str, Language);
		}

		public string ApplyFontFromLanguage(string str, LanguageInfo info)
		{
			return World.LocalizationFormatter.ApplyFontFromLanguage(str, info);
		}

		public string ApplyFontAsLengthEncode(string str)
		{
			return World.LocalizationFormatter.ApplyFontAsLengthEncode(str, Language, null);
		}

		public string ApplyIdealFont(string str)
		{
			return World.LocalizationFormatter.ApplyIdealFont(str);
		}

		public string ApplyVirtualFont(string str, string virutalFont)
		{
			return World.LocalizationFormatter.ApplyVirtualFont(str, virutalFont);
		}

		public string ApplyFontSize(string str, int size)
		{
			return World.LocalizationFormatter.ApplyFontSize(str, size);
		}

		public string ApplyFontDirection(string str, LocDirection direction)
		{
			return World.LocalizationFormatter.ApplyFontDirection(str, direction);
		}

		public string ApplyFontAlignment(string str, LocAlignment alignment)
		{
			return World.LocalizationFormatter.ApplyFontAlignment(str, alignment);
		}

		/// <summary>
		/// Overload choice follows C# rules: an int argument goes to the long overload, a float to
		/// the double one, and a decimal to this object one.
		/// </summary>
		public string FormatNumber(object obj)
		{
			return World.LocalizationFormatter.FormatNumber(Language, obj);
		}

		public string FormatNumber(string str)
		{
			return World.LocalizationFormatter.FormatNumber(Language, str);
		}

		public string FormatNumber(long i)
		{
			return World.LocalizationFormatter.FormatNumber(Language, i);
		}

		public string FormatNumber(double f)
		{
			return World.LocalizationFormatter.FormatNumber(Language, f);
		}

		public string FormatMoney(object obj)
		{
			return World.LocalizationFormatter.FormatMoney(Language, obj);
		}

		public string FormatDate(DateTime date, string format = null)
		{
			return World.LocalizationFormatter.FormatDate(Language, date, format);
		}

		public string FormatDate(DateTimeOffset date, string format = null)
		{
			return World.LocalizationFormatter.FormatDate(Language, date, format);
		}

		public string FormatName(string name)
		{
			return World.LocalizationFormatter.FormatName(Language, name);
		}

		//*************************************************************
		// native reference
		//*************************************************************

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		/// <summary>
		/// Raised only from an explicit Dispose, never from the finalizer.
		/// </summary>
		protected event Action Disposing;

		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				// An instance that does not own the native object needs no finalizer warning.
				GC.SuppressFinalize(this);
			}
		}

		private void CloseHandle()
		{
			// The handle is destructed at most once and then set to zero, so a repeat call does
			// nothing.
			if (self != IntPtr.Zero && autoDestroy)
			{
				LocalizationComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			// Dispose2 runs first, then the finalizer is suppressed so its warning is not printed.
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		protected virtual void Dispose2(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing, including raising Disposing again.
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

		~LocalizationComponent()
		{
			// Only writes a warning. The native object is released only through Dispose.
			Console.WriteLine("WARNING: Object of type LocalizationComponent was not disposed");
		}

		protected virtual void ConstructNative()
		{
			// Override this to supply a different native object, or to pass autoDestroy false.
			InitSelf(LocalizationComponent_Construct(), true);
		}

		public string GetDeviceLanguageName()
		{
			IntPtr nativeSelf = ((INativeReference)this).Self;
			if (nativeSelf == IntPtr.Zero)
			{
				throw new ObjectDisposedException("LocalizationComponent", "Failed to call LocalizationComponent_GetDeviceLanguageName. LocalizationComponent is disposed.");
			}
			// Marshal.PtrToStringAnsi returns null for a zero pointer, and OnCreate handles that
			// as an empty language.
			return Marshal.PtrToStringAnsi(LocalizationComponent_GetDeviceLanguageName(nativeSelf));
		}

		protected void SetGlueLanguage_private(string language)
		{
			IntPtr nativeSelf = ((INativeReference)this).Self;
			if (nativeSelf == IntPtr.Zero)
			{
				throw new ObjectDisposedException("LocalizationComponent", "Failed to call LocalizationComponent_SetGlueLanguage_private. LocalizationComponent is disposed.");
			}
			LocalizationComponent_SetGlueLanguage_private(nativeSelf, language);
		}

		protected static unsafe StrToIntResult_private StringToInt_private(string str)
		{
			StrToIntResult_private result = default(StrToIntResult_private);
			// result is a stack local, so its address stays fixed during the native call without
			// pinning. The filled copy is returned.
			IntPtr resultPtr = new IntPtr(&result);
			LocalizationComponent_StringToInt_private(str, resultPtr);
			return result;
		}

		//*************************************************************
		// fast access
		//*************************************************************

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// A nonzero level means the member belongs to a base class, so the call is passed down
			// with the level reduced by one.
			if (level != 0)
			{
				base.SetBaseFastValue(token, level - 1, value);
				return;
			}

			switch (token)
			{
				case 1:
					// Assigning the event field here replaces every subscribed handler at once.
					LanguageChanged = (LanguageChangedHandler)value;
					break;
				case 2:
					// Token 2 writes the field directly, while token 7 goes through the Language
					// setter. Both end up changing the same field.
					language = (LanguageInfo)value;
					break;
				case 3:
					self = (IntPtr)value;
					break;
				case 4:
					Disposing = (Action)value;
					break;
				case 5:
					autoDestroy = (bool)value;
					break;
				case 6:
					disposed = (bool)value;
					break;
				case 7:
					Language = (LanguageInfo)value;
					break;
				case 8:
					LanguagePromptNeeded = (bool)value;
					break;
				case 9:
					DefaultArgumentsPassingIsDictionary = (bool)value;
					break;
				case 10:
					// Self is read-only, so its token is accepted and ignored.
					break;
				default:
					// Any token not in the table throws FastAccessException.
					throw new FastAccessException(token);
			}
		}

		/// <summary>
		/// On a static method Synchronized locks on the type, so the lazy fill of fastTokens runs at most
		/// once.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
		{
			if (fastTokens == null)
			{
				const string typeKey = "[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationComponent";
				fastTokens = new Dictionary<FastTokenKey, int>(10)
				{
					[new FastTokenKey(typeKey, "LanguageChanged")] = 1,
					[new FastTokenKey(typeKey, "language")] = 2,
					[new FastTokenKey(typeKey, "self")] = 3,
					[new FastTokenKey(typeKey, "Disposing")] = 4,
					[new FastTokenKey(typeKey, "autoDestroy")] = 5,
					[new FastTokenKey(typeKey, "disposed")] = 6,
					[new FastTokenKey(typeKey, "Language")] = 7,
					[new FastTokenKey(typeKey, "LanguagePromptNeeded")] = 8,
					[new FastTokenKey(typeKey, "DefaultArgumentsPassingIsDictionary")] = 9,
					[new FastTokenKey(typeKey, "Ixtarex.Engine.INativeReference.Self")] = 10,
				};
			}

			int token;
			if (!fastTokens.TryGetValue(fastTokenKey, out token))
			{
				// Names not found here are looked up in Component with level + 1, so base-class
				// tokens carry their depth.
				token = Component.GetFastToken(fastTokenKey, level + 1);
			}
			else
			{
				// The level goes in the bits from 24 up. For example, "language" at level 1 gives
				// 2 | (1 << 24) = 16777218.
				token |= level << 24;
			}
			return token;
		}
	}
}
