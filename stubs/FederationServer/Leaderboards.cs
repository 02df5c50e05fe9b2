// Stand-in for the leaderboard service: "leaderboards/{sort}/{name}" boards ranked ascending or
// descending, posting with replace_score_if, top entries by offset and limit, entries around
// the caller, the same among the players of the caller's country ("me/location") or among the
// caller and its connections ("me/friends"), deleting the caller's entry, and board settings (leagues).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Leaderboards
    {
        class Entry
        {
            public Account Account;
            public long Score;
            public long Order;
            public JObject Fields;
        }

        readonly Server server;
        readonly Dictionary<string, List<Entry>> boards = new Dictionary<string, List<Entry>>();
        readonly Dictionary<string, JObject> settings = new Dictionary<string, JObject>();
        long posts;

        public Leaderboards(Server server)
        {
            this.server = server;
            server.Route(Handle, "leaderboards");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            if (call.Account == null)
            {
                call.Error(401, "access token required");
                return;
            }
            if (path.Length < 3 || (path[1] != "asc" && path[1] != "desc"))
            {
                call.Error(404, "unknown leaderboard path");
                return;
            }
            string key = path[1] + "/" + path[2];
            if (!boards.TryGetValue(key, out var board))
                boards[key] = board = new List<Entry>();
            Sort(board, path[1]);
            string rest = string.Join("/", path.Skip(3));
            int offset = int.Parse(call.Param("offset", "0"));
            int limit = int.Parse(call.Param("limit", "100"));
            var mine = board.FindIndex(e => e.Account == call.Account);

            if (rest == "" && call.Method == "GET")
                call.Json(Page(board, offset, limit, mine));
            else if (rest == "me" && call.Method == "POST")
                Post(call, board, mine, path[1]);
            else if (rest == "me" && call.Method == "GET")
                call.Json(Around(board, mine, offset, limit));
            else if ((rest == "me/location" || rest == "me/friends") && call.Method == "GET")
            {
                // Local: the players of the caller's country (its social profile's); friends: the caller and its connections.
                string country = server.Social.Country(call.Account), type = call.Param("connection_type", "friend");
                var near = board.Where(e => rest == "me/location" ? server.Social.Country(e.Account) == country : e.Account == call.Account || server.Social.Connected(call.Account, type, e.Account)).ToList();
                int me = near.FindIndex(e => e.Account == call.Account);
                call.Json(call.Param("around_me") == "True" ? Around(near, me, offset, limit) : Page(near, offset, limit, me));
            }
            else if (rest == "me/delete" && call.Method == "POST")
            {
                if (mine >= 0)
                    board.RemoveAt(mine);
                call.Json(new JObject());
            }
            else if (rest == "settings" && call.Method == "POST")
            {
                if (settings.ContainsKey(key))
                {
                    call.Error(400, "leaderboard already has settings");
                    return;
                }
                settings[key] = new JObject { ["container_type"] = call.Param("type", "simple"), ["group_size"] = int.Parse(call.Param("group_size", "0")), ["expiration_duration"] = int.Parse(call.Param("expiration_duration", "0")) };
                call.Json(settings[key]);
            }
            else if (rest == "settings")
                call.Json(settings.TryGetValue(key, out var s) ? s : new JObject { ["container_type"] = "simple", ["group_size"] = 0 });
            else
                call.Error(404, "unknown leaderboard path");
        }

        /// <summary>Deletes every entry of an account.</summary>
        public void Remove(Account account)
        {
            foreach (var board in boards.Values)
                board.RemoveAll(e => e.Account == account);
        }

        /// <summary>An account's place on a board ("asc/NAME" or "desc/NAME"), from 1; 0 when it has no entry.</summary>
        public int Rank(string key, Account account)
        {
            if (!boards.TryGetValue(key, out var board))
                return 0;
            Sort(board, key.Split('/')[0]);
            return board.FindIndex(e => e.Account == account) + 1;
        }

        void Post(Call call, List<Entry> board, int mine, string sort)
        {
            long score = long.Parse(call.Param("score"));
            string replaceIf = call.Param("replace_score_if");
            if (mine >= 0)
            {
                long old = board[mine].Score;
                if ((replaceIf == "higher" && score <= old) || (replaceIf == "lower" && score >= old))
                {
                    call.Json(new JObject());
                    return;
                }
                board.RemoveAt(mine);
            }
            var fields = new JObject { ["display_name"] = call.Param("display_name") };
            foreach (var param in call.Params.Where(p => p.Key.StartsWith("_")))
                fields[param.Key] = param.Value;
            board.Add(new Entry { Account = call.Account, Score = score, Order = posts++, Fields = fields });
            call.Json(new JObject());
        }

        static void Sort(List<Entry> board, string sort)
        {
            board.Sort((a, b) => a.Score != b.Score ? (sort == "desc" ? b.Score.CompareTo(a.Score) : a.Score.CompareTo(b.Score)) : a.Order.CompareTo(b.Order));
        }

        static JObject Around(List<Entry> board, int mine, int offset, int limit) =>
            mine < 0 ? Page(board, 0, 0, mine) : Page(board, System.Math.Max(0, mine + offset), limit, mine);

        static JObject Page(List<Entry> board, int offset, int limit, int mine)
        {
            var data = new JArray(Enumerable.Range(offset, System.Math.Max(0, System.Math.Min(limit, board.Count - offset))).Select(i => Describe(board, i)));
            var page = new JObject { ["data"] = data, ["total_entries"] = board.Count };
            if (mine >= 0)
                page["my_entry"] = Describe(board, mine);
            return page;
        }

        static JObject Describe(List<Entry> board, int index)
        {
            var entry = board[index];
            var result = (JObject)entry.Fields.DeepClone();
            result["credential"] = entry.Account.Credentials.FirstOrDefault();
            result["index"] = index;
            result["rank"] = 1 + board.Count(e => e.Score != entry.Score && board.IndexOf(e) < index);
            result["score"] = entry.Score;
            result["_fed_id"] = entry.Account.FedId;
            return result;
        }
    }
}
