/*
 * Holds a JSON object of player data, exposing it as text, as a JObject, and through a PlayerName
 * accessor. SnapshotSection is a profile section named after the game's profile selector; it
 * starts empty and wraps its JSON in a new Snapshot on request.
 */
using System;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using Ixtarex.OnlinePlatform;
using Ixtarex.Engine;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    public class Snapshot
    {
        [TemplateIgnore(false)]
        public string JsonStr
        {
            get
            {
                // Serializes the current JObject each time, so edits made through Data or
                // PlayerName appear here.
                return Data.ToString();
            }
            private set
            {
                Data = Json.LoadObject(value);
            }
        }

        [TemplateIgnore(true)]
        [SerializeIgnore]
        public JObject Data
        {
            get;
            private set;
        }

        [TemplateIgnore(true)]
        public string PlayerName
        {
            get
            {
                // Returns null when the key is absent, instead of throwing.
                return Data["PlayerName"]?.ToString();
            }
            set
            {
                Data["PlayerName"] = value;
            }
        }

        /// <summary>
        /// Starts from an empty JObject so that PlayerName can be set straight away, as
        /// WithPlayerName does.
        /// </summary>
        private Snapshot()
        {
            Data = new JObject();
        }

        public Snapshot(string jsonData) : this(Json.LoadObject(jsonData))
        {
        }

        public Snapshot(JObject data)
        {
            Data = data;
        }

        public static Snapshot WithPlayerName(string playerName)
        {
            return new Snapshot()
            {
                PlayerName = playerName
            };            
        }
    }
    
    public class SnapshotSection : ProfileSection
    {        
        public SnapshotSection(Profile profile)
            : base(profile, String.Format("{0}.snapshot", GameApplication.Instance.GameProfileSelector))
        {
            // reset profile string
            ProfileString = "{}";
        }

        public Snapshot GetSnapshot()
        {
            // Each call builds a fresh Snapshot from the section's current JsonProfile.
            return new Snapshot(JsonProfile);
        }        
    }
}
