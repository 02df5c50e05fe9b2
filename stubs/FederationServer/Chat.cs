// Stand-in for the group chat service: "chat/{rooms|channels}/{name}/subscribe" answers the
// command URL and the listen URL; the listen stream sends JSON lines (room_info, the history, then
// each message as it is sent, and disconnect when the listener is kicked; a message's time has
// milliseconds and its id counts up, so messages keep the order they were sent in); the command URL takes
// messages, private messages, invitations, the member list, kick/unkick and mute/unmute.
// "chat/words" keeps the bad (blacklisted) and good (whitelisted) words per language and filters
// a message by masking the bad words; "chat/reports" keeps the user reports it is sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Chat
    {
        class Listener
        {
            public Account Account;
            public JObject User;
            public BlockingCollection<string> Lines = new BlockingCollection<string>();
        }

        class Room
        {
            public Dictionary<string, Listener> Listeners = new Dictionary<string, Listener>();
            public List<JObject> History = new List<JObject>();
            public Dictionary<Account, DateTime> Kicked = new Dictionary<Account, DateTime>(), Muted = new Dictionary<Account, DateTime>();
        }

        const int HistoryLength = 100;

        readonly Server server;
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly JObject words = new JObject();
        long sent;

        /// <summary>The user reports received, as sent.</summary>
        public List<JObject> Reports = new List<JObject>();

        public Chat(Server server)
        {
            this.server = server;
            server.Route(Handle, "chat");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            if (call.Account == null)
                call.Error(401, "access token required");
            else if (path.Length > 1 && path[1] == "words")
                Words(call, path.Skip(2).ToArray());
            else if (path.Length == 2 && path[1] == "reports")
            {
                Reports.Add(JObject.FromObject(call.Params.Where(p => p.Key != "access_token").ToDictionary(p => p.Key, p => p.Value)));
                call.Json(new JObject { ["id"] = Reports.Count });
            }
            else if (path.Length == 2 && (path[1] == "rooms" || path[1] == "channels"))
                call.Json(new JArray(rooms.Keys.Where(k => k.StartsWith(path[1] + "/")).Select(k => k.Substring(path[1].Length + 1))));
            else if (path.Length < 3 || (path[1] != "rooms" && path[1] != "channels"))
                call.Error(404, "unknown chat path");
            else
                Command(call, path[1] + "/" + path[2], path.Skip(3).ToArray());
        }

        void Command(Call call, string name, string[] rest)
        {
            if (!rooms.TryGetValue(name, out var room))
                rooms[name] = room = new Room();
            var target = rest.Length > 1 && rest[0] == "members" ? server.FindAccount(call, rest[1]) : null;
            bool kicked = room.Kicked.TryGetValue(call.Account, out var until) && until > DateTime.UtcNow;
            if (rest.Length == 1 && rest[0] == "subscribe")
                Subscribe(call, name, room, kicked);
            else if (rest.Length == 2 && rest[0] == "listen" && room.Listeners.TryGetValue(rest[1], out var listener) && listener.Account == call.Account)
            {
                listener.Lines.Add(RoomInfo(room, rest[1]).ToString(Formatting.None));
                foreach (var message in room.History)
                    listener.Lines.Add(message.ToString(Formatting.None));
                call.ContentType = "application/x-json-stream";
                call.Lines = listener.Lines.GetConsumingEnumerable(server.Stopping);
            }
            else if (kicked || !room.Listeners.Values.Any(l => l.Account == call.Account))
                call.Error(403, "not a member of this room");
            else if (rest.Length == 0 || (rest.Length == 2 && rest[0] == "members" && call.Method == "POST"))
            {
                if (room.Muted.TryGetValue(call.Account, out var muted) && muted > DateTime.UtcNow)
                {
                    call.Error(403, "muted");
                    return;
                }
                Send(call, room, target);
            }
            else if (rest.Length == 1 && rest[0] == "invite")
            {
                server.Messages.Alert(server.FindAccount(call, call.Param("recipient") ?? ""), new JObject { ["type"] = "invitation", ["room"] = name, ["credential"] = call.Account.Credentials.First() });
                call.Json(new JObject());
            }
            else if (rest.Length == 1 && rest[0] == "members")
                call.Json(new JArray(room.Listeners.Values.GroupBy(l => l.Account).Select(g => g.Last().User).Skip(int.Parse(call.Param("offset", "0"))).Take(int.Parse(call.Param("limit", "100")))));
            else if (rest.Length == 3 && target != null)
            {
                var end = DateTime.UtcNow.AddSeconds(int.Parse(call.Param("limit", "86400")));
                if (rest[2] == "kick")
                {
                    room.Kicked[target] = end;
                    foreach (var (key, kickedListener) in room.Listeners.Where(l => l.Value.Account == target).ToList())
                    {
                        kickedListener.Lines.Add(new JObject { ["type"] = "disconnect", ["reason"] = "Kicked: " + call.Param("reason", "") }.ToString(Formatting.None));
                        kickedListener.Lines.CompleteAdding();
                        room.Listeners.Remove(key);
                    }
                }
                else if (rest[2] == "unkick")
                    room.Kicked.Remove(target);
                else if (rest[2] == "mute")
                    room.Muted[target] = end;
                else if (rest[2] == "unmute")
                    room.Muted.Remove(target);
                call.Json(new JObject());
            }
            else
                call.Error(404, "unknown chat command");
        }

        void Subscribe(Call call, string name, Room room, bool kicked)
        {
            if (kicked)
            {
                call.Error(403, "kicked from this room");
                return;
            }
            string key = call.Param("reconnect_key");
            if (key == null || !room.Listeners.TryGetValue(key, out var listener) || listener.Account != call.Account)
                key = server.NewId(16);
            var user = server.Social.Describe(call.Account);
            room.Listeners[key] = new Listener { Account = call.Account, User = new JObject { ["credential"] = user["credential"], ["nickname"] = user["name"] } };
            string root = $"http://{call.Host}/chat/{name}";
            var answer = RoomInfo(room, key);
            answer.Remove("type");
            answer["cmd_url"] = root;
            answer["listen_url"] = $"{root}/listen/{key}";
            call.Json(answer);
        }

        static JObject RoomInfo(Room room, string key) => new JObject
        {
            ["type"] = "room_info",
            ["num_members"] = room.Listeners.Values.Select(l => l.Account).Distinct().Count(),
            ["reconnect_key"] = key
        };

        /// <summary>A message to the whole room, or to one member (and the sender) when a member is named.</summary>
        void Send(Call call, Room room, Account to)
        {
            var user = JObject.Parse(call.Param("user", "{}"));
            user["credential"] = call.Account.Credentials.First();
            var message = call.CustomFields();
            message["type"] = "message";
            message["id"] = (++sent).ToString("D12");
            message["msg"] = call.Param("msg");
            message["user"] = user;
            message["ts"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string line = message.ToString(Formatting.None);
            if (to == null)
            {
                room.History.Add(message);
                if (room.History.Count > HistoryLength)
                    room.History.RemoveAt(0);
            }
            foreach (var listener in room.Listeners.Values.Where(l => to == null || l.Account == to || l.Account == call.Account))
                listener.Lines.TryAdd(line);
            call.Json(new JObject { ["id"] = message["id"] });
        }

        void Words(Call call, string[] rest)
        {
            if (rest.Length == 0)
                call.Json(words);
            else if (rest.Last() == "filter")
            {
                var bad = words.Properties().Where(p => rest.Length == 1 || p.Name == rest[0] || p.Name == "all")
                    .SelectMany(p => p.Value["blacklisted"].Select(w => (string)w)).ToList();
                string text = call.Param("message", "");
                string result = bad.Count == 0 ? text : Regex.Replace(text, @"\b(" + string.Join("|", bad.Select(Regex.Escape)) + @")\b", m => new string('*', m.Length), RegexOptions.IgnoreCase);
                call.Json(new JObject { ["result"] = result, ["matches"] = result != text });
            }
            else if (rest.Length >= 2 && call.Method == "POST")
            {
                var language = words[rest[0]] as JObject ?? (JObject)(words[rest[0]] = new JObject { ["blacklisted"] = new JArray(), ["whitelisted"] = new JArray() });
                foreach (var list in new[] { "blacklisted", "whitelisted" })
                    ((JArray)language[list]).Where(w => (string)w == rest[1]).ToList().ForEach(w => w.Remove());
                if (rest.Length == 2)
                    ((JArray)language[call.Param("bad") == "True" ? "blacklisted" : "whitelisted"]).Add(rest[1]);
                call.Json(new JObject());
            }
            else
                call.Error(404, "unknown words path");
        }
    }
}
