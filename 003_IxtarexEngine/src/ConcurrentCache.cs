using System;
using System.Collections.Concurrent;

namespace Ixtarex.Collections
{
	/// <summary>
	/// Values computed once per key and kept, null results included, until cleared.
	/// </summary>
	public class ConcurrentCache<TKey, TValue>
	{
		readonly ConcurrentDictionary<TKey, TValue> values = new ConcurrentDictionary<TKey, TValue>();
		readonly Func<TKey, TValue> factory;

		/// <param name="factory">Computes a missing value when Get is given none.</param>
		public ConcurrentCache(Func<TKey, TValue> factory)
		{
			this.factory = factory;
		}

		public TValue Get(TKey key, Func<TKey, TValue> factory = null)
		{
			return values.GetOrAdd(key, factory ?? this.factory);
		}

		public void Clear()
		{
			values.Clear();
		}
	}
}
