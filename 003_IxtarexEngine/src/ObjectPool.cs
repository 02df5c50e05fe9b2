using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
	/// <summary>
	/// Objects made by a factory, handed out and given back for reuse. MinSize objects are kept
	/// made in advance; MaxSize bounds how many exist at once (-1 for no bound).
	/// </summary>
	public class ObjectPool<T> : IDisposable where T : class
	{
		readonly Func<T> create;
		readonly Action<T> destroy;
		readonly List<T> all = new List<T>();
		readonly Stack<T> free = new Stack<T>();
		int minSize;
		int totalTakeCount;
		int totalCreateCount;
		int peakUsedCount;
		int peakCount;

		/// <param name="destroy">Called for each object the pool lets go; without it, an
		/// IDisposable object is disposed when AutoDispose is set.</param>
		public ObjectPool(Func<T> create, Action<T> destroy = null)
		{
			this.create = create;
			this.destroy = destroy;
			AutoDispose = true;
			MaxSize = -1;
		}

		public bool AutoDispose { get; set; }

		public int MaxSize { get; set; }

		/// <summary>
		/// Raising it makes the missing objects at once.
		/// </summary>
		public int MinSize
		{
			get { return minSize; }
			set
			{
				lock(all)
				{
					minSize = value;
					Fill();
				}
			}
		}

		public IEnumerable<T> AllObjects { get { lock(all) return all.ToList(); } }

		/// <summary>
		/// How many more objects can be taken: the free ones and, up to MaxSize, those still to make.
		/// </summary>
		public int FreeCount { get { lock(all) return free.Count + (MaxSize == -1 ? 0 : Math.Max(0, MaxSize - all.Count)); } }

		public int UsedCount { get { lock(all) return all.Count - free.Count; } }

		/// <summary>
		/// A free object, or a new one; throws when MaxSize objects are all in use.
		/// </summary>
		public T TakeObject()
		{
			var item = TryTakeObject();
			if(item == null)
				throw new InvalidOperationException(string.Format("The pool has reached its maximum size of {0}.", MaxSize));
			return item;
		}

		/// <summary>
		/// A free object, or a new one; null when MaxSize objects are all in use.
		/// </summary>
		public T TryTakeObject()
		{
			lock(all)
			{
				T item;
				if(free.Count > 0)
					item = free.Pop();
				else if(MaxSize == -1 || all.Count < MaxSize)
					item = Create();
				else
					return null;
				totalTakeCount++;
				peakUsedCount = Math.Max(peakUsedCount, all.Count - free.Count);
				return item;
			}
		}

		/// <summary>
		/// Gives a taken object back; false for an object of another pool or one already free.
		/// </summary>
		public bool FreeObject(T item)
		{
			lock(all)
			{
				if(item == null || !all.Contains(item) || free.Contains(item))
					return false;
				free.Push(item);
				return true;
			}
		}

		/// <summary>
		/// Lets go of free objects beyond MinSize.
		/// </summary>
		public void Clean()
		{
			lock(all)
			{
				while(free.Count > 0 && all.Count > minSize)
					Destroy(free.Pop());
			}
		}

		/// <summary>
		/// Lets go of every object, taken or free, and makes MinSize new ones.
		/// </summary>
		public void Reset()
		{
			lock(all)
			{
				Clear();
				Fill();
			}
		}

		public void ResetUsage()
		{
			lock(all)
			{
				totalTakeCount = 0;
				totalCreateCount = 0;
				peakUsedCount = all.Count - free.Count;
				peakCount = all.Count;
			}
		}

		public ObjectPoolUsageInfo UsageInfo
		{
			get
			{
				lock(all)
				{
					return new ObjectPoolUsageInfo
					{
						TotalTakeCount = totalTakeCount,
						TotalCreateCount = totalCreateCount,
						RecyclingEfficiency = totalTakeCount == 0 ? 1f : 1f - (float)Math.Min(totalCreateCount, totalTakeCount) / totalTakeCount,
						MemoryEfficiency = peakCount == 0 ? 1f : (float)peakUsedCount / peakCount,
					};
				}
			}
		}

		public void Dispose()
		{
			lock(all)
				Clear();
		}

		void Fill()
		{
			while(all.Count < minSize && (MaxSize == -1 || all.Count < MaxSize))
				free.Push(Create());
		}

		T Create()
		{
			var item = create();
			all.Add(item);
			peakCount = Math.Max(peakCount, all.Count);
			totalCreateCount++;
			return item;
		}

		void Clear()
		{
			foreach(var item in all.ToList())
				Destroy(item);
			free.Clear();
		}

		void Destroy(T item)
		{
			all.Remove(item);
			if(destroy != null)
				destroy(item);
			else if(AutoDispose)
				(item as IDisposable)?.Dispose();
		}
	}

	/// <summary>
	/// How well a pool served its takes: the share of takes answered by reuse, the most objects
	/// in use at once over the most that existed, and the counts behind them.
	/// </summary>
	public struct ObjectPoolUsageInfo
	{
		public float RecyclingEfficiency;
		public float MemoryEfficiency;
		public int TotalTakeCount;
		public int TotalCreateCount;
	}
}
