using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Collections
{
    public interface ICollectionObserver<T>
    {
        /// <summary>
        /// Called with the collection, the item and its index after each change; the Before calls
        /// come ahead of it.
        /// </summary>
        void OnItemAdded(ObservableCollection<T> sender, T item, int index);
        void OnItemRemoved(ObservableCollection<T> sender, T item, int index);
        void OnBeforeItemAdded(ObservableCollection<T> sender, T item, int index);
        void OnBeforeItemRemoved(ObservableCollection<T> sender, T item, int index);
    }

    /// <summary>
    /// Untyped add and remove, reporting success as a bool.
    /// </summary>
    public interface ISet
    {
        /// <summary>
        /// Removes an item from the list
        /// </summary>
        /// <param name="item">Item to remove</param>
        /// <returns>True if the removal was successful, false otherwise</returns>
        bool RemoveItem(object item);
        /// <summary>
        /// Adds an item to the list
        /// </summary>
        /// <param name="item">Item to add</param>
        /// <returns>True if add was successful, false otherwise</returns>
        bool AddItem(object item);
    }
}
