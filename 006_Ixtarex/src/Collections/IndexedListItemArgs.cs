using System;

namespace Ixtarex.Collections
{
    /// <summary>
    /// An item of an indexed list and its position.
    /// </summary>
    public class IndexedListItemArgs<T> : EventArgs
    {
        public IndexedListItemArgs(T item, int index)
        {
            Item = item;
            Index = index;
        }

        public T Item { get; private set; }
        public int Index { get; private set; }
    }
}
