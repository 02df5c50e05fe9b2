// Stand-in for the social service's groups (clans): create, show, update (owners only, with owner
// promotion and demotion), delete, members (join, pending join for owner_approved groups, add,
// remove, list, check, custom fields), fields with inc and dec, searches by category, keyword,
// matchmaking score and recommendation score, and the groups configuration. Walls go to Social.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Groups
    {
        class Group
        {
            public JObject Fields = new JObject();
            public List<Account> Members = new List<Account>();
            public HashSet<Account> Owners = new HashSet<Account>();
            public Dictionary<Account, JObject> MemberFields = new Dictionary<Account, JObject>();
        }

        static readonly string[] Settable = { "name", "category", "description", "member_limit", "membership", "type", "visibility", "avatar", "score", "matchmaking_score", "recommendation_score", "recommendation_filter" };

        readonly Server server;
        readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
        JObject configuration = new JObject();

        public Groups(Server server)
        {
            this.server = server;
            server.Route(Handle, "groups");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            string rest = string.Join("/", path.Skip(2));
            if (call.Account == null)
                call.Error(401, "access token required");
            else if (path.Length == 2 && path[1] == "config")
            {
                if (call.Method == "POST")
                    configuration = JObject.Parse(call.Param("configuration", "{}"));
                call.Json(configuration);
            }
            else if (path.Length == 1 && call.Method == "POST")
                Create(call);
            else if (path.Length == 1)
                call.Json(Page(call, groups.Values.Where(g => call.Param("category") == null || (string)g.Fields["category"] == call.Param("category"))));
            else if (path.Length == 5 && path[1] == "categories" && path[3] == "find")
                Find(call, path[2], path[4]);
            else if (!groups.TryGetValue(path[1], out var group))
                call.Error(404, "no such group");
            else if (server.Social.Wall(call))
                return;
            else if (rest == "" && call.Method == "GET")
                call.Json(Describe(group));
            else if (rest == "" || rest == "delete")
            {
                if (!group.Owners.Contains(call.Account))
                    call.Error(403, "only an owner may change the group");
                else if (rest == "delete")
                {
                    groups.Remove(path[1]);
                    call.Json(new JObject());
                }
                else
                    Update(call, group);
            }
            else if (path[2] == "fields" && path.Length == 4)
                Field(call, group, path[3]);
            else if (path[2] == "members")
                Members(call, group, path.Length > 3 ? server.FindAccount(call, path[3]) : null, string.Join("/", path.Skip(4)));
            else
                call.Error(404, "unknown group path");
        }

        void Create(Call call)
        {
            var group = new Group();
            group.Fields["id"] = server.NewId(12);
            group.Fields["currency"] = 0;
            group.Fields["score"] = 0;
            Set(call, group);
            group.Members.Add(call.Account);
            group.Owners.Add(call.Account);
            groups[(string)group.Fields["id"]] = group;
            call.Json(Describe(group));
        }

        void Set(Call call, Group group)
        {
            foreach (var name in Settable.Where(n => call.Params.ContainsKey(n)))
                group.Fields[name] = name.EndsWith("score") || name == "member_limit" ? long.Parse(call.Param(name)) : (JToken)call.Param(name);
            group.Fields.Merge(call.CustomFields());
        }

        void Update(Call call, Group group)
        {
            Set(call, group);
            foreach (var credential in JArray.Parse(call.Param("promote_owners", "[]")))
                if (server.FindAccount(call, (string)credential) is Account promoted && group.Members.Contains(promoted))
                    group.Owners.Add(promoted);
            foreach (var credential in JArray.Parse(call.Param("demote_owners", "[]")))
                group.Owners.Remove(server.FindAccount(call, (string)credential));
            call.Json(Describe(group));
        }

        /// <summary>A field is one of the group's own (matched without regard to case) or a custom one.</summary>
        void Field(Call call, Group group, string name)
        {
            name = group.Fields.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
            if (call.Method == "GET")
            {
                if (group.Fields[name] == null)
                    call.Error(404, "no such field");
                else
                    call.Json(group.Fields[name]);
                return;
            }
            var value = JToken.Parse(call.Param("object", "null"));
            string operation = call.Param("operation");
            if (operation == "inc" || operation == "dec")
                value = (group.Fields[name]?.Value<long>() ?? 0) + (operation == "inc" ? 1 : -1) * value.Value<long>();
            group.Fields[name] = value;
            call.Json(Describe(group));
        }

        void Members(Call call, Group group, Account member, string action)
        {
            if (call.Path.Length == 3 && call.Method == "GET")
            {
                bool owners = call.Param("owners") == "True";
                call.Json(Page(call, group.Members.Where(m => !owners || group.Owners.Contains(m)).Select(m => Member(group, m))));
            }
            else if (call.Path.Length == 3)
            {
                var joining = server.FindAccount(call, call.Param("credential", "me"));
                if (joining == null)
                    call.Error(404, "unknown user");
                else if (group.Members.Contains(joining))
                    call.Error(409, "already a member");
                else if (group.Fields["member_limit"] != null && group.Members.Count >= (int)group.Fields["member_limit"])
                    call.Error(409, "the group is full");
                else if (joining == call.Account && (string)group.Fields["membership"] != "open" && !group.Owners.Contains(call.Account))
                {
                    foreach (var owner in group.Owners)
                        server.Social.Request(call.Account, owner, "membership_approval", null, (string)group.Fields["id"]);
                    call.Json(Describe(group), 202);
                }
                else if (joining != call.Account && !group.Owners.Contains(call.Account))
                    call.Error(403, "only an owner may add members");
                else
                {
                    Add((string)group.Fields["id"], joining);
                    call.Json(Describe(group));
                }
            }
            else if (member == null || !group.Members.Contains(member))
                call.Error(404, "not a member");
            else if (action == "delete")
            {
                if (member != call.Account && !group.Owners.Contains(call.Account))
                {
                    call.Error(403, "only an owner may remove members");
                    return;
                }
                group.Members.Remove(member);
                group.Owners.Remove(member);
                call.Json(Describe(group));
            }
            else if (call.Method == "POST")
            {
                group.MemberFields[member] = call.CustomFields();
                call.Json(Member(group, member));
            }
            else
                call.Json(Member(group, member));
        }

        /// <summary>Makes an account a member of a group (a join, or an accepted join request).</summary>
        public void Add(string groupId, Account account)
        {
            if (groups.TryGetValue(groupId, out var group) && !group.Members.Contains(account))
                group.Members.Add(account);
        }

        /// <summary>The ids of the groups an account is a member of.</summary>
        public IEnumerable<string> Of(Account account) => groups.Where(g => g.Value.Members.Contains(account)).Select(g => g.Key);

        void Find(Call call, string category, string by)
        {
            var found = groups.Values.Where(g => (string)g.Fields["category"] == category);
            if (by == "keyword")
            {
                var words = call.Param("keywords", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                found = found.Where(g => words.Any(w => $"{g.Fields["name"]} {g.Fields["description"]}".Contains(w, StringComparison.OrdinalIgnoreCase)));
            }
            else if (by == "matchmaking_score" || by == "recommendation_score")
            {
                if (by == "recommendation_score" && call.Param("filter") != null)
                    found = found.Where(g => (string)g.Fields["recommendation_filter"] == call.Param("filter"));
                long score = long.Parse(call.Param("score", "0"));
                found = found.OrderBy(g => Math.Abs((g.Fields[by]?.Value<long>() ?? 0) - score));
            }
            else
            {
                call.Error(404, "unknown search");
                return;
            }
            call.Json(Page(call, found));
        }

        JArray Page(Call call, IEnumerable<Group> found) => Page(call, found.Select(Describe));

        static JArray Page(Call call, IEnumerable<JObject> items) =>
            new JArray(items.Skip(int.Parse(call.Param("offset", "0"))).Take(int.Parse(call.Param("limit", "100"))));

        JObject Describe(Group group)
        {
            var result = (JObject)group.Fields.DeepClone();
            result["member_count"] = group.Members.Count;
            result["owners"] = new JArray(group.Owners.Select(o => Member(group, o)));
            if (group.Owners.Count > 0)
                result["owner"] = Member(group, group.Owners.First());
            return result;
        }

        JObject Member(Group group, Account account)
        {
            var member = server.Social.Describe(account);
            if (group.MemberFields.TryGetValue(account, out var fields))
                member.Merge(fields);
            return member;
        }
    }
}
