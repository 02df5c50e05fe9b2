/*
 * Keeps a set of values as the keys of a ConcurrentDictionary whose bool values are never read, so
 * membership, add and remove are each a single dictionary call that several threads may make.
 * Enumeration goes over the dictionary's Keys.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Collections{

public class ConcurrentHashSet<T> : IEnumerable<T>
{
    /// <summary>
    /// Keys are the members; every stored value is true and only a key's presence is checked.
    /// </summary>
    ConcurrentDictionary<T,bool> dictionary;

    public ConcurrentHashSet ()
    {
        dictionary = new ConcurrentDictionary<T,bool> ();
    }

    public ConcurrentHashSet (IEnumerable<T> range)
    {
        // Duplicates in range are collapsed, as TryAdd would.
        dictionary = new ConcurrentDictionary<T, bool> (range.Distinct ().Select (r => new KeyValuePair<T,bool> (r, true)));
    }

    public bool Contains(T item)
    {
        bool dummy;
        return dictionary.TryGetValue (item, out dummy);
    }

    public bool TryAdd(T item)
    {
        return dictionary.TryAdd (item, true);
    }

    public bool TryRemove(T item)
    {
        bool dummy;
        return dictionary.TryRemove (item, out dummy);
    }

    public int Count { get { return dictionary.Count; } }

    public void Clear()
    {
        dictionary.Clear ();
    }

    #region IEnumerable implementation

    /// <summary>
    /// Both enumerators go over Keys, so callers see only the members and never the bool values.
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator ()
    {
        return dictionary.Keys.GetEnumerator ();
    }

    #endregion

    #region IEnumerable implementation

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
    {
        return dictionary.Keys.GetEnumerator ();
    }

    #endregion
}
}
