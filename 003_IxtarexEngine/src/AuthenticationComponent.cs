/*
 * Connects the engine's native authentication object to the online platform: it holds the current
 * Session, opens anonymous client sessions or server sessions with super credentials, and links
 * accounts through transfer codes. Native getters supply the anonymous username and password and a
 * JSON device-info string, which OnStart parses on clients into DeviceInfosImpl. OnUpdate then
 * polls the native GDID until it is non-empty, completing the task that DeviceId hands out.
 * Session attempts report through OpenSessionSucceded, OpenSessionFailed and world events for bans
 * and required upgrades, and an upgrade flag blocks later anonymous attempts via CanMakeRequests.
 * The native pointer given to InitSelf is released through Dispose, and the fast-access members
 * map member names to numeric tokens that SetFastValue uses to write fields by number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using static Ixtarex.OnlinePlatform.Configuration;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using Ixtarex.Aspects;
using GL.Online.Base.Data;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode]
	[Component("Online Platform/Authentication")]
	public class AuthenticationComponent : Component, IDisposable, INativeReference, IFastAccess
	{
		/// <summary>
		/// Read-only view of device details; GDID is a task rather than a string because the native
		/// value may only become available some frames after start.
		/// </summary>
		public interface IDeviceInfos
		{
			string Model { get; }
			string Carrier { get; }
			string Country { get; }
			string Language { get; }
			string Firmware { get; }
			string GLDID { get; }
			Task<string> GDID { get; }
			uint Width { get; }
			uint Height { get; }
			string ResolutionStr { get; }
		}

		/// <summary>
		/// Stays null on servers, since only OnStart on a client creates it.
		/// </summary>
		private DeviceInfosImpl infos;

		[TemplateIgnore]
		public IDeviceInfos DeviceInfos { get { return infos; } }

		[TemplateIgnore]
		[Browsable(true)]
		public Session Session { get; private set; }

		[TemplateIgnore]
		[Browsable(true)]
		public Credential FedId { get { var session = Session; return session == null ? World.Client.CurrentClientMode == ClientComponent.ClientMode.Offline ? AnonymousCredential : default(Credential) : session.FedId; } }

		[TemplateIgnore]
		[Browsable(true)]
		public Credential AnonymousCredential { get { return (Credential)(GameApplication.Instance.Args.Credential ?? (string)new Credential(CredentialType.anonymous, AnonymousUsername)); } }

		[TemplateIgnore]
		[Browsable(true)]
		public string Password { get { return GameApplication.Instance.Args.Password ?? AnonymousPassword; } }

		[TemplateIgnore]
		public Task<string> DeviceId
		{
			// Fallback order: argument value, then the device-info GDID task (which may still be
			// pending), then a completed "default" value when no device info exists, as on
			// servers.
			get
			{
				if (GameApplication.Instance.Args.DeviceId != null)
					return Task.FromResult(GameApplication.Instance.Args.DeviceId);
				else if (DeviceInfos != null)
					return DeviceInfos.GDID;
				else
					return Task.FromResult("default");
			}
		}

		[TemplateIgnore]
		[Browsable(true)]
		public string SuperPassword { get; protected set; }

		[TemplateIgnore]
		[Browsable(true)]
		public Credential SuperCredential { get; protected set; }

		[TemplateIgnore]
		[Browsable(true)]
		public bool IsUpgradeRequired { get; private set; }

		[TemplateIgnore]
		[Browsable(true)]
		public bool IsMandatoryUpdate { get; private set; }

		[TemplateIgnore]
		[Browsable(true)]
		public bool CanMakeRequests
		{
			// The session-opening paths here only ever set these two flags to true, so once either
			// is raised OpenAnonymousSession returns false at once.
			get { return !IsUpgradeRequired && !IsMandatoryUpdate; }
		}

		public List<string> InitialScopes { get; set; }

		/// <summary>
		/// Used by the one-argument OpenAnonymousSession overload, so editing this list changes the
		/// scopes every later anonymous open asks for.
		/// </summary>
		public List<string> InitialScopesClient { get; set; } = new List<string> { "auth", "lobby", "config" };
		/// <summary>
		/// Used by the one-argument OpenGameServerSession overload with the super credentials.
		/// </summary>
		public List<string> InitialScopesServer { get; set; } = new List<string> { "storage_restricted", "chat", "message", "storage_ro", "leaderboard_override", "social_trophies", "storage", "social_group", "leaderboard_ro", "social_event", "clusters", "config", "message_secured", "leaderboard_restricted", "message_broadcast", "alert", "auth", "lobby", "leaderboard", "social", "social_clan" };

		/// <summary>
		/// Set true when an anonymous open fails with UserBannedException, and back to false after
		/// any anonymous attempt that finishes without an exception.
		/// </summary>
		public bool IsFullyBanned { get; private set; }

		/// <summary>
		/// Milliseconds; the default 10 * 1000 gives OpenAnonymousSession ten seconds to obtain the
		/// device id.
		/// </summary>
		public int DeviceIdTimeOut { get; set; } = 10 * 1000;

		public delegate void OpenSessionHandler(AuthenticationComponent sender, Session session);
		/// <summary>
		/// Raised for the stored Session and also for sessions from OpenSessionForUser, which are
		/// not stored, so GetClientSessionAsync compares the raised session with Session.
		/// </summary>
		public event OpenSessionHandler OpenSessionSucceded;

		public event EventHandler<Exception> OpenSessionFailed;

		/// <summary>
		/// Handlers receive a TaskCompletionSource and must complete it before the link request is
		/// sent; DoLinkAnonymousSession refuses to run when no handler is attached.
		/// </summary>
		public event EventHandler<TaskCompletionSource<bool>> WillLinkAccount;

		/// <summary>
		/// Action is "create" when raised by GetTransferCode and "use" when raised by
		/// LinkAnonymousSession.
		/// </summary>
		public event EventHandler<TransferCodeActionData> TransferCodeAction;

		/// <summary>
		/// Result holds the HTTP status, or 0 when a failed request came back without a response.
		/// </summary>
		public class TransferCodeActionData
		{
			public string Action { get; }
			public string Code { get; }
			public HttpStatusCode? Result { get; }

			public TransferCodeActionData(string action, string code, HttpStatusCode? result)
			{
				Action = action;
				Code = code;
				Result = result;
			}
		}

		/// <summary>
		/// Built from the native device-info JSON; only Country and Language can change afterwards,
		/// through Update.
		/// </summary>
		private class DeviceInfosImpl : IDeviceInfos
		{
			public string Model { get; }
			public string Carrier { get; }
			public string Country { get; private set; }
			public string Language { get; private set; }
			public string Firmware { get; }
			public string GLDID { get; }
			public Task<string> GDID { get { return gdidTcs.Task; } }
			public uint Width { get; }
			public uint Height { get; }
			/// <summary>
			/// For example width 1920 and height 1080 give "1920x1080"; a missing or zero dimension
			/// yields null instead of a string like "0x1080".
			/// </summary>
			public string ResolutionStr { get { return Width == 0 || Height == 0 ? null : $"{Width}x{Height}"; } }

			/// <summary>
			/// Completed by OnUpdate once the native value is non-empty; the DeviceId property
			/// hands its Task out before that point.
			/// </summary>
			public TaskCompletionSource<string> gdidTcs { get; } = new TaskCompletionSource<string>();

			public DeviceInfosImpl(JObject obj)
			{
				// Update fills Country and Language, so the constructor only reads the fields that
				// never change.
				Update(obj);
				Model = obj.SafeGetString("model");
				Carrier = obj.SafeGetString("carrier");
				GLDID = obj.SafeGetString("gldid");
				Firmware = obj.SafeGetString("firmware");
				Width = obj.SafeGet<uint>("width");
				Height = obj.SafeGet<uint>("height");
			}

			/// <summary>
			/// Only the two fields with private setters are refreshed; the rest keep their
			/// construction-time values.
			/// </summary>
			public void Update(JObject obj)
			{
				Country = obj.SafeGetString("country");
				Language = obj.SafeGetString("language");
			}
		}

		public AuthenticationComponent()
		{
			InitialScopes = new List<string>();
			GameApplication.Arguments args = GameApplication.Instance.Args;
			// Both super arguments are required; the credential arrives as a string and is
			// converted to Credential here.
			if (args.SuperCredential != null && args.SuperPassword != null)
			{
				SuperPassword = args.SuperPassword;
				SuperCredential = (Credential)args.SuperCredential;
			}
		}

		/// <summary>
		/// OpenAnonymousSession runs its whole body through this object's RunTask together with the
		/// caller's token.
		/// </summary>
		NonConcurrentTask<ResultWithException> openSession = new NonConcurrentTask<ResultWithException>(1);

		/// <summary>
		/// When false, CloseHandle leaves the native object alone and InitSelf has already
		/// suppressed finalization.
		/// </summary>
		bool autoDestroy = true;

		private void NativeQuerySelfAlias()
		{
			// Fire-and-forget, so the native caller gets no result; the alias arrives later
			// through the ALIAS_RECEIVED GUI event.
			MoreAsync.FireAndForgetTask(_NativeQuerySelfAlias(CancellationToken));
		}

		private async Task _NativeQuerySelfAlias(CancellationToken ct)
		{
			string alias = await World.Authentication.Session.CreateAlias(ct);
			// Checked after the await so that no event is dispatched if the component's token was
			// cancelled while the alias was being created.
			ct.ThrowIfCancellationRequested();

			World.GUI.DispatchEvent("ALIAS_RECEIVED", new
			{
				Alias = alias
			});
		}

		private void InitNativeOverrides()
		{
			// Without a GUI nothing is registered, and DeinitNativeOverrides makes the same check
			// before removing the override.
			if (World.GUI != null)
				World.GUI.OverrideNativeFunction("QuerySelfAlias", NativeQuerySelfAlias, true);
		}

		private void DeinitNativeOverrides()
		{
			if (World.GUI != null)
				World.GUI.RemoveNativeFunctionOverride("QuerySelfAlias");
		}

		public override void OnStart()
		{
			base.OnStart();
			if (World.Synchronization.IsClient)
			{
				// The native JSON string is parsed once here; servers skip it, which is why infos
				// and DeviceInfos stay null there.
				infos = new DeviceInfosImpl(Json.LoadObject(this.DeviceInfo_private));
			}
			InitNativeOverrides();
		}

		public override void OnStop()
		{
			base.OnStop();
			DeinitNativeOverrides();
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// Polled every update on clients until the task completes; afterwards the native
			// getter is no longer called.
			if (World.Synchronization.IsClient && !infos.gdidTcs.Task.IsCompleted)
			{
				string gdid = GDID_private;
				// A null or empty value means the id is not ready yet, so polling continues next
				// update.
				if (!string.IsNullOrEmpty(gdid))
					infos.gdidTcs.TrySetResult(gdid);
			}
		}

		public async Task<Session> GetClientSessionAsync(CancellationToken ct)
		{
			// Server sessions come from OpenGameServerSession, so waiting here for a client
			// session is rejected outright.
			if (World.Synchronization.IsServer)
				throw new InvalidOperationException("AwaitClientSession should never be called on a server");

			// An already open session returns at once without subscribing to anything.
			if (Session?.IsOpen == true)
				return Session;

			// Completed either by the matching OpenSessionSucceded event or by cancellation of ct
			// through the registration below.
			TaskCompletionSource<Session> tcs = new TaskCompletionSource<Session>();
			using (ct.Register(() => tcs.TrySetCanceled()))
			{
				OpenSessionHandler handler = (AuthenticationComponent sender, Session session) =>
				{
					// Sessions from OpenSessionForUser also raise the event but differ from the
					// stored Session, so they do not complete this wait.
					if (this.Session == session)
						tcs.SetResult(session);
				};
				try
				{
					// The handler is removed in finally so that a cancelled or finished wait
					// leaves no subscription behind.
					OpenSessionSucceded += handler;
					return await tcs.Task;
				}
				finally
				{
					OpenSessionSucceded -= handler;
				}
			}
		}

		[Verb("Connect")]
		public void _Connect()
		{
			// Posting runs Connect on the world's context instead of the caller's thread; the
			// returned task is not observed.
			World.Context.Post(x => Connect(CancellationToken), null);
		}

		public Task<ResultWithException> Connect(CancellationToken ct)
		{
			return OpenAnonymousSession(ct);
		}

		public void Disconnect()
		{
			Session?.Close();
		}

		public async Task<ResultWithException> OpenGameServerSession(CancellationToken ct)
		{
			return await OpenGameServerSession(InitialScopesServer, ct);
		}

		public async Task<ResultWithException> OpenGameServerSession(List<string> initialScope, CancellationToken ct)
		{
			// An already open session counts as success and no second session is opened.
			if (Session != null && Session.IsOpen)
				return true;

			// Acquire server auth infos
			Federation federation = World.OnlinePlatform.Federation;

			try
			{
				Credential superCredential = SuperCredential;
				string superPassword = SuperPassword;
				// DeviceId is awaited first, so on a server with no argument this resolves to the
				// "default" id; no device parameters are sent.
				Session = await federation.OpenSession(superCredential, superPassword, await DeviceId, null, initialScope, ct);
				ct.ThrowIfCancellationRequested();
			}
			catch (UpgradeRequiredException e)
			{
				// Upgrade failures are rethrown before the general handler, so they reach the
				// caller as exceptions rather than as a failed result.
				throw e;
			}
			catch (Exception e)
			{
				// Only online-request exceptions are turned into a returned result; anything else
				// propagates.
				if (!(e is IOnlineRequestException))
					throw;
				return e;
			}

			// True only when a session exists and is open; the result converts from bool or
			// Exception.
			return Session?.IsOpen == true;
		}


		public async Task<ResultWithException> OpenAnonymousSession(CancellationToken ct)
		{
			return await OpenAnonymousSession(InitialScopesClient, ct);
		}

		public async Task<ResultWithException> OpenAnonymousSession(List<string> initialScope, CancellationToken ct)
		{
			// The body runs inside openSession, and its bool or exception result becomes the
			// ResultWithException returned here.
			return await openSession.RunTask(async () =>
			{

				// After an upgrade or mandatory-update flag is set, no request is made and false
				// is returned.
				if (!CanMakeRequests)
					return false;

				if (Session != null && Session.IsOpen)
					return true;

				try
				{
					Federation federation = await World.OnlinePlatform.FederationFor(GameApplication.Instance.ClientId, ct);

					string deviceId;
					using (CancellationTokenSource lcts = CancellationTokenSource.CreateLinkedTokenSource(ct))
					{
						// The linked source fires on either the caller's token or the
						// DeviceIdTimeOut delay, so both end up raising OnlineRequestTimeout
						// below.
						lcts.CancelAfter(new AsyncTimeout(DeviceIdTimeOut));
						// With this flag WithCancellation is expected to return rather than throw
						// on cancellation, which is why IsCancellationRequested is checked right
						// after.
						deviceId = await DeviceId.WithCancellation(false, lcts.Token);
						if (lcts.IsCancellationRequested)
							throw new OnlineRequestTimeout("DeviceId timeout");
					}

					// DeviceInfos must be non-null here, which only holds on clients after
					// OnStart; language comes from localization rather than from the device JSON.
					Dictionary<string, object> parameters = new Dictionary<string, object>
					{
						["firmware"] = DeviceInfos.Firmware,
						["country"] = DeviceInfos.Country,
						["carrier"] = DeviceInfos.Carrier,
						["model"] = DeviceInfos.Model,
						["resolution"] = DeviceInfos.ResolutionStr,
						["firmware"] = DeviceInfos.Firmware,
						["language"] = World.Localization.Language.LanguageCode,
					};
					Session = await federation.OpenSession(AnonymousCredential, Password, deviceId, parameters, initialScope, ct);
					ct.ThrowIfCancellationRequested();

					if (Session.IsOpen)
					{
						// Ban notices arriving later on the open session are forwarded through
						// Session_UserBanned.
						Session.UserBanned += Session_UserBanned;

						ConfigStatus status = await Session.Federation.GetEveStatus(ct);
						ct.ThrowIfCancellationRequested();
						// The status check runs before the success event, so handlers of
						// OpenSessionSucceded already see IsMandatoryUpdate set.
						IsMandatoryUpdate = (status == ConfigStatus.MandatoryUpdate);
						OnOpenSessionSucceded(Session);
					}

					// Also reached when the session came back not open; in that case no success
					// event is raised.
					IsFullyBanned = false;
				}
				catch (Exception e)
				{
					// Non-online exceptions propagate out of RunTask unchanged.
					if (!(e is IOnlineRequestException))
						throw;
					// Bans and required upgrades raise their own world events and never
					// OpenSessionFailed; only the remaining online errors do.
					if (e is UserBannedException)
					{
						IsFullyBanned = true;
						OnUserBanned(((UserBannedException)e).BanInfo);
					}
					else if (e is UpgradeRequiredException)
					{
						IsUpgradeRequired = true;
						World.RaiseEvent<ClientLink.EventArgs>(ClientLink.UpgradeRequired, new ClientLink.EventArgs(World.Client.CurrentClientLink));
					}
					else
					{
						OnOpenSessionFailed(e);
					}
					// The exception becomes the result, so callers see failure without a throw.
					return e;
				}

				return Session?.IsOpen == true;
			}, ct);
		}

		private void Session_UserBanned(object sender, UserBannedException ex)
		{
			// Forwards the ban info to the same world event used when a ban stops the open itself.
			OnUserBanned(ex.BanInfo);
		}

		/// <summary>
		/// Opens a session for another credential using the super credentials; the result is
		/// returned but never stored in Session.
		/// </summary>
		public async Task<Session> OpenSessionForUser(Credential credential, string deviceId, string clientId, List<string> initialScopes = null, CancellationToken ct = default)
		{
			Session session = null;
			try
			{
				Federation federation = await World.OnlinePlatform.FederationFor(clientId, ct);
				var parameters = new Dictionary<string, object>
				{
				};
				// deviceId and initialScopes are passed through as given; null scopes are handed
				// on unchanged.
				var sessionForUser = await federation.OpenSessionForUser(SuperCredential, SuperPassword, credential, deviceId, null, initialScopes, ct);
				session = sessionForUser;
				if (session.IsOpen)
				{
					OnOpenSessionSucceded(session);
				}
			}
			catch (UserBannedException ex1)
			{
				// Bans raise the world event and are then rethrown, unlike in
				// OpenAnonymousSession, where they become a result.
				OnUserBanned(ex1.BanInfo);
				throw ex1;
			}
			catch (UpgradeRequiredException ex2)
			{
				throw ex2;
			}
			catch (Exception ex)
			{
				if (!(ex is IOnlineRequestException))
					throw;
				// Other online failures raise OpenSessionFailed and fall through to return null.
				OnOpenSessionFailed(ex);
			}
			// Null after a handled failure; otherwise the session, which may still be closed.
			return session;
		}

		private FedRequestMessage GetLinkAnonymousRequest(string accessToken)
		{
			// The request is bound to the Session current at build time, so it must already be
			// open with the transfer code authorized.
			FedRequestMessage request = new FedRequestMessage(OnlineService.Authentication, "users/me/credentials", Session)
			{
				Method = HttpMethod.Post
			};
			request.Parameters["access_token"] = accessToken;
			// "relink_all" and resolve_conflicts false are sent as plain strings alongside the
			// anonymous credential and password being linked.
			request.Parameters["if_exists"] = "relink_all";
			request.Parameters["resolve_conflicts"] = false.ToString();
			request.Parameters["credential"] = AnonymousCredential;
			request.Parameters["password"] = AnonymousPassword;
			return request;
		}

		/// <summary>
		/// Returns OK only after the link and reconnect succeed; an online failure yields its HTTP
		/// status, or 0 without a response.
		/// </summary>
		private async Task<HttpStatusCode> DoLinkAnonymousSession(string transferCode, CancellationToken ct)
		{
			if (World.IsServer())
				throw new InvalidOperationException("This operation is client-only");

			// A handler is required because the link step below waits for a handler to complete
			// saveComplete.
			if (WillLinkAccount == null)
				throw new InvalidOperationException("There must be a handler for WillLinkAccount");

			try
			{
				Session session = World.Authentication.Session;
				// The transfer code is exchanged for an access token before anything is saved or
				// linked.
				string accessToken = await session.AuthorizeTransferCode(transferCode, ct);
				ct.ThrowIfCancellationRequested();

				TaskCompletionSource<bool> saveComplete = new TaskCompletionSource<bool>();
				using (ct.Register(() => saveComplete.TrySetCanceled()))
				{
					// If the handler faults or cancels saveComplete, the await throws and no link
					// request is sent.
					WillLinkAccount(this, saveComplete);
					await saveComplete.Task;
					ct.ThrowIfCancellationRequested();
				}

				using (FedRequestMessage linkRequest = GetLinkAnonymousRequest(accessToken))
				{
					// Only after the link request succeeds does the client reconnect, so the new
					// credentials take effect on the next session.
					await session.Federation.SendRequest(linkRequest, ct);
					ct.ThrowIfCancellationRequested();

					await World.Client.Reconnect(ct);

					ct.ThrowIfCancellationRequested();
					return HttpStatusCode.OK;
				}
			}
			catch (OnlineRequestFailedException e)
			{
				// Other exception types, such as cancellation, pass on to LinkAnonymousSession.
				return e.Response?.StatusCode ?? 0;
			}
		}

		public async Task<bool> LinkAnonymousSession(string transferCode, CancellationToken ct)
		{
			try
			{
				// Raises TransferCodeAction with "use" and the status, then returns true only for
				// OK.
				HttpStatusCode statusCode = await DoLinkAnonymousSession(transferCode, ct);
				ct.ThrowIfCancellationRequested();

				TransferCodeAction?.Invoke(this, new TransferCodeActionData("use", transferCode, statusCode));
				return statusCode == HttpStatusCode.OK;
			}
			catch (OperationCanceledException)
			{
				// Cancellation and timeouts return false without raising TransferCodeAction.
				return false;
			}
			catch (TimeoutException)
			{
				return false;
			}
		}

		public async Task<TransferCode> GetTransferCode(CancellationToken ct)
		{
			if (World.IsServer())
				throw new InvalidOperationException("This operation is client-only");

			// Stays null on failure, so the event below then carries a null code.
			TransferCode transferCode = null;
			HttpStatusCode statusCode = HttpStatusCode.OK;
			try
			{
				transferCode = await Session.GetTransferCode(ct);
				ct.ThrowIfCancellationRequested();
			}
			catch (OnlineRequestFailedException e)
			{
				// A failed request is reported through the status, and the method returns null
				// instead of throwing.
				statusCode = e.Response?.StatusCode ?? 0;
			}

			// Raised on every call that does not throw, for success and handled failure alike.
			TransferCodeAction?.Invoke(this, new TransferCodeActionData("create", transferCode?.Code, statusCode));
			return transferCode;
		}

		protected virtual void OnOpenSessionSucceded(Session session)
		{
			OpenSessionSucceded?.Invoke(this, session);
		}

		protected virtual void OnOpenSessionFailed(Exception e)
		{
			OpenSessionFailed?.Invoke(this, e);
		}

		protected virtual void OnUserBanned(BannedFrom bannedFrom)
		{
			// Ban details go out as a world event instead of a component event, so listeners
			// subscribe on the World.
			World.RaiseEvent<BannedFrom>(ClientLink.UserBanned, bannedFrom);
		}

		[TemplateIgnore]
		IntPtr INativeReference.Self { get { return self; } }


		[TemplateIgnore(true)]
		IntPtr self = IntPtr.Zero;

		protected event Action Disposing;
		bool disposed = false;

		/// <summary>
		/// Passing autoDestroy false leaves the native object to its other owner: CloseHandle will
		/// not destroy it and no finalizer runs.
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
		/// Each getter returns a native ANSI string pointer that is marshalled into a new managed
		/// string on every property access.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern void AuthenticationComponent_Destruct(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr AuthenticationComponent_GetAnonymousUsername(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr AuthenticationComponent_GetAnonymousPassword(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr AuthenticationComponent_GetAnonymousCredentialType(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr AuthenticationComponent_GetDeviceInfo_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr AuthenticationComponent_GetGDID_private(IntPtr self);

		private void CloseHandle()
		{
			// Clearing self after destruction makes repeated calls do nothing.
			if (self != IntPtr.Zero && autoDestroy)
			{
				AuthenticationComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			// SuppressFinalize after cleanup stops the finalizer warning from being printed for a
			// disposed object.
			Dispose2(true);

			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((System.IDisposable)this).Dispose();
		}


		/// <summary>
		/// The disposed flag makes a second call do nothing; the Disposing handlers run only when
		/// disposing is true, while the native handle is closed either way.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				// If disposing equals true, dispose all managed 
				// and unmanaged resources.
				if (disposing)
				{
					// Dispose managed resources.
					Action d = Disposing;
					if (d != null)
						d();
				}

				// Call the appropriate methods to clean up 
				// unmanaged resources here.
				// If disposing is false, 
				// only the following code is executed.
				CloseHandle();

				// Note disposing has been done.
				disposed = true;

			}
		}

		~AuthenticationComponent()
		{
			// Only reached when neither Dispose nor InitSelf with autoDestroy false suppressed
			// finalization; it prints a warning and releases nothing.
			System.Console.WriteLine("WARNING: Object of type AuthenticationComponent was not disposed");
		}

		/// <summary>
		/// Each read calls into native code with the current self pointer; Marshal.PtrToStringAnsi
		/// returns null for a zero pointer.
		/// </summary>
		public string AnonymousPassword { get { return Marshal.PtrToStringAnsi(AuthenticationComponent_GetAnonymousPassword(((INativeReference)this).Self)); } }
		public string AnonymousUsername { get { return Marshal.PtrToStringAnsi(AuthenticationComponent_GetAnonymousUsername(((INativeReference)this).Self)); } }
		protected string DeviceInfo_private { get { return Marshal.PtrToStringAnsi(AuthenticationComponent_GetDeviceInfo_private(((INativeReference)this).Self)); } }
		protected string GDID_private { get { return Marshal.PtrToStringAnsi(AuthenticationComponent_GetGDID_private(((INativeReference)this).Self)); } }
		public string AnonymousCredentialType { get { return Marshal.PtrToStringAnsi(AuthenticationComponent_GetAnonymousCredentialType(((INativeReference)this).Self)); } }

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// A level above zero means the token belongs to a base class. The level is lowered by
			// one on each step up, matching the shift in GetFastToken.
			if (level > 0)
			{
				base.Set_FastValue(token, level - 1, value);
				return;
			}

			//This is generated: no need to bother about it
			switch (token)
			{
				// Computed or get-only members still own tokens but have nothing to write, so
				// their cases do nothing.
				case 11: break;//public Ixtarex.Engine.AuthenticationComponent.IDeviceInfos Ixtarex.Engine.AuthenticationComponent.DeviceInfos {Ixtarex.Engine.AuthenticationComponent.IDeviceInfos get;}
				case 13: break;//public Ixtarex.OnlinePlatform.Credential Ixtarex.Engine.AuthenticationComponent.FedId {Ixtarex.OnlinePlatform.Credential get;}
				case 14: break;//public Ixtarex.OnlinePlatform.Credential Ixtarex.Engine.AuthenticationComponent.AnonymousCredential {Ixtarex.OnlinePlatform.Credential get;}
				case 15: break;//public string Ixtarex.Engine.AuthenticationComponent.Password {string get;}
				case 16: break;//public System.Threading.Tasks.Task`1<string> Ixtarex.Engine.AuthenticationComponent.DeviceId {System.Threading.Tasks.Task`1[System.String] get;}
				case 21: break;//public bool Ixtarex.Engine.AuthenticationComponent.CanMakeRequests {bool get;}
				case 27: break;
				case 28: break;//public string Ixtarex.Engine.AuthenticationComponent.AnonymousPassword {string get;}
				case 29: break;//public string Ixtarex.Engine.AuthenticationComponent.AnonymousUsername {string get;}
				case 30: break;//protected string Ixtarex.Engine.AuthenticationComponent.DeviceInfo_private {string get;}
				case 31: break;//protected string Ixtarex.Engine.AuthenticationComponent.GDID_private {string get;}
				case 32: break;//public string Ixtarex.Engine.AuthenticationComponent.AnonymousCredentialType {string get;}
				//<generated-code>
				case 1: infos = (AuthenticationComponent.DeviceInfosImpl)value; break;//private Ixtarex.Engine.AuthenticationComponent.DeviceInfosImpl Ixtarex.Engine.AuthenticationComponent.infos
				case 2: OpenSessionSucceded = (Ixtarex.Engine.AuthenticationComponent.OpenSessionHandler)value; break;//public event Ixtarex.Engine.AuthenticationComponent.OpenSessionHandler Ixtarex.Engine.AuthenticationComponent.OpenSessionSucceded
				case 3: OpenSessionFailed = (System.EventHandler<System.Exception>)value; break;//public event System.EventHandler`1<System.Exception> Ixtarex.Engine.AuthenticationComponent.OpenSessionFailed
				case 4: WillLinkAccount = (System.EventHandler<System.Threading.Tasks.TaskCompletionSource<bool>>)value; break;//public event System.EventHandler`1<System.Threading.Tasks.TaskCompletionSource`1<System.Boolean>> Ixtarex.Engine.AuthenticationComponent.WillLinkAccount
				case 5: TransferCodeAction = (System.EventHandler<Ixtarex.Engine.AuthenticationComponent.TransferCodeActionData>)value; break;//public event System.EventHandler`1<Ixtarex.Engine.AuthenticationComponent.TransferCodeActionData> Ixtarex.Engine.AuthenticationComponent.TransferCodeAction
				case 6: openSession = (Ixtarex.Util.NonConcurrentTask<ResultWithException>)value; break;//private Ixtarex.Util.NonConcurrentTask`1<ResultWithException> Ixtarex.Engine.AuthenticationComponent.openSession
				// Writing self here bypasses InitSelf, so autoDestroy and finalization keep their
				// current settings.
				case 7: self = (System.IntPtr)value; break;//System.IntPtr Ixtarex.Engine.AuthenticationComponent.self
				case 8: Disposing = (System.Action)value; break;//protected event System.Action Ixtarex.Engine.AuthenticationComponent.Disposing
				case 9: autoDestroy = (bool)value; break;//private bool Ixtarex.Engine.AuthenticationComponent.autoDestroy
				case 10: disposed = (bool)value; break;//bool Ixtarex.Engine.AuthenticationComponent.disposed
				case 12: Session = (Ixtarex.OnlinePlatform.Session)value; break;//public Ixtarex.OnlinePlatform.Session Ixtarex.Engine.AuthenticationComponent.Session {Ixtarex.OnlinePlatform.Session get;private set;}
				case 17: SuperPassword = (System.String)value; break;
				case 18: SuperCredential = (Ixtarex.OnlinePlatform.Credential)value; break;
				case 19: IsUpgradeRequired = (System.Boolean)value; break;
				case 20: IsMandatoryUpdate = (System.Boolean)value; break;
				case 22: InitialScopesClient = (System.Collections.Generic.List<System.String>)value; break;
				case 23: InitialScopesServer = (System.Collections.Generic.List<System.String>)value; break;
				case 24: InitialScopes = (System.Collections.Generic.List<System.String>)value; break;
				case 25: IsFullyBanned = (System.Boolean)value; break;//public bool Ixtarex.Engine.AuthenticationComponent.IsFullyBanned {bool get;private set;}
				case 26: DeviceIdTimeOut = (System.Int32)value; break;//public int Ixtarex.Engine.AuthenticationComponent.DeviceIdTimeOut {int get;set;}
				//</generated-code>
				default: throw new FastAccessException(token);
			}
		}

		/// <summary>
		/// Filled once on the first GetFastToken call and shared by every instance.
		/// </summary>
		static Dictionary<FastTokenKey, int> fastTokens;

		/// <summary>
		/// Synchronized on a static method takes a lock on the type, so two threads cannot both
		/// build fastTokens the first time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
		{
			//This is generated: no change to do here
			if (fastTokens == null)
				fastTokens = new Dictionary<FastTokenKey, int>
				{
					//<generated-code>
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "infos"), 1},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "OpenSessionSucceded"), 2},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "OpenSessionFailed"), 3},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "WillLinkAccount"), 4},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "TransferCodeAction"), 5},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "openSession"), 6},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "self"), 7},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "Disposing"), 8},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "autoDestroy"), 9},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "disposed"), 10},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "DeviceInfos"), 11},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "Session"), 12},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "FedId"), 13},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "AnonymousCredential"), 14},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "Password"), 15},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "DeviceId"), 16},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "SuperPassword"), 17},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "SuperCredential"), 18},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "IsUpgradeRequired"), 19},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "IsMandatoryUpdate"), 20},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "CanMakeRequests"), 21},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "InitialScopesClient"), 22},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "InitialScopesServer"), 23},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "InitialScopes"), 24},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "IsFullyBanned"), 25},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "DeviceIdTimeOut"), 26},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "Ixtarex.Engine.INativeReference.Self"), 27},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "AnonymousPassword"), 28},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "AnonymousUsername"), 29},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "DeviceInfo_private"), 30},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "GDID_private"), 31},
					{ new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AuthenticationComponent", "AnonymousCredentialType"), 32},
					//</generated-code>
				};

			int ch;
			// Names not found here are looked up in Component with level raised by one, so
			// base-class tokens come back carrying a higher level.
			if (!fastTokens.TryGetValue(fastTokenKey, out ch))
				ch = Ixtarex.Engine.Component.GetFastToken(fastTokenKey, level + 1);
			else
				ch |= level << 24;
			// The level sits in the top byte above the token; for example "Session" at level 2
			// gives 12 | (2 << 24) = 33554444.
			return ch;
		}
	}
}
