// Stand-in for the game statistics service: "/gamestats/users/me/events/default" records an
// event (category, keys and their aggregates); "/gamestats/users/queries/default" answers the
// caller's sums per category and key (only group_keys when given), and
// "queries/game_stats_by_time" the same for events between start and end (Unix seconds).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class GameStats
    {
        readonly List<(Account Account, string Category, long Time, string Key, long Value)> events = new List<(Account, string, long, string, long)>();

        public GameStats(Server server)
        {
            server.Route(Handle, "gamestats");
        }

        void Handle(Call call)
        {
            string path = string.Join("/", call.Path);
            if (call.Account == null)
                call.Error(401, "access token required");
            else if (path == "gamestats/users/me/events/default" && call.Method == "POST")
            {
                var keys = call.Param("keys", "").Split(',');
                var aggregates = call.Param("aggregates", "").Split(',').Select(long.Parse).ToArray();
                if (keys.Length != aggregates.Length)
                {
                    call.Error(400, "one aggregate per key");
                    return;
                }
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                for (int i = 0; i < keys.Length; i++)
                    events.Add((call.Account, call.Param("category"), now, keys[i], aggregates[i]));
                call.Json(new JObject());
            }
            else if (path == "gamestats/users/queries/default" || path == "gamestats/users/queries/game_stats_by_time")
            {
                var groupKeys = call.Param("group_keys")?.Split(',');
                long start = long.Parse(call.Param("start", long.MinValue.ToString())), end = long.Parse(call.Param("end", long.MaxValue.ToString()));
                var sums = new JObject();
                foreach (var e in events.Where(e => e.Account == call.Account && e.Category == call.Param("category") && e.Time >= start && e.Time <= end
                                               && (groupKeys == null || groupKeys.Contains(e.Key))))
                    sums[e.Key] = (sums[e.Key]?.Value<long>() ?? 0) + e.Value;
                call.Json(new JObject { ["category"] = call.Param("category"), ["stats"] = sums });
            }
            else
                call.Error(404, "unknown game stats path");
        }
    }
}
