// Stand-in for the online platform's servers (configuration, discovery, auth, storage,
// leaderboards, assets and coupons, groups, chat, social, walls, messages, alerts, CRM
// configuration, matchmaker, game portal, game stats, ban tool): a plain HTTP server on 127.0.0.1
// that keeps its state in memory.
// Usage: FederationServer PORT [ASSETS_FOLDER] [--coupons FILE] [--config FILE] [--min-version VERSION]
//   assets are read from ASSETS_FOLDER/CLIENT_ID/NAME, coupons from {"CLIENT_ID": {"CODE": reward}},
//   the CRM standard configuration every user gets from the JSON file given with --config; clients
//   below --min-version are refused by the environment switcher.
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
                Usage();
            var server = new Server(port);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--coupons" && i + 1 < args.Length)
                    server.Assets.LoadCoupons(args[++i]);
                else if (args[i] == "--config" && i + 1 < args.Length)
                    server.Configs.LoadFile(args[++i]);
                else if (args[i] == "--min-version" && i + 1 < args.Length && Version.TryParse(args[i + 1], out var version))
                {
                    server.Config.MinimumVersion = version;
                    i++;
                }
                else if (i == 1 && !args[i].StartsWith("--"))
                    server.Assets.LoadFolder(args[i]);
                else
                    Usage();
            }
            server.Start();
            Console.WriteLine($"Federation stand-in listening on {server.Url}, its lobby on 127.0.0.1:{server.Lobby.Port}, its tracking service on {server.Tracking.Url}");
            Thread.Sleep(Timeout.Infinite);
        }

        static void Usage()
        {
            Console.Error.WriteLine("usage: FederationServer PORT [ASSETS_FOLDER] [--coupons FILE] [--config FILE] [--min-version VERSION]");
            Environment.Exit(2);
        }
    }
}
