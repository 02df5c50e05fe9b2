/*
 * Declares a delegate over indexed list item arguments, and a comparer that holds a tracked item
 * and reports a last lower value.
 */
using System.Collections.Generic;

namespace Ixtarex.Collections
{
    public delegate void IndexedListItemDelegate<T>(IndexedListItemArgs<T> e);

    public interface ITrackingComparer<T> : IComparer<T>
    {
        void SetTrackedItem(T item);
        void ClearTrackedItem();
        T LastLower { get; }
        bool HasLower { get; }
    }
}
