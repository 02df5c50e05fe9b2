/*
 * Builds an in-process server world for a room and then publishes that world's address on the
 * room. StartServerScene drives the sequence: it waits the configured delay, has AddServerScene
 * create and load the world, and starts the world's embedded server. It then sets ControllerHost,
 * ControllerPort, Id and Owner. A cancelled token stops the sequence either quietly at the checks
 * or by an OperationCanceledException that propagates. In the second case the room fields stay
 * unset.
 */
using Debug = Ixtarex.Logs.Log;
using System.Reflection;
using System;
using Ixtarex.Templates;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Engine;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using System.Collections.Concurrent;

namespace Ixtarex.Engine
{
    public class EmbeddedRoom : Ixtarex.OnlinePlatform.Room
    {
        public World ServerScene { get; set; }

        private TaskCompletionSource<bool> tcs;

        private ClientLink Link { get; set; }

        public EmbeddedRoom(ClientLink link)
        {
            this.Link = link;
        }

        /// <summary>
        /// The port is read only after StartEmbeddedServer runs, and Id is built from it. For
        /// example, a ClientMode that formats as "Host" and a bound port of 5000 give the Id
        /// "Host-5000".
        /// </summary>
        public async Task StartServerScene(string levelPath, CancellationToken ct)
        {
            await Task.Delay(Link.Settings.AutomatchEmbeddedDelayMS, ct);
            if (ct.IsCancellationRequested)
                return;

            ServerScene = await AddServerScene(levelPath, ct);
            if (ct.IsCancellationRequested)
                return;

            ServerScene.Server.StartEmbeddedServer(port: Link.Settings.ServerPort, backlog: Link.Settings.MaxConnections);
            ControllerHost = "127.0.0.1";
            ControllerPort = ServerScene.Server.GetEmbededServerPort();
            Id = string.Format("{0}-{1}", Link.Settings.ClientMode, ServerScene.Server.GetEmbededServerPort());
            Owner = Link.Settings.RoomUser;
        }

        /// <summary>
        /// The level source is chosen in a fixed order. When LoadFromCurrentLevel is set, a
        /// registered "CurrentLevel" template wins over the file at levelPath. Otherwise
        /// Settings.InitialLevel is loaded and levelPath is ignored. The world is added to
        /// GameApplication.Instance.Worlds only after loading finishes without cancellation.
        /// </summary>
        protected async Task<World> AddServerScene(string levelPath, CancellationToken ct)
        {
            World serverScene = new World(true, true, true, "SceneComponents.tx");
            serverScene.Server.ServerType = Link.Settings.ServerType;

            if (Link.Settings.LoadFromCurrentLevel)
            {
                if (TemplateManager.Default.Templates.Any(x => x.Name == (TName)"CurrentLevel"))
                {
                    // The member is looked up through reflection. If GetFieldOrProperty returns
                    // null, the null-conditional call skips the assignment and the template still
                    // loads.
                    typeof(World).GetFieldOrProperty("CurrentLevelPath", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)?.SetValue(serverScene, levelPath);
                    await serverScene.LoadLevelFromTemplate(TemplateManager.Default.GetTemplate("CurrentLevel"), ct);
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    await serverScene.LoadLevelFromFile(levelPath, ct);
                    ct.ThrowIfCancellationRequested();                    
                }
            }
            else
            {
                await serverScene.LoadLevelFromFile(Link.Settings.InitialLevel, ct);
                ct.ThrowIfCancellationRequested();
            }

            var p2p = serverScene.Root.AllComponents.OfType<P2PServerComponent>().FirstOrDefault();
            // The P2P component is switched on only when the loaded level contains one and
            // AllowP2P is set. Otherwise it keeps whatever state it was loaded with.
            if (p2p != null && Link.Settings.AllowP2P)
            {
                p2p.Enabled = true;
            }
            
            GameApplication.Instance.Worlds.Add(serverScene);
            return serverScene;
        }
    }
}
