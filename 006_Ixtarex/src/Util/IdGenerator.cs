/*
 * Gives out sequential int ids by object identity, holding each object only through a weak
 * reference so the id does not keep it alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    public class IdGenerator
    {
        private List<KeyValuePair<WeakReference, int>> list = new List<KeyValuePair<WeakReference, int>>();
        private int currentId;

        public int GetId(object obj)
        {
            if (obj == null)
            {
                throw new InvalidOperationException("IdGenerator does not accept null references");
            }

            // Linear scan that compares targets by reference. Entries whose object was collected
            // have a null target and never match.
            var kvp = list.FirstOrDefault(x => x.Key?.Target == obj);

            if (kvp.Key != null)
            {
                return kvp.Value;
            }

            // Ids start at 1 and are not reused after Cleanup drops dead entries.
            var id = ++currentId;
            list.Add(new KeyValuePair<WeakReference, int>(new WeakReference(obj), id));

            return id;
        }

        public void Cleanup()
        {
            list.RemoveAll(x => !x.Key.IsAlive);
        }
    }
}
