/*
 * Extension methods that route component calls through the world's synchronization and commander.
 * ServerCommand picks one of several paths: clients that control command flow send the call to the
 * server, and a server answers with a ServerCommandResponse RPC wrapping the arguments. The
 * returned boolean reports whether one of these paths was taken. The Remote* helpers capture
 * caller information into context objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ixtarex.Engine {
    public static class ComponentExtentions {
        public static bool EnsureDeterministic(this Component component) {
            return component.World.Synchronization.EnsureDeterministic();
        }

        /// <summary>
        /// A non-null context on the server means the call arrived from a remote source; the
        /// caller's member name fills the exception message.
        /// </summary>
        public static void ValidateRestrictedCommandSource(this Component component, RemoteSource context, [CallerMemberName]string name = null)
        {
            if (component.World.IsServer() && context != null)
            {
                throw new UnauthorizedAccessException(string.Format("{0} is restricted and can only be called from server", name));
            }
        }

        public static bool ServerCommand(this Component component, string name, params object[] args) {
            var commander = component.World.Commander;
            var synchronization = component.World.Synchronization;
            // Sub commands return false before any forwarding or flag change.
            if (commander.IsSubCommand(name)) {
                return false;
            }
            // While the commander executes a frame, the RPC flag is cleared and the call reports
            // true without being sent.
            if (commander.IsExecutingFrame) {
                synchronization.IsExecutingRPC = false;
                return true;
            }
            if (synchronization.ControlsCommandFlow) {
                // Null entries are replaced in the caller's params array itself with empty
                // ServerData placeholders before the RPC is built.
                for (int i = 0; i < args.Length; i++) {
                    if (args[i] == null) {
                        args[i] = new ServerData();
                    }
                }
                synchronization.RequestServerCommand(new RPC(name, component, args));
                return true;
            } else if (synchronization.IsServer) {
                // Forwards only when some argument carries data: arguments (null, a ServerData
                // with IsNull true) or no arguments fall through to false, while (5, null) is
                // wrapped element by element into ServerData.
                if (args.Any(x => x != null && (x.GetType() != typeof(ServerData) ||
                        (x is ServerData && !(x as ServerData).IsNull)))) {
                    var serverDatas = new List<ServerData>(args.Length);
                    foreach (var arg in args) {
                        serverDatas.Add(new ServerData(component.World, arg));
                    }
                    // The response targets the synchronization component and carries the wrapped
                    // RPC followed by the original arguments.
                    synchronization.QueueRPC(new RPC("ServerCommandResponse", (Component)component.World.Synchronization, 
                        new RPC(name, component, serverDatas.ToArray()),
                        args), null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both name and member default to the caller's member name; unlike RemoteCommand, queueing
        /// can be turned off here.
        /// </summary>
        public static RemoteCallContext RemoteCall(
            this Component component,
            bool queue = true,
            [CallerMemberName]string name = "",
            [CallerFilePath]string file = "",
            [CallerMemberName]string member = "",
            [CallerLineNumber]int line = 0) {
            return new RemoteCallContext(component, queue, name, isCommand: false,file: file,member: member,line: line);
        }

        public static RemoteCallContext RemoteCommand(
            this Component component,
            [CallerMemberName]string name = "",
            [CallerFilePath]string file = "",
            [CallerMemberName]string member = "",
            [CallerLineNumber]int line = 0) {

            return new RemoteCallContext(component, true, name, isCommand: true, file: file, member: member, line: line);
        }

        public static RemoteRequestContext RemoteRequest(
            this Component component,
            [CallerMemberName]string name = "",
            [CallerFilePath]string file = "",
            [CallerMemberName]string member = "",
            [CallerLineNumber]int line = 0) {
            return new RemoteRequestContext(component, name, file: file, member: member, line: line);
        }
    }
}
