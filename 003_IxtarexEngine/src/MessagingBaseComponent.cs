/*
 * Base for messaging components: on creation it binds Manager to the world's Messaging manager,
 * and it adds fast-access plumbing with no members of its own. Its name map is empty, so every
 * name lookup is passed on to UserComponentBase.__NameToNum one level deeper. Get and set calls
 * with a nonzero level are forwarded to the base class with the level lowered by one. At level 0,
 * set does nothing. Get returns null, except that token -1 returns a dictionary snapshot of all
 * fast values.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace Ixtarex.Engine
{
    [Ixtarex.Engine.Component("Online Platform/Alerts", false)]
    public class MessagingBaseComponent : Ixtarex.Engine.UserComponentBase, Ixtarex.Aspects.IFastAccess
    {
        /// <summary>
        /// Manager is assigned first, so it is already in place while base.OnCreate runs.
        /// </summary>
        protected override void OnCreate()
        {
            Manager = World.Messaging;
            base.OnCreate();
        }
        
            /// <summary>
            /// Synchronized on a static method takes a lock on the type, so the lazy map creation
            /// and lookup cannot interleave between threads. Because the map is empty here, every
            /// key falls through to the base lookup with level + 1.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected static int __BaseNameToNumChildren(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
            {
                if (__BaseNameToNumChildren_map == null)
                { 
                    __BaseNameToNumChildren_map = new Dictionary<Ixtarex.Aspects.FastTokenKey, int>()
                    {
                    };
                }

                int tokenLevel;
                if (!__BaseNameToNumChildren_map.TryGetValue(fastTokenKey, out tokenLevel))
                {
                    tokenLevel = Ixtarex.Engine.UserComponentBase.__NameToNum(fastTokenKey, level + 1);
                }
                else
                {
                    // we merge our level with the level from the fast token
                    tokenLevel |= (level << 24);
                }

                return tokenLevel;
            }
            
        static Dictionary<Ixtarex.Aspects.FastTokenKey, int> __BaseNameToNumChildren_map;
        
        /// <summary>
        /// The level argument counts how many classes up the hierarchy the member lives. Zero means
        /// this class, and this class has no settable members.
        /// </summary>
        void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else switch (token)
            {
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
            default: obj = default(object); break;
            // Token -1 is a special case that returns every fast value of this object, gathered
            // through MoreReflection and converted to a dictionary.
            case -1: obj = Ixtarex.Util.JsonUtil.ToDictionary(Ixtarex.Util.MoreReflection.GetFastValues(this)); break;
            }
            return obj;
        }
    }
}
