/*
 * Exposes a loaded CRM section as a parsed, read-only snapshot. GetReader wraps the section's
 * ConfigString in a Data object. The JsonConfigStr setter on Data parses the JSON and runs one
 * deserializer per top-level section, each filling its own property. Each GetReader call produces
 * a fresh Data, and two snapshots compare equal exactly when their JSON strings are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    public class StandardCrm : CrmSection
    {
        public StandardCrm() : base(null, null) { }
        public StandardCrm(Crm conf) : base(conf, null) { }

        public Data GetReader()
        {
            // Returns null until the section reports IsLoaded, so callers must check the result
            // before reading from it.
            return IsLoaded ? new Data(ConfigString) : null;
        }

        public class Data : IEquatable<Data>
        {
            private string jsonConfigStr;
            public string JsonConfigStr
            {
                get { return jsonConfigStr; }
                // Parsing runs only when the value changes and is non-null. A null string, or the
                // parameterless constructor, leaves every property at its default, so
                // PointCutActions and FatigueGroups are then null rather than empty.
                private set
                {
                    if (jsonConfigStr != value)
                    {
                        jsonConfigStr = value;
                        if (jsonConfigStr != null)
                            Deserialize(Json.LoadObject(jsonConfigStr));
                    }
                }
            }

            private void DeserializeExpiry(JObject jsonConfig)
            {
                var token = jsonConfig["expiry"];
                // An absent key or explicit JSON null keeps Expiry at default(DateTime); otherwise
                // the value is read with the UTC format option.
                if (token != null && token.Type != JTokenType.Null)
                    Expiry = jsonConfig.SafeGetDateTime("expiry", Util.JTokenExtentions.DateTimeFormat.UTC);
            }

            private void DeserializeAdsParameters(JObject jsonConfig)
            {
                var ad = jsonConfig["ads"] as JObject;
                if (ad != null)
                {
                    // Both maps are kept as raw JSON text rather than parsed; without an 'ads'
                    // object both stay null.
                    PriorityOrderMap = ad["priority_map"] != null? ad["priority_map"].ToString(): null;
                    PlacementIdsMap = ad["placement_ids"] !=null? ad["placement_ids"].ToString(): null;
                }
            }

            private void DeserializeGameParameters(JObject jsonConfig)
            {
                var game = jsonConfig["game"] as JObject;
                if (game != null)
                {
                    // The popup flag stays false when the key or its 'enabled' field is missing;
                    // the whole 'game' object is still kept in RawGameParameters.
                    var jLimitationPopup = game["13yolimitationpopup"];
                    if(jLimitationPopup != null)
                        HasLimitationPopup = jLimitationPopup.SafeGetBool("enabled", false);

                    RawGameParameters = game;
                }
            }

            private void DeserializePointcutActions(JObject jsonConfig)
            {
                PointCutActions = new List<PointCutAction>();
                if (jsonConfig["pointcut_actions"] != null)
                {
                    // OfType skips non-object entries instead of failing, but each PointCutAction
                    // still requires its own 'pointcuts' and 'limit' arrays.
                    foreach (JObject jsonAction in jsonConfig["pointcut_actions"].OfType<JObject>())
                    {
                        PointCutActions.Add(new PointCutAction(jsonAction));
                    }
                }
            }

            private void DeserializeOfflineStore(JObject jsonConfig)
            {
                if (jsonConfig["offline_store"] != null)
                {
                    OfflineStore = new OfflineStoreData(jsonConfig["offline_store"]);
                }
            }

            private void DeserializeTLEs(JObject jsonConfig)
            {
                // A missing 'advertisement' or 'participation' list becomes an empty list, so both
                // lists are non-null whenever TimeLimitedEvents is set; e.g. advertisement
                // [{"id":"e1"},{"id":"e2"}] gives ["e1","e2"].
                if (jsonConfig["groupware"] != null && jsonConfig["groupware"]["events"] != null)
                {
                    var events = jsonConfig["groupware"]["events"];
                    var adv = events["advertisement"];
                    var par = events["participation"];
                    TimeLimitedEvents = new TimeLimitedEventsInfo()
                    {
                        Advertisement = adv?.Select(x => x.Value<string>("id")).ToList() ?? new List<string>(),
                        Participation = par?.Select(x => x.Value<string>("id")).ToList() ?? new List<string>()
                    };
                }
            }

            private void DeserializeTags(JObject jsonConfig)
            {
                var tags = jsonConfig["tags"];
                // Tags is null, not an empty array, when the key is missing; each element is
                // stored as its ToString text.
                Tags = tags?.Select(x => x.ToString()).ToArray();
            }

            private void DeserializeIap(JObject jsonConfig)
            {
                if (jsonConfig["iap"] != null)
                    IapStore = new IapStoreData(jsonConfig["iap"]);
            }

            private void DeserializeNewsFeed(JObject jsonConfig)
            {
                if (jsonConfig["newsfeeds"] != null)
                    NewsFeed = new NewsFeedData(jsonConfig["newsfeeds"]);
            }

            private void DeserializeFatigueGroups(JObject jsonConfig)
            {
                // Groups are keyed by 'name', so a later group with the same name replaces an
                // earlier one; each group needs both a 'limit' list and a 'name', or the loop
                // throws.
                FatigueGroups = new Dictionary<string, IEnumerable<PointCutLimit>>();
                if (jsonConfig["fatigue_groups"] != null)
                {
                    foreach (var jFatigue in jsonConfig["fatigue_groups"])
                    {
                        List<PointCutLimit> limits = new List<PointCutLimit>();
                        var jLimits = jFatigue["limit"];
                        foreach (var jLimit in jLimits)
                        {
                            limits.Add(new PointCutLimit(jLimit as JObject));
                        }
                        var name = jFatigue["name"].ToString();
                        FatigueGroups[name] = limits;
                    }
                }
            }

            private void Deserialize(JObject jsonConfig)
            {
                // The steps share no state, but an exception in any of them propagates out of the
                // Data constructor, so one malformed section aborts the whole snapshot.
                DeserializeExpiry(jsonConfig);
                DeserializePointcutActions(jsonConfig);
                DeserializeOfflineStore(jsonConfig);
                DeserializeTLEs(jsonConfig);
                DeserializeTags(jsonConfig);
                DeserializeIap(jsonConfig);
                DeserializeNewsFeed(jsonConfig);
                DeserializeAdsParameters(jsonConfig);
                DeserializeGameParameters(jsonConfig);
                DeserializeFatigueGroups(jsonConfig);
            }

            public bool Equals(Data other)
            {
                // Compares raw strings, so JSON that differs only in whitespace or key order
                // counts as different; a null other equals a Data whose string is also null.
                return String.Equals(JsonConfigStr, other?.JsonConfigStr);
            }

            public Data() { }

            public Data(string config)
            {
                JsonConfigStr = config;
            }

            public DateTime Expiry { get; private set; }
            public List<PointCutAction> PointCutActions { get; private set; }
            public OfflineStoreData OfflineStore { get; private set; }
            public TimeLimitedEventsInfo TimeLimitedEvents { get; private set; }
            public IapStoreData IapStore { get; private set; }
            public NewsFeedData NewsFeed { get; private set; }
            /// <summary>
            /// Unlike the other properties, this one has a public setter, so callers can replace
            /// the parsed groups after construction.
            /// </summary>
            public IDictionary<string, IEnumerable<PointCutLimit>> FatigueGroups { get; set; }
            public string PlacementIdsMap { get; private set; }
            public string PriorityOrderMap { get; private set; }
            public bool HasLimitationPopup { get; private set; }
            public JObject RawGameParameters { get; private set; }
            public string[] Tags { get; private set; }
        }

        public class TimeLimitedEventsInfo
        {
            public List<string> Participation { get; set; }
            public List<string> Advertisement { get; set; }
        }
    }
}
