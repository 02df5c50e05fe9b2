/*
 * Resolves a query string to a registered master key. An exact master-key match is returned
 * directly; otherwise earlier resolutions are read from a cache, and only then are all entries
 * scanned, each comparing by string equality or by regex. Hits are stored in a
 * DictionaryQueryCache that also indexes queries by the master key they resolved to, so removing a
 * master key evicts just those cached answers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
	public class NotificationKeySet
	{
		/// <summary>
		/// Filled only by Find after a successful scan, mapping each query key to the master key it
		/// resolved to.
		/// </summary>
		private DictionaryQueryCache<string, string> ResultCache = new DictionaryQueryCache<string, string>();

		/// <summary>
		/// Keyed by master key, so each master key holds exactly one entry.
		/// </summary>
		private Dictionary<string, IEntry> Entries = new Dictionary<string, IEntry>();

		/// <summary>
		/// A null regex stores an equality entry, otherwise the pattern decides matches;
		/// Dictionary.Add throws if the master key is already present.
		/// </summary>
		public void Add(string masterKey, string regex = null)
		{
			if (masterKey == null)
			{
				throw new ArgumentNullException("A KeySet cannot add a null key.");
			}
			lock (Entries)
			{
				if (regex == null)
				{
					Entries.Add(masterKey, new StringEntry(masterKey));
					return;
				}
				Entries.Add(masterKey, new RegexEntry(masterKey, regex));
			}
		}

		public void Remove(string masterKey)
		{
			if (ContainsMasterKey(masterKey))
			{
				lock (Entries)
				{
					Entries.Remove(masterKey);
					// Evicts every cached query that resolved to this key, so Find cannot return
					// the removed key from the cache.
					ResultCache.RemoveResultKey(masterKey);
				}
			}
		}

		public bool ContainsMasterKey(string masterKey)
		{
			return Entries.ContainsKey(masterKey);
		}

		public bool TryFind(string queryKey, out string masterKey)
		{
			// Find yields null when nothing matches, which becomes false here.
			string text = Find(queryKey);
			masterKey = text;
			return text != null;
		}

		public string Find(string queryKey)
		{
			if (queryKey == null)
			{
				throw new ArgumentNullException("A KeySet cannot find a null key.");
			}
			// A query equal to a master key short-circuits before the cache and the scan.
			if (Entries.ContainsKey(queryKey))
			{
				return queryKey;
			}
			string result = null;
			if (ResultCache.TryGetResult(queryKey, out result))
			{
				return result;
			}
			lock (Entries)
			{
				using (Dictionary<string, IEntry>.Enumerator enumerator = Entries.GetEnumerator())
				{
					// Stops at the first entry whose Compare is true; when several match, the
					// dictionary's enumeration order decides which is first.
					while (result == null && enumerator.MoveNext())
					{
						IEntry value = enumerator.Current.Value;
						if (value.Compare(queryKey))
						{
							result = value.Key;
						}
					}
				}
				if (result != null)
				{
					// Only hits are cached, so a miss is rescanned on every call.
					ResultCache.Add(queryKey, result);
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a pattern for the key followed by any number of underscore-led segments, e.g. key
		/// chat matches chat_room_1; since RegexEntry matches unanchored, it also matches chat
		/// inside a longer string.
		/// </summary>
		public static string MakeGenericKeyRegex(string key)
		{
			return string.Format("({0})(_[a-zA-Z0-9\\-_]+)*", key);
		}

		private class StringEntry : IEntry
		{
			public string Key { get; private set; }

			public StringEntry(string key)
			{
				if (key == null)
				{
					throw new ArgumentNullException("A KeySet string entry cannot have its key set to null.");
				}
				Key = key;
			}

			public virtual bool Compare(string value)
			{
				// Two-argument string.Compare is culture-sensitive; 0 means equal.
				return string.Compare(Key, value) == 0;
			}
		}

		private class RegexEntry : IEntry
		{
			public Regex Regex { get; private set; }

			public string Key { get; private set; }

			public RegexEntry(string key, string regex = null)
			{
				if (key == null)
				{
					throw new ArgumentNullException("A KeySet string entry cannot have its key set to null.");
				}
				Key = key;
				if (regex == null)
				{
					// Without an explicit pattern the key text itself is compiled as the regex.
					regex = key;
				}
				Regex = new Regex(regex);
			}

			public virtual bool Compare(string value)
			{
				if (value == null)
				{
					throw new ArgumentNullException("A KeySet cannot compare a null key.");
				}
				Match match = Regex.Match(value);
				// Any non-empty match anywhere in value counts; an empty match is rejected.
				return match.Success && match.Length > 0;
			}
		}

		private interface IEntry
		{
			string Key { get; }

			bool Compare(string value);
		}
	}
	public class DictionaryQueryCache<TQueryKey, TResultValue>
	{
		private object _lock = new object();

		private Dictionary<TQueryKey, TResultValue> Results = new Dictionary<TQueryKey, TResultValue>();

		private Dictionary<TResultValue, HashSet<TQueryKey>> ReverseLookup = new Dictionary<TResultValue, HashSet<TQueryKey>>();

		public bool TryGetResult(TQueryKey queryKey, out TResultValue result)
		{
			return Results.TryGetValue(queryKey, out result);
		}

		public TResultValue GetResult(TQueryKey queryKey)
		{
			if (!Results.TryGetValue(queryKey, out var value))
			{
				return default(TResultValue);
			}
			return value;
		}

		public void Add(TQueryKey queryKey, TResultValue resultKey)
		{
			lock (_lock)
			{
				if (queryKey == null || resultKey == null)
				{
					throw new ArgumentNullException();
				}
				// A query already cached keeps its first result and later Adds for it are ignored.
				if (!Results.ContainsKey(queryKey))
				{
					Results.Add(queryKey, resultKey);
					if (!ReverseLookup.ContainsKey(resultKey))
					{
						ReverseLookup.Add(resultKey, new HashSet<TQueryKey>());
					}
					ReverseLookup[resultKey].Add(queryKey);
				}
			}
		}

		public void RemoveResultKey(TResultValue resultKey)
		{
			lock (_lock)
			{
				if (ReverseLookup.ContainsKey(resultKey))
				{
					foreach (TQueryKey item in ReverseLookup[resultKey])
					{
						Results.Remove(item);
					}
					ReverseLookup.Remove(resultKey);
				}
			}
		}

		public void RemoveQueryKey(TQueryKey queryKey)
		{
			lock (_lock)
			{
				if (Results.ContainsKey(queryKey))
				{
					// The result's query set stays in ReverseLookup even when it becomes empty.
					ReverseLookup[Results[queryKey]].Remove(queryKey);
					Results.Remove(queryKey);
				}
			}
		}

		public void Clear()
		{
			lock (_lock)
			{
				Results.Clear();
				ReverseLookup.Clear();
			}
		}
	}
}
