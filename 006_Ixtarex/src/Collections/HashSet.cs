/*
 * Extends the framework HashSet with object-typed add and remove for ISet, each casting to T and
 * calling the matching generic method.
 */
using System.Collections.Generic;

namespace Ixtarex.Collections{
public class HashSet<T> : System.Collections.Generic.HashSet<T>, ISet
{
    public HashSet () : base ()
    {

    }

    public HashSet (IEqualityComparer<T> comparer) : base(comparer)
    {
    }

    public HashSet (IEnumerable<T> collection) : base(collection)
    {
    }

    public HashSet (IEnumerable<T> collection, IEqualityComparer<T> comparer) : base (collection, comparer)
    {

    }

    /// <summary>
    /// Returns false when the item was absent; a value that cannot be cast to T throws
    /// InvalidCastException.
    /// </summary>
    public bool RemoveItem (object item)
    {
        return Remove ((T)item);
    }

    public bool AddItem (object item)
    {
        return Add ((T)item);
    }
}
}
