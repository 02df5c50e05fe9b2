// Stand-in for the game portal gateway ("{game_portal}/.../gamePortal.wsgi"): it checks that the
// accessToken sent belongs to an account, the client id and the datacenter, and answers the
// request named with the account it was made for and the other parameters it was given.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class GamePortal
    {
        readonly Server server;

        public GamePortal(Server server)
        {
            this.server = server;
            server.Route(Handle, "ios");
        }

        void Handle(Call call)
        {
            if (call.Path.Last() != "gamePortal.wsgi")
                call.Error(404, "unknown game portal path");
            else if (call.Param("accessToken") == null || !server.AccountsByToken.TryGetValue(call.Param("accessToken"), out var account))
                call.Error(401, "invalid accessToken");
            else if (call.Param("request") == null || call.Param("clientId") == null || !server.Config.Datacenters.Contains(call.Param("datacenter")))
                call.Error(400, "request, clientId and a known datacenter are required");
            else
            {
                var answer = new JObject { ["request"] = call.Param("request"), ["fed_id"] = account.FedId, ["client_id"] = call.Param("clientId") };
                foreach (var param in call.Params.Where(p => !new[] { "request", "clientId", "datacenter", "accessToken", "access_token" }.Contains(p.Key)))
                    answer[param.Key] = param.Value;
                call.Json(answer);
            }
        }
    }
}
