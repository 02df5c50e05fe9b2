// Stand-in for the online platform's servers (configuration, discovery, auth, storage,
// leaderboards, assets): a plain HTTP server on 127.0.0.1 that keeps its state in memory.
// Usage: FederationServer PORT [ASSETS_FOLDER]   (assets are read from ASSETS_FOLDER/CLIENT_ID/NAME)
using System;
using System.Threading;

namespace FederationServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: FederationServer PORT [ASSETS_FOLDER]");
                Environment.Exit(2);
            }
            var server = new Server(port);
            if (args.Length > 1)
                server.Assets.LoadFolder(args[1]);
            server.Start();
            Console.WriteLine($"Federation stand-in listening on {server.Url}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
