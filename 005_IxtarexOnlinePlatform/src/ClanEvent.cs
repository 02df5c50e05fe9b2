/*
 * Holds one event's scores per Credential, together with an id and a start and end time.
 * Dictionary-style methods wrap the private scores map, the indexer reads a missing credential as
 * 0, and enumeration yields each credential and score pair in the map's order.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using Ixtarex.Util;
using Newtonsoft.Json;

#endregion

namespace Ixtarex.OnlinePlatform
{
    public class ClanEvent : IEnumerable<KeyValuePair<Credential, int>>
    {
        [JsonProperty(PropertyName = "EventId")]
        public string EventId { get; internal set; }

        [JsonProperty(PropertyName = "StartDate")]
        public DateTimeOffset StartDate { get; set; }

        [JsonProperty(PropertyName = "EndDate")]
        public DateTimeOffset EndDate { get; set; }

        [Serialize]
        private Dictionary<Credential, int> scores { get; set; } = new Dictionary<Credential, int>();

        /// <summary>
        /// Leaves EventId null and both dates at their default value.
        /// </summary>
        internal ClanEvent() { }

        /// <summary>
        /// Each DateTime converts implicitly to DateTimeOffset: a UTC value gets a zero offset, and
        /// a local or unspecified one gets the local offset.
        /// </summary>
        public ClanEvent(string eventId, DateTime startDate, DateTime endDate)
        {
            EventId = eventId;
            StartDate = startDate;
            EndDate = endDate;
        }

        /// <summary>
        /// Reading an unknown credential returns 0 without adding it, while writing adds or
        /// replaces.
        /// </summary>
        public int this[Credential cred]
        {
            get
            {
                int val = 0;
                TryGetValue(cred, out val);
                return val;
            }
            set
            {
                AddOrReplace(cred, value);
            }
        }

        public void Add(Credential key, int value)
        {
            // Throws on a duplicate credential, as Dictionary.Add does; AddOrReplace overwrites
            // instead.
            scores.Add(key, value);
        }

        public void AddOrReplace(Credential key, int value)
        {
            if (scores.ContainsKey(key))
            {
                scores[key] = value;
                return;
            }

            scores.Add(key, value);
        }

        /// <summary>
        /// For example, a new credential with inc 5 starts at 5, and a second call with inc 3 makes
        /// it 8; a negative inc lowers the score.
        /// </summary>
        public void AddOrIncrement(Credential key, int inc)
        {
            if (scores.ContainsKey(key))
            {
                scores[key] += inc;
                return;
            }

            scores.Add(key, inc);
        }

        public bool ContainsKey(Credential key)
        {
            return scores.ContainsKey(key);
        }

        public bool Remove(Credential key)
        {
            return scores.Remove(key);
        }

        public bool TryGetValue(Credential key, out int value)
        {
            return scores.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Both enumerators walk scores directly, so changing scores during a foreach throws.
            foreach (var pair in scores)
                yield return pair;
        }

        IEnumerator<KeyValuePair<Credential, int>> IEnumerable<KeyValuePair<Credential, int>>.GetEnumerator()
        {
            foreach (var pair in scores)
                yield return pair;
        }

    }
}
