namespace Ixtarex.Collections{
/// <summary>Base for collections that report their changes to an observer.</summary>
///
/// <remarks>
/// Derived collections call the notification methods before and after items are added or removed;
/// each notification is forwarded to the observer, if one was given.
/// </remarks>
public class ObservableCollection<T>{

    /// <summary>The observer notified of changes to this collection.</summary>
    ICollectionObserver<T> observer;

    /// <summary>
    /// No observer, so every notification below does nothing.
    /// </summary>
    public ObservableCollection() {
    }
        
    public ObservableCollection(ICollectionObserver<T> observer){
        this.observer = observer;
    }

    /// <summary>Notifies the observer that an item was added.
    /// </summary>
    protected virtual void OnItemAdded(T item, int index)
    {
        if (this.observer != null)
            this.observer.OnItemAdded (this, item, index);
    }

    /// <summary>Notifies the observer that an item was removed.
    /// </summary>
    protected virtual void OnItemRemoved(T item, int index)
    {
        if (this.observer != null)
            this.observer.OnItemRemoved (this, item, index);
    }

    /// <summary>
    /// Notifies the observer that an item is about to be added; nothing is sent when no observer
    /// was given.
    /// </summary>
    protected virtual void OnBeforeItemAdded(T item, int index)
    {
        if (this.observer != null)
            this.observer.OnBeforeItemAdded (this, item, index);
    }

    /// <summary>Notifies the observer that an item is about to be removed.
    /// </summary>
    protected virtual void OnBeforeItemRemoved(T item, int index)
    {
        if (this.observer != null)
            this.observer.OnBeforeItemRemoved (this, item, index);
    }
}
}
