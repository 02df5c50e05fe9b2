// Stand-in for the message and alert services: "messages/{transport}/{credential}" keeps each
// account's messages per transport (plain and gift bodies, delay, labels that replace, custom
// fields), read with an optional delete and deleted by id; "transports/{transport}/endpoints/{e}"
// registers a device endpoint; "alerts/me" streams the caller's alerts as server-sent events
// ("data: {...}") filtered by type, and "alerts/{credential}" posts one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Messages
    {
        readonly Server server;
        readonly Dictionary<(Account, string), List<JObject>> boxes = new Dictionary<(Account, string), List<JObject>>();
        readonly Dictionary<Account, List<(BlockingCollection<string> Queue, string[] Types)>> listeners = new Dictionary<Account, List<(BlockingCollection<string>, string[])>>();

        /// <summary>Device endpoints registered, by account and transport.</summary>
        public Dictionary<(Account, string), HashSet<string>> Endpoints = new Dictionary<(Account, string), HashSet<string>>();

        public Messages(Server server)
        {
            this.server = server;
            server.Route(Handle, "messages", "transports", "alerts");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            var account = path.Length > 1 && path[0] != "transports" ? server.FindAccount(call, path.Last()) : null;
            if (call.Account == null)
                call.Error(401, "access token required");
            else if (path[0] == "transports" && path.Length == 4 && path[2] == "endpoints" && call.Method == "POST")
            {
                var key = (call.Account, path[1]);
                (Endpoints.TryGetValue(key, out var set) ? set : Endpoints[key] = new HashSet<string>()).Add(path[3]);
                call.Json(new JObject());
            }
            else if (account == null)
                call.Error(404, "unknown user");
            else if (path[0] == "alerts" && call.Method == "GET")
                Listen(call);
            else if (path[0] == "alerts")
            {
                Alert(account, JObject.Parse(call.Param("alert", "{}")));
                call.Json(new JObject());
            }
            else if (path.Length != 3)
                call.Error(404, "unknown message path");
            else if (call.Method == "POST")
                Post(call, account, path[1]);
            else
                Read(call, Box(account, path[1]));
        }

        List<JObject> Box(Account account, string transport) =>
            boxes.TryGetValue((account, transport), out var box) ? box : boxes[(account, transport)] = new List<JObject>();

        void Post(Call call, Account recipient, string transport)
        {
            var box = Box(recipient, transport);
            var message = call.CustomFields();
            message["id"] = server.NewId(12);
            message["body"] = call.Param("body");
            message["from"] = call.Account.Credentials.FirstOrDefault();
            message["created"] = DateTime.UtcNow.AddSeconds(int.Parse(call.Param("delay", "0"))).ToString("yyyy-MM-dd HH:mm:ss");
            message["type"] = call.Param("type", "message");
            message["attachment"] = call.Param("attachment");
            message["label"] = call.Param("replace_matching_label");
            if (call.Param("replace_matching_label") != null)
                box.RemoveAll(m => (string)m["label"] == call.Param("replace_matching_label"));
            box.Add(message);
            if (call.Param("alert_kairos") == "True")
                Alert(recipient, new JObject { ["type"] = "message", ["transport"] = transport });
            call.Json(new JObject { ["id"] = message["id"] });
        }

        /// <summary>GET answers the messages already due (and deletes them when asked); DELETE deletes the listed ids, or all.</summary>
        void Read(Call call, List<JObject> box)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            var due = box.Where(m => string.CompareOrdinal((string)m["created"], now) <= 0).ToList();
            if (call.Method == "DELETE")
            {
                var ids = call.Param("msgids")?.Split(',');
                box.RemoveAll(m => ids == null || ids.Contains((string)m["id"]));
                call.Json(new JObject());
                return;
            }
            if (call.Param("delete") != null)
                box.RemoveAll(due.Contains);
            call.Json(new JArray(due));
        }

        /// <summary>Sends an alert to every stream the account listens on for that alert's type.</summary>
        public void Alert(Account account, JObject alert)
        {
            lock (listeners)
                if (listeners.TryGetValue(account, out var streams))
                    foreach (var (queue, types) in streams.Where(s => s.Types.Contains((string)alert["type"])))
                        queue.TryAdd("data: " + alert.ToString(Formatting.None) + "\n");
        }

        void Listen(Call call)
        {
            var stream = (new BlockingCollection<string>(), call.Param("alert_types", "").Split(','));
            lock (listeners)
                (listeners.TryGetValue(call.Account, out var streams) ? streams : listeners[call.Account] = new List<(BlockingCollection<string>, string[])>()).Add(stream);
            call.ContentType = "text/event-stream";
            call.Lines = Stream(call.Account, stream);
        }

        IEnumerable<string> Stream(Account account, (BlockingCollection<string> Queue, string[] Types) stream)
        {
            try
            {
                foreach (var line in stream.Queue.GetConsumingEnumerable(server.Stopping))
                    yield return line;
            }
            finally
            {
                lock (listeners)
                    listeners[account].Remove(stream);
            }
        }
    }
}
