// Stand-in for the configuration service: "configs/users/me[/{selector}]" answers the CRM
// standard configuration it holds (read from a JSON file at start, or set in-process), or the
// part a selector names, with an ETag; If-Match that differs answers 412 and If-None-Match that
// matches answers 304.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Configs
    {
        /// <summary>The configuration every user gets.</summary>
        public JObject Configuration = new JObject();

        public Configs(Server server)
        {
            server.Route(Handle, "configs");
        }

        public void LoadFile(string file) => Configuration = JObject.Parse(File.ReadAllText(file));

        void Handle(Call call)
        {
            if (call.Account == null)
            {
                call.Error(401, "access token required");
                return;
            }
            if (call.Path.Length < 3 || call.Path[1] != "users")
            {
                call.Error(404, "unknown configuration path");
                return;
            }
            JToken node = Configuration;
            foreach (var part in call.Path.Skip(3).SelectMany(p => p.Split('.')))
                node = (node as JObject)?[part];
            if (node == null)
            {
                call.Error(404, "no such configuration");
                return;
            }
            string text = node.ToString(Formatting.None);
            string etag = "\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))) + "\"";
            call.ReplyHeaders["ETag"] = etag;
            if (call.Headers.TryGetValue("If-Match", out var ifMatch) && ifMatch != etag)
                call.Error(412, "configuration changed");
            else if (call.Headers.TryGetValue("If-None-Match", out var ifNoneMatch) && ifNoneMatch == etag)
                call.Reply(304, "");
            else
                call.Reply(200, text);
        }
    }
}
