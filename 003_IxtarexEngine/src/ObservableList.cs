using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Collections
{
	/// <summary>
	/// A list that tells its observer of each item before and after it is added or removed.
	/// </summary>
	public class ObservableList<T> : ObservableCollection<T>, IReadOnlyList<T>
	{
		readonly List<T> items = new List<T>();

		public ObservableList(ICollectionObserver<T> observer) : base(observer)
		{
		}

		public int Count { get { return items.Count; } }

		public T this[int index] { get { return items[index]; } }

		public int IndexOf(T item)
		{
			return items.IndexOf(item);
		}

		public void Add(T item)
		{
			Insert(items.Count, item);
		}

		public void Insert(int index, T item)
		{
			OnBeforeItemAdded(item, index);
			items.Insert(index, item);
			OnItemAdded(item, index);
		}

		public bool Remove(T item)
		{
			var index = items.IndexOf(item);
			if(index < 0)
				return false;
			OnBeforeItemRemoved(item, index);
			items.RemoveAt(index);
			OnItemRemoved(item, index);
			return true;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// A node of a tree that can be walked through its children.
	/// </summary>
	public interface ITraversable<T>
	{
		IEnumerable<T> Children { get; }
	}
}
