/*
 * Static mesh tag collider that adds no fast-access fields of its own. It only relays level-tagged
 * fast value requests and token lookups to TagComponent.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    
    [Component("Physics/Colliders/Tag Static Mesh", false)]
    public class TagStaticMeshCollider : TagComponent, IFastAccess
    {
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
              base.SetFastValueInternal(token, level - 1, value);
            }
        }
        
        object IFastAccess.GetFastValue(int token, int level)
        {
            // Level zero means this class, which holds no fast values, so null is returned. Other
            // levels go to the base with one level removed.
            if(level != 0)
            {
              return base.GetFastValueInternal(token, level - 1);
            }
            
            return default(object);
        }
        
        private static Dictionary<FastTokenKey, int> tokenMap;
        
        /// <summary>
        /// Synchronized keeps the lazy dictionary creation and the lookup from running on two
        /// threads at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if(tokenMap == null)
                tokenMap = new Dictionary<FastTokenKey, int>(0);

            int ret;
            if(!tokenMap.TryGetValue(fastTokenKey, out ret))
                ret = TagComponent.GetFastToken(fastTokenKey, level + 1);
            else
                ret |= (level << 24);

            return ret;
        }
    }
}
