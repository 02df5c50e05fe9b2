// Stand-in for the asset service: "assets/{clientId}/{name}" answers the bytes kept for that
// client and name, read from a folder (FOLDER/CLIENT_ID/NAME) or put by the caller.
using System.Collections.Generic;
using System.IO;

namespace FederationServer
{
    public class Assets
    {
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public Assets(Server server)
        {
            server.Route(Handle, "assets");
        }

        public void Put(string clientId, string name, byte[] content)
        {
            lock (files)
                files[$"{clientId}/{name}"] = content;
        }

        public void LoadFolder(string folder)
        {
            foreach (var clientFolder in Directory.GetDirectories(folder))
                foreach (var file in Directory.GetFiles(clientFolder))
                    Put(Path.GetFileName(clientFolder), Path.GetFileName(file), File.ReadAllBytes(file));
        }

        void Handle(Call call)
        {
            byte[] content = null;
            lock (files)
                if (call.Path.Length == 3 && files.TryGetValue($"{call.Path[1]}/{call.Path[2]}", out content))
                {
                    call.Status = 200;
                    call.Body = content;
                    call.ContentType = "application/octet-stream";
                    return;
                }
            call.Error(404, "no such asset");
        }
    }
}
