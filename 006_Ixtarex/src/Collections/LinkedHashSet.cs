/*
 * Keeps a set that remembers insertion order: a dictionary maps each item to its node in a linked
 * list. The dictionary answers membership and Count and finds nodes for removal, while the list
 * gives the order for enumeration and CopyTo, so every change must update both together.
 */
using System.Collections.Generic;

namespace Ixtarex.Collections{
public class LinkedHashSet<T> : ICollection<T>
{
    #region private fields
    private readonly Dictionary<T, LinkedListNode<T>> dictionary;
    private readonly LinkedList<T> list;
    #endregion

    #region public constructors
    public LinkedHashSet() : this(EqualityComparer<T>.Default)
    {
    }

    public LinkedHashSet(IEqualityComparer<T> comparer)
    {
        dictionary = new Dictionary<T, LinkedListNode<T>>(comparer);
        list = new LinkedList<T>();
    }
    #endregion

    #region ICollection<T> Members
    /// <summary>
    /// The explicit interface form discards the bool result of Add.
    /// </summary>
    void ICollection<T>.Add(T item)
    {
        Add(item);
    }

    public void Clear()
    {
        list.Clear();
        dictionary.Clear();
    }

    /// <summary>
    /// The stored node lets the list unlink it directly instead of searching by value.
    /// </summary>
    public bool Remove(T item)
    {
        LinkedListNode<T> node;
        if (!dictionary.TryGetValue(item, out node))
            return false;
        dictionary.Remove(item);
        list.Remove(node);
        return true;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
    #endregion

    #region public members
    public bool Contains(T item)
    {
        return dictionary.ContainsKey(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// A duplicate is rejected and keeps its first position; an item added again after removal goes
    /// to the end.
    /// </summary>
    public bool Add(T item)
    {
        if (dictionary.ContainsKey(item))
            return false;

        LinkedListNode<T> node = list.AddLast(item);
        dictionary.Add(item, node);
        return true;
    }

    #endregion

    #region properties

    public int Count
    {
        get { return dictionary.Count; }
    }

    public virtual bool IsReadOnly
    {
        get { return false; }
    }

    #endregion
}
}
