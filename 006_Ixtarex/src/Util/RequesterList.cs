/*
 * Tracks requesters of something as a set, and it counts as requested while any requester remains.
 * Requesting twice is recorded once, and a single Return releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    public class RequesterList<T>
    {
        public int Count { get { return hashSet.Count; } }
        public bool IsEmpty { get { return hashSet.Count == 0; } }
        public bool HasRequesters { get { return hashSet.Count > 0; } }

        public bool Contains( T item )
        {
            return hashSet.Contains( item );
        }
        public void Request( T requester )
        {
            hashSet.Add( requester );
        }
        public void Return( T requester )
        {
            // Returning a requester that is not in the set does nothing.
            hashSet.Remove( requester );
        }

        /// <summary>
        /// Distinct requesters, compared by the default equality comparer of T.
        /// </summary>
        HashSet<T> hashSet = new HashSet<T>();
    }
}
