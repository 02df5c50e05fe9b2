/*
 * Attribute declaring which side may call a remote method, which side may run it, and whether it
 * is sent reliably.
 */
using System;

namespace Ixtarex.Engine {
    public class RemoteAttribute : Attribute {
        public bool Reliable { get; private set; }

        [Flags]
        public enum Permission {
            Client = 1,
            Server = 1 << 1,
            Any = Client | Server
        }

        public Permission Caller { get; private set; }
        public Permission Callee { get; private set; }
        public RemoteAttribute(Permission caller = Permission.Any, Permission callee = Permission.Any, bool reliable = true) {
            Caller = caller;
            Callee = callee;
            // Equal sides are rejected unless both are Any: Client/Client throws, while
            // Client/Server or Any/Any passes.
            if (Caller != Permission.Any && Caller == Callee) {
                throw new ArgumentException(string.Format("Invalid remote call permissions. Caller and Callee cannot be both {0}", Caller.ToString()));
            }
            Reliable = reliable;
        }
    }
}
