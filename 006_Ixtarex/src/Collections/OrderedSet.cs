using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Collections{
/// <summary>
/// A collection that maintains a sorted set of values.
///</summary>
///<remarks>
/// The default comparer compares elements using IComparable.CompareTo. <br />
/// The comparer must be defined for every value in the collection, and the <br />
/// memory used is proportional to the size of the collection. <br />
///</remarks>
public class OrderedSet<T> : IEnumerable<T>
{
    /// <summary>A list of all nodes indexed by value.</summary>
    private SortedSet<T> components;

    /// <summary>An ordered LinkedList containing all the elements.</summary>
    private LinkedList<T> list;

    /// <summary>Any active iterators will be stored here.</summary>
    private LinkedList<LinkedListNode<T>> nextNodes;
    private LinkedList<LinkedListNode<T>> previousNodes;

    /// <summary>Maps values to LinkedListNodes so a value can be quickly removed.</summary>
    private Dictionary<T, LinkedListNode<T>> componentNodes;
    /// <summary>
    /// Reports, during an insertion, the closest lower element it saw so Add can place the node in
    /// the linked list.
    /// </summary>
    private ITrackingComparer<T> comparer;

    /// <summary>
    /// Creates an empty OrderedSet using the default comparer.
    /// </summary>
    public OrderedSet() : this (Enumerable.Empty<T>(), TrackingComparer<T>.Default)
    {
    }

    /// <summary>
    /// Creates an OrderedSet using a custom comparison function.
    /// </summary>
    /// <param name="comparer">A custom comparer</param>
    public OrderedSet(IComparer<T> comparer) : this (Enumerable.Empty<T>(), new TrackingComparer<T> (comparer))
    {
    }

    /// <summary>
    /// Creates an OrderedSet using a custom comparison function.
    /// </summary>
    /// <param name="comparer">A custom comparer</param>
    public OrderedSet(ITrackingComparer<T> comparer) : this (Enumerable.Empty<T>(), new TrackingComparer<T> (comparer))
    {
    }

    /// <summary>
    /// Creates an OrderedSet wth an initial collection of values, using the default comparer.
    /// </summary>
    /// <param name="items">The initial collection to insert.</param>
    /// <param name="comparer">A custom comparer for T</param>
    public OrderedSet(IEnumerable<T> items, IComparer<T> comparer = null) : this(items, new TrackingComparer<T>(comparer)){
    }

    /// <summary>
    /// Creates an OrderedSet wth an initial collection of values, using the default comparer.
    /// </summary>
    /// <param name="items">The initial collection to insert.</param>
    /// <param name="comparer">A custom comparer for T</param>
    public OrderedSet(IEnumerable<T> items, ITrackingComparer<T> comparer = null)
    {
        this.comparer = comparer;

        nextNodes = new LinkedList<LinkedListNode<T>>();
        previousNodes = new LinkedList<LinkedListNode<T>> ();

        // The list is built from the sorted set, so it starts in sorted order without duplicates.
        components = new SortedSet<T>(items, comparer);
        list = new LinkedList<T>(components);
        componentNodes = OrderedSet<T>.EnumerateLinkedListNodes(list).ToDictionary(n => n.Value);
    }

    /// <summary>
    /// Adds a new element into the set.
    /// </summary>
    /// <param name="item">The new element to add.</param>
    public void Add(T item)
    {
        if (componentNodes.ContainsKey(item) || components.Contains(item))
            return;

        // Tracking must be on before SortedSet.Add so the comparisons it makes record the nearest
        // lower neighbour.
        comparer.SetTrackedItem (item);
        components.Add(item);
        var node = new LinkedListNode<T>(item);
        componentNodes.Add(item, node);
        // No lower element was compared, so the item is the smallest and goes first; a null
        // LastLower is handled the same way.
        if (!comparer.HasLower || comparer.LastLower == null) {
            list.AddFirst(node);
        } else {
            LinkedListNode<T> lastLower;
            // Falls back to the end if the lower element has no node.
            if (componentNodes.TryGetValue (comparer.LastLower, out lastLower))
                list.AddAfter (lastLower, node);
            else
                list.AddLast (node);
        }
            
        // Tracking is switched off so later lookups do not overwrite LastLower.
        comparer.ClearTrackedItem ();
    }

    /// <summary>Iterates over all the nodes of a LinkedList. Unlike the built in Enumerator, you can safely
    /// modify the values of the nodes while iterating.
    /// </summary>
    public static IEnumerable<LinkedListNode<S>> EnumerateLinkedListNodes<S>(LinkedList<S> linkedList)
    {
        // Next is read after yielding, so the caller may change the yielded node's Value but must
        // not remove that node.
        var node = linkedList.First;
        while (node != null)
        {
            yield return node;
            node = node.Next;
        }
    }

    /// <summary>
    /// Removes an element from the set.
    /// </summary>
    /// <param name="item">The element to remove.</param>
    public void Remove(T item)
    {
        LinkedListNode<T> node;
        if (!componentNodes.TryGetValue(item, out node))
            return;
        // Iterators are moved off the node before it is unlinked, otherwise they would keep a
        // detached node whose Next is null.
        MoveNextNodes(node);
        list.Remove(node);
        this.components.Remove(item);
        this.componentNodes.Remove(item);
    }

    /// <summary>
    /// Modify any iterators that point to an element about to be deleted to point to the following element.
    /// </summary>
    /// <param name="removeNode"></param>
    private void MoveNextNodes(LinkedListNode<T> removeNode)
    {
        foreach (var node in OrderedSet<T>.EnumerateLinkedListNodes(this.nextNodes))
        {
            // Reference comparison of nodes; only iterators standing exactly on the removed node
            // move.
            if (node.Value != null && node.Value == removeNode)
                node.Value = node.Value.Next;
        }
        foreach (var node in OrderedSet<T>.EnumerateLinkedListNodes(this.previousNodes))
        {
            if (node.Value != null && node.Value == removeNode)
                node.Value = node.Value.Previous;
        }
    }

    /// <summary>Register an iterator, so that we can update its value if we remove its node. Also
    /// creates an IEnumerable object.
    /// </summary>
    private IEnumerator<T> GetListEnumerator()
    {
        // The holder node stores the next element to yield, so removing the just-returned element
        // does not break iteration.
        var node = new LinkedListNode<LinkedListNode<T>>(list.First);
        this.nextNodes.AddLast(node);
        try
        {
            while (node.Value != null)
            {
                var value = node.Value.Value;
                // Advances before yielding so the stored position always points to an element not
                // yet returned.
                node.Value = node.Value.Next;
                yield return value;
            }
        }
        finally
        {
            // Runs when the enumerator is disposed or finishes, unregistering it; an undisposed
            // one stays registered.
            this.nextNodes.Remove(node);
        }
    }

    private IEnumerable<T> GetReverseListEnumerable()
    {
        var node = new LinkedListNode<LinkedListNode<T>>(list.Last);
        this.previousNodes.AddLast(node);
        try
        {
            while (node.Value != null)
            {
                var value = node.Value.Value;
                node.Value = node.Value.Previous;
                yield return value;
            }
        }
        finally
        {
            this.previousNodes.Remove(node);
        }
    }

    /// <summary>
    /// Gets the values in the set.
    /// </summary>
    public IEnumerable<T> Reverse() {
        return GetReverseListEnumerable();
    }

    /// <summary>
    /// Gets the number of elements in the collection.
    /// </summary>
    public int Count
    {
        get { return this.components.Count; }
    }

    /// <summary>
    /// Removes all elements from the set.
    /// </summary>
    public void Clear()
    {
        // Set any pending list nodes to null to act as a sentinel end-of-list
        foreach (var node in OrderedSet<T>.EnumerateLinkedListNodes (this.nextNodes)) {
            // Nulling pending positions ends those iterators at their next MoveNext instead of
            // walking cleared nodes.
            node.Value = null;
        }
        foreach (var node in OrderedSet<T>.EnumerateLinkedListNodes(this.previousNodes))
        {
            node.Value = null;
        }
        this.components.Clear();
        this.list.Clear();
        this.componentNodes.Clear();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return GetListEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetListEnumerator();
    }
}
}
