/*
 * Holds values of any type under string keys in a dictionary that lives only in memory with the
 * component, with typed get, set and remove helpers and fast-access reads and writes of the whole
 * dictionary by token.
 */
using System;
using Ixtarex.Aspects;
using Ixtarex.Engine;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    [Component("Online Platform/Temporary Cache", false)]
    public class TemporaryCacheComponent : Component, IFastAccess
    {
        private Dictionary<String, object> dataMap = new Dictionary<String, object>();

        public T GetData<T>(string key, T defaultValue = default(T))
        {
            // A missing key returns defaultValue; a null key makes the dictionary throw
            // ArgumentNullException.
            if (dataMap.ContainsKey(key))
            {
                // The cast is not a conversion: an int stored and read back as long throws
                // InvalidCastException.
                return (T)dataMap[key];
            }

            return defaultValue;
        }

        public void SetData<T>(string key, T data)
        {
            // Overwrites any value already under the key, whatever its type.
            dataMap[key] = data;
        }

        public void RemoveData(string key)
        {
            // Removing a key that is absent does nothing.
            dataMap.Remove(key);
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
                base.SetFastValueAtLevel(token, level - 1, value);
                return;
            }
            switch (token)
            {
            case 1:
                // Replaces the dictionary itself, so a reference to the old one no longer sees
                // later changes to the cache.
                dataMap = (Dictionary<String, object>)value;
                break;
            default:
                throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if(level != 0)
            {
                return base.GetFastValueAtLevel(token, level - 1);
            }
            switch (token)
            {
            case 1:
                return dataMap;
            default:
                throw new FastAccessException(token);
            }
        }
        
        #region fastaccess
        
        private static Dictionary<FastTokenKey, int> fastTokens = null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetTemporaryCacheFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null) 
            {
                fastTokens = new Dictionary<FastTokenKey, int>(1)
                {                                                                           // TemporaryCacheComponent
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TemporaryCacheComponent", "dataMap"), 1 }, 
                };
            }
            int token;
            if(!fastTokens.TryGetValue(fastTokenKey, out token))
            {
                return Component.GetComponentFastToken(fastTokenKey, level + 1);
            }
            else
            {
                // Token 1 at level 2 becomes 1 | (2 << 24) = 33554433.
                token |= (level << 24);
            }
            return token;
        }
        #endregion
        
    }
}
