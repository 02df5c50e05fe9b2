// Stand-in for the lobby and its game controllers: framed JSON over TCP on 127.0.0.1 (each frame a
// type byte, 2 for these messages, then the UTF-8 body's length as a little-endian int32, then the
// body). A connection gets a nonce; its login carries the access token encrypted for that nonce
// (auth "encrypt_token"). Rooms are the matchmaker's (Rooms.cs): create, join, leave, delete,
// update room and user, launch game, get room info, get game controller and connect game (which
// gives the caller its slot in the room) act on them. A started game's controller is the lobby
// itself, or the game server it is given (GameServerPort: an engine's server on 127.0.0.1).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Lobby : TcpFront
    {
        readonly Server server;

        /// <summary>The port of the game server on 127.0.0.1 that runs the rooms' games, if any.</summary>
        public int? GameServerPort;

        /// <summary>Where a started game's members connect: the game server, else the lobby.</summary>
        public int ControllerPort => GameServerPort ?? Port;

        public Lobby(Server server)
        {
            this.server = server;
        }

        static async Task Send(Stream stream, JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var frame = new byte[5 + body.Length];
            frame[0] = 2;
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), body.Length);
            body.CopyTo(frame, 5);
            await stream.WriteAsync(frame);
        }

        protected override async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                string nonce = server.NewId();
                Account account = null;
                JObject user = null;
                await Send(stream, new JObject { ["action"] = "create connection", ["success"] = true, ["nonce"] = nonce });
                var header = new byte[5];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1))];
                        await stream.ReadExactlyAsync(body);
                        var request = JObject.Parse(Encoding.UTF8.GetString(body));
                        var reply = new JObject { ["action"] = request["action"] };
                        string error;
                        lock (server)
                            error = Handle(request, reply, nonce, ref account, ref user);
                        reply["success"] = error == null;
                        if (error != null)
                            reply["error"] = error;
                        await Send(stream, reply);
                    }
                }
                catch (Exception e) when (e is EndOfStreamException || e is IOException) { }
            }
        }

        // Answers one request into reply; gives back what went wrong, or null.
        string Handle(JObject request, JObject reply, string nonce, ref Account account, ref JObject user)
        {
            string action = (string)request["action"];
            if (action == "login")
            {
                string token = (string)request["access_token"];
                account = server.AccountsByToken.Where(a => server.Auth.EncryptToken(a.Key, nonce) == token).Select(a => a.Value).FirstOrDefault();
                if (account == null)
                    return "invalid access token";
                user = new JObject(request.Properties().Where(p => p.Name != "action" && p.Name != "access_token"));
                user["credential"] = account.Credentials.First();
                user["fed_id"] = account.FedId;
                return null;
            }
            if (account == null)
                return "not logged in";
            string credential = (string)user["credential"];
            if (action == "create room")
            {
                var room = new JObject
                {
                    ["id"] = server.NewId(12),
                    ["server_type"] = request["server_type"],
                    ["owner"] = user.DeepClone(),
                    ["members"] = new JArray(user.DeepClone()),
                    ["game_started"] = false,
                    ["lobby_host"] = "127.0.0.1",
                    ["lobby_tcp_port"] = Port,
                    ["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                foreach (var p in request.Properties().Where(p => p.Name != "action" && p.Name != "server_type"))
                    room[p.Name] = p.Value;
                server.Rooms.All.Add(room);
                reply["room_id"] = room["id"];
                return null;
            }
            var found = server.Rooms.All.FirstOrDefault(r => (string)r["id"] == (string)request["room_id"]);
            if (found == null)
                return "unknown room";
            var members = (JArray)found["members"];
            var member = members.FirstOrDefault(m => (string)m["credential"] == credential);
            bool owner = (string)found["owner"]["credential"] == credential;
            switch (action)
            {
                case "join room":
                    if (member == null)
                        members.Add(user.DeepClone());
                    return null;
                case "leave room":
                    if (member == null)
                        return "not a member";
                    member.Remove();
                    return null;
                case "delete room":
                    if (!owner)
                        return "only the owner deletes a room";
                    server.Rooms.All.Remove(found);
                    return null;
                case "update room":
                    if (!owner)
                        return "only the owner updates a room";
                    foreach (var p in request.Properties().Where(p => p.Name != "action" && p.Name != "room_id"))
                        found[p.Name] = p.Value;
                    return null;
                case "update user":
                    if (member == null)
                        return "not a member";
                    foreach (var p in request.Properties().Where(p => p.Name != "action" && p.Name != "room_id" && p.Name != "credential" && p.Name != "fed_id"))
                        member[p.Name] = p.Value;
                    return null;
                case "launch game":
                    if (!owner)
                        return "only the owner launches the game";
                    found["game_started"] = true;
                    return null;
                case "get room info":
                    reply["room"] = found.DeepClone();
                    return null;
                case "get game controller":
                    if ((bool?)found["game_started"] != true)
                        return "game not started";
                    reply["controller_host"] = "127.0.0.1";
                    reply["controller_tcp_port"] = ControllerPort;
                    return null;
                case "connect game":
                    if (member == null || (bool?)found["game_started"] != true)
                        return "not a member of a started game";
                    reply["slot"] = found["id"];
                    return null;
                default:
                    return "unknown action";
            }
        }
    }
}
