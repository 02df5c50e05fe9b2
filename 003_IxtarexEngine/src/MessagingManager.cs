/*
 * Tracks one user object per server connection. When the world's server opens a connection, the
 * manager creates a user object from the connection's Session, takes its MessagingSessionComponent
 * and raises SessionCreated with it. When a connection closes, the user object found by the
 * connection's FedId is destroyed. ManagerRoot is a lazily found-or-created child named
 * "Messaging", cached in root. OnCreate subscribes to the server events and OnDestroy unsubscribes
 * them. The fast-access members expose SessionCreated, root and ManagerRoot as tokens 1 to 3.
 */
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;


namespace Ixtarex.Engine
{
    [Ixtarex.Engine.Component("Online Platform/Social/Messaging Manager", true)]
    public class MessagingManager : Ixtarex.Engine.ManagerBase, Ixtarex.Aspects.IFastAccess
    {
        private GameObject root;
        
        public event EventHandler<Ixtarex.Engine.MessagingSessionComponent> SessionCreated;
        
        protected override GameObject ManagerRoot
        {
            get
            {
                // The first read looks for an existing "Messaging" child and creates one only if
                // none exists. Later reads return the cached object without searching again.
                return root ?? (root = GameObject.GetChildByName("Messaging", false) ?? GameObject.AddGameObject(name: "Messaging"));
            }
        }
        protected override void OnCreate()
        {
            base.OnCreate();
            // World.Server is dereferenced without a check, so it must already exist when OnCreate
            // runs.
            World.Server.ConnectionOpened += Server_ConnectionOpened;
            World.Server.ConnectionClosed += Server_ConnectionClosed;
        }

        

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The null check lets destruction proceed even if the server is already gone. In that
            // case the handlers are simply not detached.
            if (World.Server != null)
            {
                World.Server.ConnectionOpened -= Server_ConnectionOpened;
                World.Server.ConnectionClosed -= Server_ConnectionClosed;
            }
        }

        private void Server_ConnectionOpened(object sender, Connection arg)
        {
            // Subscribers receive whatever GetComponent returns for the new user object. The event
            // is raised only after that object has been created.
            MessagingSessionComponent session = CreateUserObject(arg.Session).GetComponent<MessagingSessionComponent>();
            SessionCreated?.Invoke(this, session);
        }

        private void Server_ConnectionClosed(object sender, Connection arg)
        {
            // If no user object is registered for that FedId, the null-conditional call makes the
            // close a no-op.
            GetUserGameObject(arg.FedId)?.Destroy();
        }
        
            /// <summary>
            /// Names listed here belong to this class and get their token with the level packed
            /// into the high byte. For example, "root" maps to 2, so at level 1 the result is 2 |
            /// (1 &lt;&lt; 24) = 16777218. Unlisted names are resolved by ManagerBase.__NameToNum
            /// at level + 1.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected static int __BaseNameToNumChildren(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
            {
                if (__BaseNameToNumChildren_map == null)
                { 
                    __BaseNameToNumChildren_map = new Dictionary<Ixtarex.Aspects.FastTokenKey, int>()
                    {
                        { new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MessagingManager", "SessionCreated"), 1 },
                        { new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MessagingManager", "root"), 2 },
                        { new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MessagingManager", "ManagerRoot"), 3 },
                    };
                }

                int tokenLevel;
                if (!__BaseNameToNumChildren_map.TryGetValue(fastTokenKey, out tokenLevel))
                {
                    tokenLevel = Ixtarex.Engine.ManagerBase.__NameToNum(fastTokenKey, level + 1);
                }
                else
                {
                    // we merge our level with the level from the fast token
                    tokenLevel |= (level << 24);
                }

                return tokenLevel;
            }
            
        static Dictionary<Ixtarex.Aspects.FastTokenKey, int> __BaseNameToNumChildren_map;
        
        void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else switch (token)
            {
            // Token 3 is the read-only ManagerRoot property, so a set through it is ignored
            // instead of rejected.
            case 3: break;
            case 1: SessionCreated = (EventHandler<Ixtarex.Engine.MessagingSessionComponent>)value; break;
            case 2: root = (GameObject)value; break;
            // Any token this class does not own at level 0 raises FastAccessException, both here
            // and in GetFastValue.
            default:
                throw new Ixtarex.Aspects.FastAccessException(token);                
            }
        }
                
        object Ixtarex.Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            object obj;
            if (level != 0)
            {
                obj = base.GetFastValue(token, level - 1);
            }
            else switch (token)
            {
            case 1: obj = SessionCreated; break;
            case 2: obj = root; break;
            // Reading token 3 goes through the property, so it can create the "Messaging" child as
            // a side effect.
            case 3: obj = ManagerRoot; break;
            default:
                throw new Ixtarex.Aspects.FastAccessException(token);                
            }
        return obj;
        }
    }
}
