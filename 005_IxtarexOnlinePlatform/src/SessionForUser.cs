/*
 * Opens a session that acts as one user while authenticating with another account's credential and
 * password. GetSessionForUser checks its arguments, builds the session with forUser as its own
 * credential and an empty password, and opens it. The overridden GetAuthorizeRequest then adds the
 * super account's username, type and password next to the target user's name and type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
	public class SessionForUser : Session
	{
		public Credential Super { get; private set; }
		public string SuperPassword { get; private set; }

		protected SessionForUser(Federation fed, Credential credential, string password, Credential forUser, string deviceId) : base(fed, forUser, "", deviceId)
		{
			this.Super = credential;
			this.SuperPassword = password;
		}

		public static async Task<SessionForUser> GetSessionForUser(Federation fed, Credential credential, string password, Credential forUser, string deviceId, IReadOnlyDictionary<string, object> deviceArgs = null, List<string> initialScopes = null, CancellationToken ct = default(CancellationToken))
		{
			Log.Debug(string.Format("[{0}] GetSession for user {1}, deviceId: {2}, initial scopes[{3}]", new object[]
			{
				credential,
				forUser.ToString(),
				deviceId,
				Session.FormatScopes(initialScopes)
			}), "Online");

			// Checks run in order, so a null password is reported before any credential problem; a
			// null device id becomes "Unknown" instead of failing.
			if (password == null)
			{
				throw new System.ArgumentNullException("Password");
			}

			if (deviceId == null)
			{
				deviceId = "Unknown";
			}

			if (credential.IsMe)
			{
				throw new System.ArgumentException("credential cannot be \"Me\"");
			}

			if (!credential.IsValid)
			{
				throw new System.ArgumentException("credential invalid");
			}

			if (!forUser.IsValid)
			{
				throw new System.ArgumentException("forUser credential invalid");
			}

			if (forUser.IsMe)
			{
				throw new System.ArgumentException("forUser credential cannot be \"Me\"");
			}


			SessionForUser session = new SessionForUser(fed, credential, password, forUser, deviceId);

			// Removes "auth" from the caller's own list, which is changed in place, since "auth"
			// is passed to Open on its own as the first scope list.
			if (initialScopes != null)
			{
				initialScopes.Remove("auth");
			}

			await session.Open(new List<string>{ "auth" }, initialScopes, deviceArgs, ct);

			// Turns a cancellation that Open did not act on into an exception instead of returning
			// the session.
			ct.ThrowIfCancellationRequested();

			return session;
		}

		protected override FedRequestMessage GetAuthorizeRequest(List<string> scopes, IReadOnlyDictionary<string, object> deviceArgs)
		{
			// The base request is built first and these parameters are written over it, so they
			// replace any of the same names it already set.
			FedRequestMessage msg = base.GetAuthorizeRequest(scopes, deviceArgs);

			msg.Parameters["username"          ] = Super.Username;
			msg.Parameters["credential_type"   ] = Super.CredentialType.ToString();
			msg.Parameters["password"          ] = SuperPassword;
			msg.Parameters["for_username"      ] = Credential.Username;
			msg.Parameters["for_credential_type"] = Credential.CredentialType.ToString();
			return msg;
		}

	}
}
