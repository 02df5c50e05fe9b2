/*
 * Keeps a set that reports each item actually added or removed through ItemAdded and ItemRemoved,
 * and wraps public mutations in Changing and Changed events. Public methods call OnChanging, then
 * the private AddItem or RemoveItem for each affected item, then OnChanged; only those two private
 * methods touch the inner set and raise per-item events, and only when membership changes. While
 * Changing or Changed has subscribers, most mutations first check whether they would change
 * anything, so those events are not raised for calls that change nothing. All events carry the
 * sender chosen at construction.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Collections
{
public class ObservableHashSet<T> : ISet<T>
{
    /// <summary>
    /// Passed as sender to every event; it is this instance unless another object was given.
    /// </summary>
    private object sender;
    /// <summary>
    /// True while Changing or Changed may have subscribers; it gates both the no-change prechecks
    /// and the raising of those two events.
    /// </summary>
    private bool raiseChange;

    private EventHandler  changingEvent;
    private EventHandler changedEvent;


    private HashSet<T> set;

    public event ItemEventHandler<T> ItemAdded;
    public event ItemEventHandler<T> ItemRemoved;
    public event EventHandler Changing
    {
        add
        {
            changingEvent += value;
            raiseChange = true;
        }
        remove
        {
            changingEvent -= value;
            // Recomputed on removal so that the prechecks stop once both handler lists are empty.
            raiseChange = (changingEvent != null || changedEvent != null);
        }
    }

    public event EventHandler Changed
    {
        add
        {
            changedEvent += value;
            raiseChange = true;
        }
        remove
        {
            changedEvent -= value;
            raiseChange = (changingEvent != null || changedEvent != null);
        }
    }


    public ObservableHashSet()
    {
        sender = this;
        set = new HashSet<T>();
    }

    public ObservableHashSet(object sender)
    {
        this.sender = sender ?? this;
        set = new HashSet<T>();
    }

    public void ReplaceWith(T item)
    {
        ReplaceWith (new []{ item });
    }

    public void ReplaceWith(IEnumerable<T> items)
    {
        // With listeners, this runs only when the contents differ. Example: set {1,2} and items
        // {2,3} removes 1 and adds 3; items {2,1} leaves the set untouched and raises nothing.
        if (!raiseChange || this.set.Any(s => !items.Contains(s)) || items.Any(o => !this.set.Contains(o)))
        {
            this.OnChanging();
            // ToArray takes a snapshot, because removing from the set while enumerating it would
            // invalidate the enumerator.
            foreach (var current in this.set.Where(s => !items.Contains(s)).ToArray())
            {
                this.RemoveItem(current);
            }
            foreach (var current2 in items.Where((T i) => !this.set.Contains(i)).ToArray())
            {
                this.AddItem(current2);
            }
            this.OnChanged();
        }
    }

    public bool Add(T item)
    {
        // Without listeners the precheck is skipped, since OnChanging and OnChanged do nothing
        // then; AddItem still returns false for an item already present.
        if (!raiseChange || !set.Contains(item))
        {
            OnChanging();
            bool result = AddItem(item);
            OnChanged();
            return result;
        }
        return false;

    }

    public void ExceptWith(IEnumerable<T> other)
    {
        if(!raiseChange || this.set.Any((T s) => other.Contains(s)))
        {
            this.OnChanging();
            foreach (var current in other.ToArray())
            {
                // Items of other that are not in the set reach RemoveItem, which ignores them
                // without raising events.
                this.RemoveItem(current);
            }
            this.OnChanged();
        }
    }

    public void IntersectWith(IEnumerable<T> other)
    {
        // If the set is already a subset of other, nothing would be removed.
        if ((!raiseChange) || !set.IsSubsetOf(other))
        {
            OnChanging();
            foreach (T current in set.Where((T i) => !other.Contains(i)).ToArray())
            {
                RemoveItem(current);
            }
            OnChanged();
        }
    }
    public bool IsProperSubsetOf(IEnumerable<T> other)
    {
        return set.IsProperSubsetOf(other);
    }

    public bool IsProperSupersetOf(IEnumerable<T> other)
    {
        // Duplicates in other are counted once, so {1,2} against {1,1} gives true because the set is
        // strictly larger.
        return IsSupersetOf(other) && Count > other.Distinct().Count();
    }

    public bool IsSubsetOf(IEnumerable<T> other)
    {
        // An empty set gives true for any other; other is searched once per member with
        // Enumerable.Contains.
        return set.All(i => other.Contains(i));
    }



    public bool IsSupersetOf(IEnumerable<T> other)
    {
        return other.All(i => Contains(i));
    }

    public bool Overlaps(IEnumerable<T> other)
    {
        return set.Any((T i) => other.Contains(i));
    }

    public bool SetEquals(IEnumerable<T> other)
    {
        // Duplicates in other are counted once, so {1} compared with {1,1} gives true.
        return IsSubsetOf(other) && Count == other.Distinct().Count();
    }

    public void SymmetricExceptWith(IEnumerable<T> other)
    {
        // Distinct makes each value toggle once: for set {1} and other {1,1,2}, 1 is removed and 2
        // added, giving {2}, whereas toggling 1 twice would put it back.
        var items = other.Distinct().ToArray();
        if (!raiseChange || items.Any())
        {
            this.OnChanging();
            foreach (var current in items)
            {
                if (!this.RemoveItem(current))
                    this.AddItem(current);
            }
            this.OnChanged();
        }
    }

    public void UnionWith(IEnumerable<T> other)
    {
        if ((!raiseChange) || other.Any((T o) => !set.Contains(o)))
        {
            this.OnChanging();
            foreach (var current in other)
            {
                // AddItem skips members already present, so only new items raise ItemAdded.
                this.AddItem(current);
            }
            this.OnChanged();
        }
    }

    #region ICollection implementation

    void ICollection<T>.Add (T item)
    {
        Add (item);
    }

    public void Clear ()
    {
        if (!raiseChange || this.set.Any())
        {
            this.OnChanging();
            // The snapshot lets each member be removed one by one, raising ItemRemoved for each,
            // without invalidating the set's enumerator.
            foreach (var current in this.set.ToArray())
            {
                this.RemoveItem(current);
            }
            this.OnChanged();
        }
    }

    public bool Contains (T item)
    {
        return set.Contains (item);
    }

    public void CopyTo (T[] array, int arrayIndex)
    {
        set.CopyTo (array, arrayIndex);
    }

    public int Count {
        get {
            return set.Count;
        }
    }

    bool ICollection<T>.IsReadOnly {
        get {
            return false;
        }
    }

    public bool Remove (T item)
    {
        if (!raiseChange || set.Contains(item))
        {
            OnChanging();
            bool result = RemoveItem(item);
            OnChanged();
            return result;
        }
        return false;
    }

    #endregion
    #region IEnumerable implementation

    IEnumerator<T> IEnumerable<T>.GetEnumerator ()
    {
        return set.GetEnumerator ();
    }

    #endregion
    #region IEnumerable implementation

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
    {
        return set.GetEnumerator ();
    }

    #endregion

    /************NOTIFICATIONS**************/
    /// <summary>
    /// Raises the ItemAdded event.
    /// </summary>
    protected virtual void OnItemAdded(T item)
    {
        if (ItemAdded != null)
            ItemAdded(this.sender, new ItemEventArgs<T>(item));
    }

    protected virtual void OnItemRemoved(T item)
    {
        if (ItemRemoved != null)
            ItemRemoved(this.sender, new ItemEventArgs<T>(item));
    }

    /// <summary>
    /// Raises the Changing event if any subscribers
    /// </summary>
    protected virtual void OnChanging()
    {
        // raiseChange stays true while only Changed has handlers, so the null check on
        // changingEvent is still needed.
        if (this.raiseChange && this.changingEvent != null)
            this.changingEvent(this.sender, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the Changed event if any subscribers
    /// </summary>
    protected virtual void OnChanged()
    {
        if (this.raiseChange && this.changedEvent != null)
            this.changedEvent(this.sender, EventArgs.Empty);
    }


    private bool RemoveItem(T item)
    {
        // Returns false without any event for an absent item, which lets SymmetricExceptWith tell
        // a removal from a miss.
        if (!set.Contains(item)) return false;

        set.Remove(item);
        OnItemRemoved(item);
        return true;

    }

    private bool AddItem(T item)
    {
        if (!set.Contains(item))
        {
            set.Add(item);
            OnItemAdded(item);
            return true;
        }
        return false;
    }
}

}
