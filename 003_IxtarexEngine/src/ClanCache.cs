/*
 * Keeps clans in memory with a time-to-live measured against the game's server time. ClanCache
 * holds single clans by id and drops an expired entry lazily when it is read. SearchClanCache
 * stores batches of search results, prunes expired entries before adding or sampling, and
 * remembers its last random sample so repeated calls within the expiration window return the same
 * list. Both raise CacheChanged whenever their dictionary changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public class ClanCache
    {
        public TimeSpan Expiration { get; set; } = TimeSpan.FromSeconds(300);
        public DateTime ServerTime => GameApplication.Instance.ServerTime;

        public event EventHandler CacheChanged;

        [SyncReliableAttribute(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        [Util.SerializeAttribute]
        Dictionary<string, ClanHolder> cache = new Dictionary<string, ClanHolder>();

        public ClanCache()
        {

        }

        public ClanCache(int expirationInSeconds)
        {
            Expiration = TimeSpan.FromSeconds(expirationInSeconds);
        }

        public Clan GetClan(string fedId)
        {
            if (cache.ContainsKey(fedId))
            {
                var item = cache[fedId];
                // Expiry is strict: with the default 300 s, an entry stamped at T is still served
                // at T+300 s and removed at T+301 s.
                if (ServerTime > item.Timestamp.Add(Expiration))
                {
                    cache.Remove(fedId);
                    CacheChanged?.Invoke(this, EventArgs.Empty);
                    return null;
                }
                return item.Clan;
            }
            else
                return null;
        }

        /// <summary>
        /// The whole holder is replaced, so an existing id gets a fresh holder rather than an
        /// updated one; clan.Id must be non-null because the dictionary rejects null keys.
        /// </summary>
        public void AddOrReplace(Clan clan)
        {
            var item = new ClanHolder {Clan = clan};
            if (cache.ContainsKey(clan.Id))
                cache[clan.Id] = item;
            else
                cache.Add(clan.Id, item);

            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class SearchClanCache
    {
        public TimeSpan Expiration { get; set; } = TimeSpan.FromSeconds(900);
        public DateTime ServerTime => GameApplication.Instance.ServerTime;

        public event EventHandler CacheChanged;

        DateTime lastCall = DateTime.MinValue;
        List<Clan> lastCallClans = new List<Clan>();

        [Util.SerializeAttribute]
        [SyncReliableAttribute(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        SortedDictionary<string, ClanHolder> cache = new SortedDictionary<string, ClanHolder>();

        public SearchClanCache() : base()
        {

        }

        public SearchClanCache(int expirationInSeconds)
        {
            Expiration = TimeSpan.FromSeconds(expirationInSeconds);
        }

        /// <summary>
        /// Pruning first keeps stale results from sitting beside new ones; CacheChanged fires once
        /// per call, even for an empty list.
        /// </summary>
        public void AddOrReplace(List<Clan> clans)
        {
            RemoveAllExpired();
            foreach (var clan in clans)
            {
                if (cache.ContainsKey(clan.Id))
                    cache[clan.Id] = new ClanHolder { Clan = clan };
                else
                    cache.Add(clan.Id, new ClanHolder{ Clan = clan });
            }
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }

        int RemoveAllExpired()
        {
            // Keys are copied into a list first because removing from a SortedDictionary while
            // enumerating its keys would throw.
            var expired = cache.Keys.Where(k => ServerTime > cache[k].Timestamp.Add(Expiration)).ToList();
            foreach (var key in expired)
                cache.Remove(key);
            return expired.Count;
        }

        public List<Clan> TakeRandom(int amount = 100, bool keepSameUntilExpires = true)
        {
            // The event is raised only when pruning actually removed an entry.
            if(RemoveAllExpired() > 0)
                CacheChanged?.Invoke(this, EventArgs.Empty);

            // lastCall starts at DateTime.MinValue, so the first call always draws a fresh sample;
            // later calls within Expiration return the same list, even if amount differs.
            if (keepSameUntilExpires && ServerTime < (lastCall.Add(Expiration)))
                return lastCallClans;

            // Asking for more than the cache holds yields null rather than a shorter list, and the
            // previous sample stays in place.
            if (amount > cache.Count)
                return null;

            lastCall = ServerTime;
            // Entries are shuffled before the requested amount is taken.
            var random = new Random();
            lastCallClans = cache.Values.OrderBy(x => random.Next()).Take(amount).Select(x => x.Clan).ToList();
            return lastCallClans;
        }
    }
}
