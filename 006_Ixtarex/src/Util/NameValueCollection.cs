/*
 * Stores several string values per key, kept in the order they were added; the single-key indexer
 * returns a key's first value and the key-plus-index indexer returns any position, both giving
 * null for an unknown key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    public class NameValueCollection
    {
        private Dictionary<string, List<string>> Parameters = new Dictionary<string, List<string>>();

        /// <summary>
        /// A null value never enters a list: on a known key it is dropped, and on a new key it
        /// still registers the key with an empty list, so Add("a", null) makes this["a"] return
        /// null.
        /// </summary>
        public void Add(string key, string val)
        {
            if (Parameters.ContainsKey(key))
            {
                if (val == null)
                    return;
                Parameters[key].Add(val);
            }
            else
            {
                List<string> lState;
                if (val != null)
                {
                    lState = new List<string>();
                    lState.Add(val);
                }
                else
                {
                    lState = new List<string>();
                }
                Parameters.Add(key, lState);
            }

        }
        public string this[string key]
        {
            get
            {
                if (Parameters.ContainsKey(key))
                    return Parameters[key].FirstOrDefault();
                return null;
            }
        }

        public string this[string key, int index]
        {
            get
            {
                if (Parameters.ContainsKey(key))
                {
                    List<string> lDatas = Parameters[key];
                    if (index < lDatas.Count)
                        return Parameters[key][index];
                }
                return null;
            }
        }
    }
}
