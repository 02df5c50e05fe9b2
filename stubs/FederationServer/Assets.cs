// Stand-in for the asset service: "assets/{clientId}/{name}" answers the bytes kept for that
// client and name, read from a folder (FOLDER/CLIENT_ID/NAME) or put by the caller, with
// "/metadata" (name, size, md5, hash: SHA-256, last_modified), "/metadata/{attribute}" (a JSON
// object of that one attribute) and "/url"; "coupons/{clientId}/{code}"
// redeems a coupon read from a JSON file ({"CLIENT_ID": {"CODE": reward}}) or put by the caller:
// it answers the reward once and refuses it (409) after (the request names no account).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Assets
    {
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, DateTime> modified = new Dictionary<string, DateTime>();
        readonly Dictionary<string, JToken> coupons = new Dictionary<string, JToken>();
        readonly HashSet<string> redeemed = new HashSet<string>();

        public Assets(Server server)
        {
            server.Route(Handle, "assets", "coupons");
        }

        public void Put(string clientId, string name, byte[] content)
        {
            lock (files)
            {
                files[$"{clientId}/{name}"] = content;
                modified[$"{clientId}/{name}"] = DateTime.UtcNow;
            }
        }

        public void PutCoupon(string clientId, string code, JToken reward)
        {
            lock (files)
                coupons[$"{clientId}/{code}"] = reward;
        }

        /// <summary>The names of the assets held, of every client.</summary>
        public IEnumerable<string> Names
        {
            get { lock (files) return files.Keys.Select(k => k.Substring(k.IndexOf('/') + 1)).Distinct().ToList(); }
        }

        public void LoadFolder(string folder)
        {
            foreach (var clientFolder in Directory.GetDirectories(folder))
                foreach (var file in Directory.GetFiles(clientFolder))
                    Put(Path.GetFileName(clientFolder), Path.GetFileName(file), File.ReadAllBytes(file));
        }

        public void LoadCoupons(string file)
        {
            foreach (var client in JObject.Parse(File.ReadAllText(file)).Properties())
                foreach (var coupon in ((JObject)client.Value).Properties())
                    PutCoupon(client.Name, coupon.Name, coupon.Value);
        }

        void Handle(Call call)
        {
            string key = call.Path.Length >= 3 ? $"{call.Path[1]}/{call.Path[2]}" : "";
            lock (files)
            {
                if (call.Path[0] == "coupons")
                {
                    if (call.Path.Length != 3 || !coupons.TryGetValue(key, out var reward))
                        call.Error(404, "no such coupon");
                    else if (!redeemed.Add(key))
                        call.Error(409, "coupon already redeemed");
                    else
                        call.Json(reward);
                    return;
                }
                if (!files.TryGetValue(key, out var content))
                {
                    call.Error(404, "no such asset");
                    return;
                }
                var metadata = new JObject
                {
                    ["name"] = call.Path[2],
                    ["size"] = content.Length,
                    ["md5"] = Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant(),
                    ["hash"] = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
                    ["last_modified"] = modified[key].ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                string rest = string.Join("/", call.Path.Skip(3));
                if (rest == "")
                {
                    call.Status = 200;
                    call.Body = content;
                    call.ContentType = "application/octet-stream";
                }
                else if (rest == "url")
                    call.Reply(200, $"http://{call.Host}/assets/{key}", "text/plain");
                else if (rest == "metadata")
                    call.Json(metadata);
                else if (call.Path.Length == 5 && call.Path[3] == "metadata" && metadata[call.Path[4]] != null)
                    call.Json(new JObject { [call.Path[4]] = metadata[call.Path[4]] });
                else
                    call.Error(404, "no such asset path");
            }
        }
    }
}
