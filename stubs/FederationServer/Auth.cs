// Stand-in for the authentication service: authorize (password check, scopes, transfer codes,
// bans), users, linked credentials, devices, transfer codes, aliases and encrypted tokens. An
// account's existence is answered to a client id without a session ("users/{credential}"). An
// account is made the first time a credential authorizes; its password is the one given then.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Auth
    {
        readonly Server server;
        readonly System.Collections.Generic.Dictionary<string, Account> transferCodes = new System.Collections.Generic.Dictionary<string, Account>();
        readonly byte[] secret = Guid.NewGuid().ToByteArray();

        public Auth(Server server)
        {
            this.server = server;
            server.Route(Handle, "authorize", "users", "devices", "games", "encrypt_token");
        }

        /// <summary>Bans an account: its next authorize answers 403 naming the asset and text that explain the ban.</summary>
        public void Ban(string credential, string assetName, string textId, string error = "banned")
        {
            lock (server)
                server.AccountsByCredential[credential].Ban = new JObject { ["asset_name"] = assetName, ["text_id"] = textId, ["error"] = error };
        }

        void Handle(Call call)
        {
            var path = call.Path;
            if (path[0] == "authorize")
                Authorize(call);
            else if (path[0] == "users" && path.Length == 1)
                call.Json(new JArray(server.AccountsByCredential.Values.Distinct().Where(a => a.Devices.Contains(call.Param("device_id"))).Select(a => (object)a.FedId)));
            else if (path[0] == "users" && path.Length == 2 && call.Account == null && call.ClientId != null)
                call.Reply(server.FindAccount(call, path[1]) != null ? 200 : 404, "{}");
            else if (call.Account == null)
                call.Error(401, "access token required");
            else if (path[0] == "users" && path.Length == 2)
                AccountInfo(call, server.FindAccount(call, path[1]));
            else if (path[0] == "users" && path.Length == 4 && path[2] == "games")
                call.Reply(server.FindAccount(call, path[1]) != null ? 200 : 404, "{}");
            else if (path[0] == "users" && path.Length == 3 && path[2] == "credentials" && call.Method == "POST")
                Link(call);
            else if (path[0] == "users" && path.Length == 3 && path[2] == "transfer_code" && call.Method == "POST")
            {
                string code = server.NewId(8);
                transferCodes[code] = call.Account;
                call.Json(new JObject { ["code"] = code });
            }
            else if (path[0] == "devices" && call.Method == "POST")
            {
                foreach (var param in call.Params.Where(p => p.Key != "access_token"))
                    call.Account.DeviceInfo[param.Key] = param.Value;
                call.Json(call.Account.DeviceInfo);
            }
            else if (path[0] == "games" && path.Length == 3 && path[2] == "alias" && call.Method == "POST")
            {
                call.Account.Alias = call.Account.Alias ?? server.NewId(10);
                call.Json(new JObject { ["alias"] = call.Account.Alias });
            }
            else if (path[0] == "games" && path.Length == 4 && path[2] == "alias")
            {
                var account = server.AccountsByCredential.Values.FirstOrDefault(a => a.Alias == path[3]);
                if (account == null)
                    call.Error(404, "unknown alias");
                else
                    call.Json(new JObject { ["credential"] = "fed_id:" + account.FedId });
            }
            else if (path[0] == "encrypt_token")
            {
                call.Reply(200, EncryptToken(call.Param("access_token"), call.Param("nonce")), "text/plain");
            }
            else
                call.Error(404, "unknown auth path");
        }

        /// <summary>An access token encrypted for a lobby connection's nonce.</summary>
        public string EncryptToken(string accessToken, string nonce)
        {
            using (var hmac = new HMACSHA256(secret))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(accessToken + ":" + nonce)));
        }

        void Authorize(Call call)
        {
            Account account;
            if (call.Param("grant_type") == "transfer_code")
            {
                if (!transferCodes.TryGetValue(call.Param("transfer_code") ?? "", out account))
                {
                    call.Error(404, "unknown transfer code");
                    return;
                }
                transferCodes.Remove(call.Param("transfer_code"));
            }
            else
            {
                string credential = call.Param("credential_type") + ":" + call.Param("username");
                if (!server.AccountsByCredential.TryGetValue(credential, out account))
                {
                    account = new Account { FedId = Guid.NewGuid().ToString() };
                    account.Passwords[credential] = call.Param("password");
                    account.Credentials.Add(credential);
                    server.AccountsByCredential[credential] = account;
                }
                else if (account.Passwords[credential] != call.Param("password"))
                {
                    call.Error(401, "wrong password");
                    return;
                }
                if (call.Param("device_id") != null)
                    account.Devices.Add(call.Param("device_id"));
                if (call.Param("for_username") != null)
                {
                    account = server.FindAccount(call, call.Param("for_credential_type") + ":" + call.Param("for_username"));
                    if (account == null)
                    {
                        call.Error(404, "unknown user");
                        return;
                    }
                }
            }
            if (account.Ban != null)
            {
                string reason = account.Ban.ToString(Formatting.None);
                call.Json(new JObject { ["description"] = new JObject { ["reason"] = reason }.ToString(Formatting.None) }, 403);
                return;
            }
            string token = server.NewId(32);
            server.AccountsByToken[token] = account;
            // The granted scopes are the asked ones, sorted: the client must not depend on their order.
            var scopes = (call.Param("scope") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).OrderByDescending(s => s, StringComparer.Ordinal);
            call.Json(new JObject { ["access_token"] = token, ["scope"] = string.Join(" ", scopes) });
        }

        void AccountInfo(Call call, Account account)
        {
            if (account == null)
                call.Error(404, "unknown user");
            else
                call.Json(new JObject { ["account"] = account.FedId, ["credentials"] = new JArray(account.Credentials) });
        }

        void Link(Call call)
        {
            string credential = call.Param("credential");
            server.AccountsByCredential.TryGetValue(credential, out var other);
            if (other == call.Account)
            {
                call.Json(new JObject());
                return;
            }
            if (other != null && call.Param("if_exists") == "error")
            {
                call.Error(409, "credential already linked to another account");
                return;
            }
            var moved = other == null ? new[] { credential } : call.Param("if_exists") == "relink_all" ? other.Credentials.ToArray() : new[] { credential };
            foreach (var c in moved)
            {
                call.Account.Passwords[c] = other == null ? call.Param("password") : other.Passwords[c];
                other?.Credentials.Remove(c);
                call.Account.Credentials.Add(c);
                server.AccountsByCredential[c] = call.Account;
            }
            call.Json(new JObject());
        }
    }
}
