// Stand-in for the matchmaker: "rooms/{clientId}" rooms per client and server type. Quick launch
// puts the caller in the first open room of the server type or in a new one; automatch does the
// same among the rooms of that automatcher whose filters match; find (no access token needed)
// lists the rooms of a server type whose filters match (a
// filter "!value" matches a room whose value differs). A room is full at Capacity members. Its
// game runs from the start, with the lobby stand-in (Lobby.cs) as its lobby and game controller
// (or the game server the lobby is given).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Rooms
    {
        readonly Server server;
        readonly List<JObject> rooms = new List<JObject>();

        /// <summary>Every room, the lobby's too.</summary>
        public List<JObject> All => rooms;

        /// <summary>The number of members a new room takes.</summary>
        public int Capacity = 4;

        public Rooms(Server server)
        {
            this.server = server;
            server.Route(Handle, "rooms");
        }

        void Handle(Call call)
        {
            var path = call.Path;
            if (path.Length < 2 || (call.Account == null && call.Method != "GET"))
            {
                call.Error(path.Length < 2 ? 404 : 401, "client id and (to join) an access token required");
                return;
            }
            var filters = call.CustomFields();
            if (call.Param("filter") is string filter)
                foreach (var param in HttpUtility.ParseQueryString(filter).AllKeys.Where(k => k != null))
                    filters[param] = HttpUtility.ParseQueryString(filter)[param];
            var matching = rooms.Where(r => (string)r["client_id"] == path[1] && (string)r["server_type"] == call.Param("server_type")
                                          && filters.Properties().All(f => f.Value.Type == JTokenType.String && ((string)f.Value).StartsWith("!")
                                              ? !JToken.DeepEquals(r["filters"][f.Name], ((string)f.Value).Substring(1))
                                              : JToken.DeepEquals(r["filters"][f.Name], f.Value)));
            if (path.Length == 2 && call.Method == "GET")
                call.Json(new JArray(matching.Take(int.Parse(call.Param("limit", "100")))));
            else if ((path.Length == 3 && path[2] == "quick_launch") || (path.Length == 4 && path[2] == "automatch"))
            {
                string automatcher = path.Length == 4 ? path[3] : null;
                var room = matching.FirstOrDefault(r => !(bool)r["full"] && (string)r["automatcher"] == automatcher);
                if (room == null)
                    rooms.Add(room = New(call, path[1], automatcher, filters));
                var member = call.Param("user") is string user ? JObject.Parse(user) : new JObject();
                member["credential"] = call.Account.Credentials.First();
                member["fed_id"] = call.Account.FedId;
                ((JArray)room["members"]).Add(member);
                room["full"] = ((JArray)room["members"]).Count >= (int)room["capacity"];
                room["available_slots"] = (int)room["capacity"] - ((JArray)room["members"]).Count;
                call.Json(room);
            }
            else
                call.Error(404, "unknown rooms path");
        }

        JObject New(Call call, string clientId, string automatcher, JObject filters) => new JObject
        {
            ["id"] = server.NewId(12),
            ["client_id"] = clientId,
            ["server_type"] = call.Param("server_type"),
            ["automatcher"] = automatcher,
            ["filters"] = filters,
            ["lobby_host"] = "127.0.0.1",
            ["lobby_tcp_port"] = server.Lobby.Port,
            ["controller_host"] = "127.0.0.1",
            ["controller_tcp_port"] = server.Lobby.ControllerPort,
            ["game_started"] = true,
            ["owner"] = new JObject { ["credential"] = call.Account.Credentials.First(), ["fed_id"] = call.Account.FedId },
            ["members"] = new JArray(),
            ["capacity"] = Capacity,
            ["full"] = false,
            ["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
        };
    }
}
