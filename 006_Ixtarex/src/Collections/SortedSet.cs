/*
 * Lets the framework's sorted set be used through ISet by object. AddItem and RemoveItem cast to
 * T, so an item of another type throws InvalidCastException.
 */
using System.Collections.Generic;

namespace Ixtarex.Collections{
public class SortedSet<T> : System.Collections.Generic.SortedSet<T>, ISet
{
    public SortedSet () : base ()
    {
    }

    public SortedSet (IEnumerable<T> collection, IComparer<T> comparer) : base(collection, comparer)
    {
    }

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
