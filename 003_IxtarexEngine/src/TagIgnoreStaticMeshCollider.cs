/*
 * Static mesh tag collider that differs from its base only by setting the inherited Ignore flag on
 * construction. Its fast value and token members pass level-tagged requests along the class chain.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    
    [Component("Physics/Colliders/Tag Ignore Static Mesh", false)]
    public class TagIgnoreStaticMeshCollider : TagStaticMeshCollider, IFastAccess
    {
        public TagIgnoreStaticMeshCollider()
        {
            Ignore = true;
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            // Level zero names this class, which stores no fast values, so the write is dropped.
            // Higher levels go to the base with the level reduced by one.
            if(level != 0)
            {
              base.SetFastValueInternal(token, level - 1, value);
            }
        }
        
        object IFastAccess.GetFastValue(int token, int level)
        {
            if(level != 0)
            {
              return base.GetFastValueInternal(token, level - 1);
            }
            
            return default(object);
        }
        
        private static Dictionary<FastTokenKey, int> tokenMap;
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if(tokenMap == null)
                tokenMap = new Dictionary<FastTokenKey, int>(0);

            int ret;
            // A miss defers to the base lookup with level plus one. A hit packs the level into bit
            // 24 and up, for example stored 5 with level 2 gives 0x2000005.
            if(!tokenMap.TryGetValue(fastTokenKey, out ret))
                ret = TagStaticMeshCollider.GetFastToken(fastTokenKey, level + 1);
            else
                ret |= (level << 24);

            return ret;
        }
    }
}
