/*
 * Keeps a JSON object of key/value pairs in memory, loaded from the save file named by FileName
 * when the component is constructed and written back by Save, which OnStop calls. Set, Get,
 * HasMember and Remove act on the in-memory object only, so nothing reaches disk until Save runs,
 * and Save does nothing while the component is disabled. The fast-access methods expose the data
 * object and the file name by token, forwarding other levels to the base component.
 */
using Ixtarex;
using Ixtarex.Aspects;
using Ixtarex.Engine;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(false)]
    [Component("Online Platform/Business/Local Storage", true)]
    public class LocalStorageComponent : Component, IFastAccess
    {
        /// <summary>
        /// Load leaves it non-null unless parsing throws; fast-access token 1 can replace it with
        /// any object, including null, which the null checks below guard against.
        /// </summary>
        private JObject mData;

        public LocalStorageComponent()
        {
            Load();
        }

        /// <summary>
        /// Fixed name, so every instance reads and writes the same save file.
        /// </summary>
        public string FileName { get { return "MyLocalStorage"; } }
        public void Set(string key, JToken value)
        {
            if (mData == null)
            {
                return;
            }

            // The indexer replaces the value of an existing key or adds a new one.
            mData[key] = value;
        }
        
        public T Get<T>(string key, T defaultValue = default(T))
        {
            var p = mData?.Property(key);
            if(p == null)
            {
                return defaultValue;
            }
            // ToObject<T> converts the stored token; a value that cannot convert to T throws
            // rather than returning the default.
            return p.Value.ToObject<T>();
        }
        
        public bool HasMember(string key)
        {
            if (mData == null)
            {
                return false;
            }

            // Linear scan of the properties by exact, case-sensitive name.
            return mData.Properties().Any(p => p.Name == key);
        }
        
        public bool Remove(string key) {
            if (mData == null)
            {
                return false;
            }

            return mData.Remove(key);
        }
        
        public bool Load()
        {
            if(!SaveStream.Exists(FileName))
            {
                mData = new JObject();
                return false;
            }

            string str = SaveStream.ReadAllText(FileName);
            // An empty file keeps any data loaded before, and gives an empty object otherwise.
            if(!string.IsNullOrEmpty(str))
            {
                // Replaces any previous data; malformed JSON makes JObject.Parse throw.
                mData = JObject.Parse(str);
            }
            else if (mData == null)
            {
                mData = new JObject();
            }
            // Returns false only when the file is missing, in which case the data starts as an
            // empty object.
            return mData != null;
        }
        
        public bool Save()
        {
            // A disabled component keeps its changes in memory only, including at the save OnStop
            // makes.
            if (!Enabled)
            {
                return false;
            }

            if (mData == null)
            {
                return false;
            }

            // Each Save serializes the whole object, not only the keys changed since the last
            // save.
            using (var saveStream = SaveStream.OpenWrite(FileName))
            {
                saveStream.Write(mData.ToString());
                return true;
            }
        }
        
        public override void OnStop()
        {
            base.OnStop();
            Save();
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
                mData = (JObject)value;
                break;
            case 2:
                // FileName has no setter, so token 2 is accepted and the value ignored.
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
                return mData;
            case 2:
                return FileName;
            default:
                throw new FastAccessException(token);
            }
        }
        
        #region fastaccess
        
        private static Dictionary<FastTokenKey, int> fastTokens = null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetLocalStorageFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null) 
            {
                fastTokens = new Dictionary<FastTokenKey, int>(2)
                {                                                                           // LocalStorageComponent
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalStorageComponent", "mData"), 1 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalStorageComponent", "FileName"), 2 }, 
                };
            }
            int token;
            if(!fastTokens.TryGetValue(fastTokenKey, out token))
            {
                return Component.GetComponentFastToken(fastTokenKey, level + 1);
            }
            else
            {
                token |= (level << 24);
            }
            return token;
        }
        #endregion
        
    }
}
