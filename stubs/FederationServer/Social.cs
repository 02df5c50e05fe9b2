// Stand-in for the social service's accounts, events and walls: social profiles and status lines,
// connections (friends) made directly or through a request the other side accepts, pending and
// sent requests (connection and group membership approvals), events read from what is put in
// Events, awards given by the caller's rank on the event's leaderboard, and walls of accounts,
// groups, events and game objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Social
    {
        class PendingRequest
        {
            public string Id, Type, ConnectionType, GroupId;
            public Account Requester, Recipient;
            public DateTime Creation = DateTime.UtcNow;
        }

        readonly Server server;
        readonly Dictionary<Account, JObject> profiles = new Dictionary<Account, JObject>();
        readonly HashSet<(Account, string, Account)> connections = new HashSet<(Account, string, Account)>();
        readonly List<PendingRequest> requests = new List<PendingRequest>();
        readonly Dictionary<string, List<JObject>> walls = new Dictionary<string, List<JObject>>();
        readonly HashSet<(string, Account)> awarded = new HashSet<(string, Account)>();

        /// <summary>The events announced, by id: name, start_date, end_date, tournament {leaderboard {name, order}, type, awards}.</summary>
        public Dictionary<string, JObject> Events = new Dictionary<string, JObject>();

        public Social(Server server)
        {
            this.server = server;
            server.Route(Handle, "accounts", "events", "game_objects");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            string rest = string.Join("/", path.Skip(2));
            var account = path.Length > 1 ? server.FindAccount(call, path[1]) : null;
            if (call.Account == null)
                call.Error(401, "access token required");
            else if (Wall(call))
                return;
            else if (path[0] == "events")
                Event(call);
            else if (path[0] != "accounts" || account == null)
                call.Error(404, "unknown user");
            else if (rest == "" && call.Method == "GET")
            {
                var profile = Describe(account);
                profile["groups"] = new JArray(server.Groups.Of(account));
                call.Json(profile);
            }
            else if (account != call.Account)
                call.Error(403, "only your own account");
            else if (rest == "" || rest == "status_line")
            {
                foreach (var name in new[] { "name", "language", "country", "status_line" }.Where(call.Params.ContainsKey))
                    Profile(account)[name] = call.Param(name);
                call.Json(Describe(account));
            }
            else if (path[2] == "connections")
                Connections(call, path.Length > 3 ? path[3] : "friend", path.Length > 4 ? path[4] : "");
            else if (path[2] == "requests")
                Requests(call, path.Skip(3).ToArray());
            else
                call.Error(404, "unknown account path");
        }

        JObject Profile(Account account) => profiles.TryGetValue(account, out var p) ? p : profiles[account] = new JObject();

        /// <summary>An account as the social service shows it to others.</summary>
        public JObject Describe(Account account)
        {
            var profile = Profile(account);
            string credential = account.Credentials.FirstOrDefault();
            return new JObject
            {
                ["credential"] = credential,
                ["fed_id"] = account.FedId,
                ["name"] = profile["name"] ?? credential?.Substring(credential.IndexOf(':') + 1),
                ["nickname"] = profile["name"] ?? credential?.Substring(credential.IndexOf(':') + 1),
                ["language"] = profile["language"],
                ["country"] = profile["country"],
                ["status_line"] = profile["status_line"],
                ["online"] = false,
                ["credentials"] = new JArray(account.Credentials)
            };
        }

        void Connections(Call call, string type, string action)
        {
            if (call.Method == "GET")
            {
                var list = connections.Where(c => c.Item1 == call.Account && c.Item2 == type).Select(c => Describe(c.Item3)).ToList();
                call.Json(action == "count" ? new JObject { ["count"] = list.Count } : (JToken)new JArray(list.Take(int.Parse(call.Param("limit", "100")))));
                return;
            }
            var target = server.FindAccount(call, call.Param("target_credential") ?? "");
            if (target == null)
                call.Error(404, "unknown user");
            else if (call.Param("required_approval") == "False")
            {
                Connect(call.Account, type, target);
                call.Json(new JObject());
            }
            else
                call.Json(Request(call.Account, target, "connection_approval", type, null), 202);
        }

        /// <summary>The country an account gave its social profile, if any.</summary>
        public string Country(Account account) => (string)Profile(account)["country"];

        public bool Connected(Account a, string type, Account b) => connections.Contains((a, type, b));

        void Connect(Account a, string type, Account b)
        {
            connections.Add((a, type, b));
            connections.Add((b, type, a));
        }

        /// <summary>Files a request from one account to another; the recipient is alerted.</summary>
        public JObject Request(Account requester, Account recipient, string type, string connectionType, string groupId)
        {
            var request = new PendingRequest { Id = server.NewId(10), Type = type, ConnectionType = connectionType, GroupId = groupId, Requester = requester, Recipient = recipient };
            requests.Add(request);
            server.Messages.Alert(recipient, new JObject { ["type"] = type == "connection_approval" ? "connection_request" : "group_request", ["connection_type"] = connectionType ?? "" });
            return Describe(request);
        }

        JObject Describe(PendingRequest request) => new JObject
        {
            ["id"] = request.Id,
            ["creation"] = request.Creation.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["type"] = request.Type,
            ["requester"] = Describe(request.Requester),
            ["recipient"] = Describe(request.Recipient),
            ["connection_type"] = request.ConnectionType,
            ["group"] = request.GroupId == null ? null : new JObject { ["id"] = request.GroupId }
        };

        void Requests(Call call, string[] rest)
        {
            bool sent = rest.Length > 0 && rest[0] == "sent";
            var request = requests.FirstOrDefault(r => r.Id == (sent ? rest.ElementAtOrDefault(1) : rest.ElementAtOrDefault(0)) && (sent ? r.Requester : r.Recipient) == call.Account);
            if (call.Method == "GET")
            {
                var mine = requests.Where(r => (sent ? r.Requester : r.Recipient) == call.Account && (call.Param("request_type") == null || r.ConnectionType == call.Param("request_type")));
                call.Json(new JArray(mine.Skip(int.Parse(call.Param("offset", "0"))).Take(int.Parse(call.Param("limit", "100"))).Select(Describe)));
                return;
            }
            if (request == null)
            {
                call.Error(404, "no such request");
                return;
            }
            requests.Remove(request);
            if (!sent && rest.Last() == "accept")
            {
                if (request.GroupId != null)
                {
                    server.Groups.Add(request.GroupId, request.Requester);
                    requests.RemoveAll(r => r.GroupId == request.GroupId && r.Requester == request.Requester);
                }
                else
                {
                    Connect(request.Requester, request.ConnectionType, request.Recipient);
                    server.Messages.Alert(request.Requester, new JObject { ["type"] = "connection_request_accepted", ["connection_type"] = request.ConnectionType });
                }
            }
            call.Json(Describe(request));
        }

        void Event(Call call)
        {
            var path = call.Path;
            if (path.Length == 1)
                call.Json(new JArray(call.Param("event_ids", "").Split(',').Where(Events.ContainsKey).Select(id => Describe(id))));
            else if (!Events.ContainsKey(path[1]))
                call.Error(404, "no such event");
            else if (path.Length == 2)
                call.Json(Describe(path[1]));
            else if (path.Length == 5 && path[2] == "participants" && path[4] == "award" && server.FindAccount(call, path[3]) is Account account)
                Award(call, path[1], account);
            else
                call.Error(404, "unknown event path");
        }

        JObject Describe(string id)
        {
            var result = (JObject)Events[id].DeepClone();
            result["id"] = id;
            return result;
        }

        /// <summary>Gives a participant the award of the bracket their leaderboard rank falls in, once.</summary>
        void Award(Call call, string id, Account account)
        {
            var tournament = Events[id]["tournament"] as JObject;
            int rank = tournament == null ? 0 : server.Leaderboards.Rank($"{tournament["leaderboard"]["order"]}/{tournament["leaderboard"]["name"]}", account);
            var award = (tournament?["awards"] as JArray ?? new JArray()).FirstOrDefault(a => rank > 0 && rank >= (int)a["rank_interval"][0] && rank <= (int)a["rank_interval"][1]);
            if (award == null)
                call.Error(404, "no award for this participant");
            else if (!awarded.Add((id, account)))
                call.Error(409, "already awarded");
            else
                call.Json(new JObject { ["event"] = id, ["rank"] = rank, ["gifts"] = award["gifts"] });
        }

        /// <summary>Answers "/{type}/{id}/wall" (post and view); false for any other path.</summary>
        public bool Wall(Call call)
        {
            if (call.Path.Length != 3 || call.Path[2] != "wall")
                return false;
            string key = call.Path[0] + "/" + call.Path[1];
            if (!walls.TryGetValue(key, out var wall))
                walls[key] = wall = new List<JObject>();
            if (call.Method == "POST")
            {
                var author = Describe(call.Account);
                var post = new JObject
                {
                    ["id"] = server.NewId(10),
                    ["type"] = call.Param("activity_type", "user_post"),
                    ["text"] = call.Param("text"),
                    ["actor"] = new JObject { ["credential"] = author["credential"], ["nickname"] = author["name"] },
                    ["creation"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["game"] = call.ClientId,
                    ["language"] = call.Param("language"),
                    ["votes"] = 0
                };
                wall.Add(post);
                var owner = call.Path[0] == "accounts" ? server.FindAccount(call, call.Path[1]) : null;
                if (owner != null && call.Param("alert_kairos") == "True")
                    server.Messages.Alert(owner, new JObject { ["type"] = "wall_post" });
                call.Json(post);
            }
            else
            {
                var posts = wall.Where(p => call.Param("language") == null || (string)p["language"] == call.Param("language"));
                posts = call.Param("sort_type") == "popularity" ? posts.OrderByDescending(p => (int)p["votes"]) : posts.Reverse();
                call.Json(new JArray(posts.Take(int.Parse(call.Param("limit", "50")))));
            }
            return true;
        }
    }
}
