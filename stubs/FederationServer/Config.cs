// Stand-in for the environment switcher and the discovery service: datacenters, a datacenter's
// service addresses and "locate/{service}". Every address is this server's own. A client whose
// version (the third field of the client id in the path) is below MinimumVersion is refused with 403.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Config
    {
        readonly Server server;

        /// <summary>The datacenters announced; the first is the preferred one.</summary>
        public List<string> Datacenters = new List<string> { "local" };

        /// <summary>The status announced with the addresses (none, maintenance, upgrade_required...).</summary>
        public string Status = "none";

        /// <summary>Services reached through the configuration itself rather than through locate.</summary>
        public static readonly string[] DirectServices = { "pandora", "game_portal", "ads_agency", "marketing_site", "ecomm_api_root", "crm_iap", "etsv2" };

        /// <summary>The lowest client version served; lower versions are refused (none by default).</summary>
        public Version MinimumVersion;

        public Config(Server server)
        {
            this.server = server;
            server.Route(Handle, "config", "locate");
        }

        void Handle(Call call)
        {
            string root = $"http://{call.Host}/";
            if (call.Path[0] == "locate" && call.Path.Length == 2)
            {
                call.Reply(200, call.Path[1] == "lobby" ? $"127.0.0.1:{server.Lobby.Port}" : root, "text/plain");
            }
            else if (call.Path[0] == "config" && !Serves(call.Path))
            {
                call.Error(403, "upgrade required");
            }
            else if (call.Path.Length == 3 && call.Path[2] == "datacenters")
            {
                var list = new JArray();
                for (int i = 0; i < Datacenters.Count; i++)
                    list.Add(new JObject { ["name"] = Datacenters[i], ["preferred"] = i == 0, ["status"] = "active", ["country_code"] = "" });
                call.Json(list);
            }
            else if (call.Path.Length == 5 && call.Path[2] == "datacenters" && call.Path[4] == "urls")
            {
                if (!Datacenters.Contains(call.Path[3]))
                {
                    call.Error(404, "unknown datacenter");
                    return;
                }
                var urls = new JObject { ["status"] = Status };
                foreach (var service in DirectServices)
                    urls[service] = root;
                urls["etsv2"] = server.Tracking.Url;
                call.Json(urls);
            }
            else
                call.Error(404, "unknown configuration path");
        }

        /// <summary>Whether the client id of a path "config/{client id}/..." has a version served here.</summary>
        bool Serves(string[] path)
        {
            var fields = path.Length > 1 ? path[1].Split(':') : new string[0];
            return MinimumVersion == null || (fields.Length > 2 && Version.TryParse(fields[2], out var version) && version >= MinimumVersion);
        }
    }
}
