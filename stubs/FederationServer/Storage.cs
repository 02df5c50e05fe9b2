// Stand-in for the storage service: one JSON profile per account under
// "profiles/{credential}/myprofile[/{selector}]" with the write operations set, add, increment,
// append, merge, batch_set, index (a field written for searching: set like merge), delete and batch_delete (a set with
// no object deletes the field too), an ETag per profile checked against
// If-Match, and "data/{credential}/{key}" answering a profile field as bytes.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Storage
    {
        readonly Server server;
        readonly Dictionary<Account, JObject> profiles = new Dictionary<Account, JObject>();
        readonly Dictionary<Account, int> versions = new Dictionary<Account, int>();

        public Storage(Server server)
        {
            this.server = server;
            server.Route(Handle, "profiles", "data");
        }

        void Handle(Call call)
        {
            if (call.Account == null)
            {
                call.Error(401, "access token required");
                return;
            }
            var account = call.Path.Length > 1 ? server.FindAccount(call, call.Path[1]) : null;
            if (account == null)
            {
                call.Error(404, "unknown user");
                return;
            }
            profiles.TryGetValue(account, out var profile);
            if (call.Path[0] == "data")
            {
                var field = profile?.SelectToken(string.Join(".", call.Path.Skip(2)));
                if (field == null)
                    call.Error(404, "no such data");
                else
                    call.Reply(200, field.Type == JTokenType.String ? (string)field : field.ToString(Formatting.None), "application/octet-stream");
                return;
            }
            var selector = call.Path.Skip(3).SelectMany(s => s.Split('.')).ToList();
            if (call.Method == "GET")
                Read(call, profile, selector);
            else if (selector.Count == 1 && selector[0] == "delete")
            {
                profiles.Remove(account);
                call.Json(new JObject());
            }
            else
                Write(call, account, profile, selector);
        }

        void Read(Call call, JObject profile, List<string> selector)
        {
            var node = profile == null ? null : Find(profile, selector);
            if (node == null)
            {
                call.Error(404, "no such profile or field");
                return;
            }
            if (call.Param("include_fields") is string fields && node is JObject obj)
            {
                var result = new JObject();
                foreach (var field in fields.Split(','))
                {
                    var path = field.Split('.');
                    var value = Find(obj, path.ToList());
                    if (value == null)
                        continue;
                    var target = result;
                    foreach (var part in path.Take(path.Length - 1))
                        target = (JObject)(target[part] ?? (target[part] = new JObject()));
                    target[path.Last()] = value.DeepClone();
                }
                node = result;
            }
            call.Json(node);
            SetETag(call, profile);
        }

        void Write(Call call, Account account, JObject profile, List<string> selector)
        {
            if (call.Headers.TryGetValue("If-Match", out var ifMatch) && ifMatch != ETag(account))
            {
                call.Error(412, "profile changed since it was read");
                return;
            }
            profile = profile ?? (profiles[account] = new JObject());
            JToken value = string.IsNullOrEmpty(call.Param("object")) ? JValue.CreateNull() : JToken.Parse(call.Param("object"));
            string operation = call.Param("operation", "set");
            if (operation == "delete" || operation == "set" && value.Type == JTokenType.Null && selector.Count > 0)
            {
                Find(profile, selector)?.Parent?.Remove();
            }
            else if (operation == "batch_delete")
            {
                var names = value is JArray array ? array.Select(x => (string)x) : ((JObject)value).Properties().Select(p => p.Name);
                var node = Find(profile, selector);
                foreach (var name in names.ToList())
                    node?.SelectToken(name)?.Parent?.Remove();
            }
            else if (operation == "set")
            {
                if (selector.Count == 0)
                    profiles[account] = (JObject)value;
                else
                    Place(profile, selector, value);
            }
            else
            {
                var node = Find(profile, selector) as JObject ?? (JObject)Place(profile, selector, new JObject());
                foreach (var property in ((JObject)value).Properties())
                {
                    var current = node[property.Name];
                    if (operation == "add" && current != null)
                    {
                        call.Error(409, $"{property.Name} already exists");
                        return;
                    }
                    if (operation == "add")
                        node[property.Name] = property.Value;
                    else if (operation == "increment")
                    {
                        double sum = (current?.Value<double>() ?? 0) + property.Value.Value<double>();
                        node[property.Name] = sum == System.Math.Floor(sum) ? new JValue((long)sum) : new JValue(sum);
                    }
                    else if (operation == "append")
                    {
                        var list = current as JArray ?? new JArray();
                        foreach (var item in property.Value is JArray items ? items.ToList() : new List<JToken> { property.Value })
                            list.Add(item);
                        node[property.Name] = list;
                    }
                    else if (operation == "merge" && current is JObject currentObject && property.Value is JObject)
                        currentObject.Merge(property.Value, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    else if (operation == "merge" || operation == "batch_set" || operation == "index")
                    {
                        if (operation == "batch_set")
                            Place(node, property.Name.Split('.').ToList(), property.Value);
                        else
                            node[property.Name] = property.Value;
                    }
                    else
                    {
                        call.Error(400, $"unknown operation {operation}");
                        return;
                    }
                }
            }
            versions[account] = versions.TryGetValue(account, out var version) ? version + 1 : 1;
            call.Json(new JObject());
            SetETag(call, profiles[account]);
        }

        string ETag(Account account) => $"\"{(versions.TryGetValue(account, out var version) ? version : 0)}\"";

        void SetETag(Call call, JObject profile)
        {
            var account = profiles.First(p => p.Value == profile).Key;
            call.ReplyHeaders["ETag"] = ETag(account);
        }

        static JToken Find(JToken node, List<string> path)
        {
            foreach (var part in path)
                node = (node as JObject)?[part];
            return node;
        }

        static JToken Place(JObject node, List<string> path, JToken value)
        {
            foreach (var part in path.Take(path.Count - 1))
                node = node[part] as JObject ?? (JObject)(node[part] = new JObject());
            node[path.Last()] = value;
            return node[path.Last()];
        }
    }
}
