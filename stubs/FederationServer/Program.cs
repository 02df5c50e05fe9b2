// Stand-in for the online platform's servers (configuration, discovery, auth, storage,
// leaderboards, assets and coupons, groups, chat, social, walls, messages, alerts, CRM
// configuration, matchmaker, game portal, game stats, ban tool): a plain HTTP server on 127.0.0.1
// that keeps its state in memory.
// Usage: FederationServer PORT [ASSETS_FOLDER] [--coupons FILE] [--config FILE] [--operator FILE]
//        [--min-version VERSION] [--game-server-port PORT]
//   assets are read from ASSETS_FOLDER/CLIENT_ID/NAME, coupons from {"CLIENT_ID": {"CODE": reward}},
//   the CRM standard configuration every user gets from the JSON file given with --config, events,
//   ban-tool operators and reasons and the upgrade status from the one given with --operator; clients
//   below --min-version are refused by the environment switcher; the lobby names the game server
//   on 127.0.0.1:--game-server-port as its rooms' controller. The tracking service's certificate is
//   trusted for the current user while the program runs (until it is interrupted or terminated).
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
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
                else if (args[i] == "--operator" && i + 1 < args.Length)
                    server.LoadOperatorData(args[++i]);
                else if (args[i] == "--min-version" && i + 1 < args.Length && Version.TryParse(args[i + 1], out var version))
                {
                    server.Config.MinimumVersion = version;
                    i++;
                }
                else if (args[i] == "--game-server-port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var gameServerPort))
                {
                    server.Lobby.GameServerPort = gameServerPort;
                    i++;
                }
                else if (i == 1 && !args[i].StartsWith("--"))
                    server.Assets.LoadFolder(args[i]);
                else
                    Usage();
            }
            server.Start();
            // The tracking service's certificate is trusted by this user's programs while the stand-in runs.
            var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(server.Tracking.Certificate);
            Action<PosixSignalContext> untrust = context => roots.Remove(server.Tracking.Certificate);
            using var interrupted = PosixSignalRegistration.Create(PosixSignal.SIGINT, untrust);
            using var terminated = PosixSignalRegistration.Create(PosixSignal.SIGTERM, untrust);
            Console.WriteLine($"Federation stand-in listening on {server.Url}, its lobby on 127.0.0.1:{server.Lobby.Port}, its tracking service on {server.Tracking.Url} (its certificate trusted for this user until the stand-in stops)");
            Thread.Sleep(Timeout.Infinite);
        }

        static void Usage()
        {
            Console.Error.WriteLine("usage: FederationServer PORT [ASSETS_FOLDER] [--coupons FILE] [--config FILE] [--operator FILE] [--min-version VERSION] [--game-server-port PORT]");
            Environment.Exit(2);
        }
    }
}
