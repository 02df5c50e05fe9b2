// Stand-in for the ban tool ("{base}/api/..."), reached with Basic credentials of an operator put
// in Operators. A campaign applies its actions to every account named by its users' "anonymous"
// credential: disable_account bans (through Auth.Ban, with the reason's asset and text) or unbans,
// seshat_ban and seshat_unban set and clear chat/social sanctions, change_offence_count counts
// offences, remove_from_leaderboards deletes the account's entries. Campaigns are kept and listed
// by page; actions are the ones above, assets the ones the asset service holds, reasons the ones
// put in Reasons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class BanTool
    {
        static readonly string[] Actions = { "disable_account", "seshat_ban", "seshat_unban", "change_offence_count", "remove_from_leaderboards" };

        readonly Server server;
        readonly List<JObject> campaigns = new List<JObject>();

        /// <summary>Operator names and passwords accepted.</summary>
        public Dictionary<string, string> Operators = new Dictionary<string, string>();
        /// <summary>Reasons a campaign may give.</summary>
        public List<string> Reasons = new List<string>();
        /// <summary>Chat and social sanctions and offence counts, by account.</summary>
        public Dictionary<Account, HashSet<string>> Sanctions = new Dictionary<Account, HashSet<string>>();
        public Dictionary<Account, int> Offences = new Dictionary<Account, int>();

        public BanTool(Server server)
        {
            this.server = server;
            server.Route(Handle, "bantool");
        }

        void Handle(Call call)
        {
            string user = null;
            if (call.Headers.TryGetValue("Authorization", out var authorization) && authorization.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
                if (pair.Length == 2 && Operators.TryGetValue(pair[0], out var password) && password == pair[1])
                    user = pair[0];
            }
            string path = string.Join("/", call.Path.Skip(1));
            if (user == null)
                call.Error(401, "operator credentials required");
            else if (path == "api/campaign" && call.Method == "POST")
                Campaign(call, user);
            else if (path == "api/campaign")
            {
                int page = int.Parse(call.Param("page", "1")), limit = int.Parse(call.Param("pageLimit", "20"));
                var found = campaigns.Where(c => (call.Param("id") == null || (string)c["id"] == call.Param("id")) && (call.Param("user") == null || (string)c["user"] == call.Param("user"))).ToList();
                call.Json(new JObject { ["page"] = page, ["total"] = found.Count, ["campaigns"] = new JArray(found.Skip((page - 1) * limit).Take(limit)) });
            }
            else if (path == "api/action")
                call.Json(new JArray(Actions.Select((a, i) => new JObject { ["id"] = i + 1, ["code"] = a })));
            else if (path == "api/asset")
                call.Json(new JArray(server.Assets.Names));
            else if (path == "api/reason")
                call.Json(new JArray(Reasons.Select((r, i) => new JObject { ["id"] = i + 1, ["name"] = r })));
            else
                call.Error(404, "unknown ban tool path");
        }

        void Campaign(Call call, string user)
        {
            var actions = JObject.Parse(call.Param("actionParams", "{}"));
            var unknown = actions.Properties().Select(p => p.Name).Except(Actions).ToList();
            if (unknown.Count > 0)
            {
                call.Error(400, "unknown actions: " + string.Join(", ", unknown));
                return;
            }
            var results = new JArray();
            foreach (var target in JArray.Parse(call.Param("credentials", "[]")))
            {
                string credential = (string)target["anonymous"];
                var account = credential != null && server.AccountsByCredential.TryGetValue(credential, out var a) ? a : null;
                if (account != null)
                    foreach (var action in actions.Properties())
                        Apply(account, credential, action.Name, action.Value["params"] ?? action.Value);
                results.Add(new JObject { ["credential"] = credential, ["found"] = account != null, ["applied"] = account == null ? new JArray() : new JArray(actions.Properties().Select(p => p.Name)) });
            }
            var campaign = new JObject { ["id"] = server.NewId(8), ["user"] = user, ["comment"] = call.Param("comment"), ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["actions"] = actions, ["results"] = results };
            campaigns.Add(campaign);
            call.Json(campaign);
        }

        void Apply(Account account, string credential, string action, JToken parameters)
        {
            var sanctions = Sanctions.TryGetValue(account, out var s) ? s : Sanctions[account] = new HashSet<string>();
            if (action == "disable_account" && (bool)parameters["status_change"]["enable"])
                account.Ban = null;
            else if (action == "disable_account")
            {
                var reason = parameters["status_change"]["reason"] as JObject;
                server.Auth.Ban(credential, (string)reason?["asset_name"], (string)reason?["text_id"]);
            }
            else if (action == "seshat_ban")
                sanctions.UnionWith(((JObject)parameters["features"]).Properties().Select(p => p.Name));
            else if (action == "seshat_unban")
                sanctions.ExceptWith(parameters["features"].SelectMany(f => ((string)f).Split(',')));
            else if (action == "change_offence_count")
            {
                string type = (string)parameters["type"];
                Offences[account] = type == "reset" ? 0 : Offences.GetValueOrDefault(account) + (type == "increase" ? 1 : -1);
            }
            else if (action == "remove_from_leaderboards")
                server.Leaderboards.Remove(account);
        }
    }
}
