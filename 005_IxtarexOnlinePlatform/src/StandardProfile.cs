using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using System.Net.Http.Headers;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// The standard profile is stored at the empty section path.
    /// </summary>
    public class StandardProfile : ProfileSection
    {
        protected override EntityTagHeaderValue Etag
        {
            // No entity tag is supplied, so saves are not made conditional on a version.
            get { return null; }
        }

        public StandardProfile(Profile profile) : base(profile, "")
        {
            ProfileString = "{}";
            // The second Field argument marks each entry read-only, so saves never write it back.
            includeFields = new List<Field>
            {
                new Field("credential", true),
                new Field("created", true),
                new Field("modified", true),
                new Field("datacenter", true),
                new Field("last_session", true),
                new Field("total_spent", true),
                new Field("total_transactions", true),
                new Field("last_purchase", true),
                new Field("devices", false),
                new Field("level", false),
                new Field("xp", false),
                new Field("total_playtime", false),
                new Field("country", false),
                new Field("language", false),
                new Field("birthdate", false),
                new Field("gender", false),
                new Field("location", false),
                new Field("clan", false),
                new Field("carrier", false),
                new Field("available_transports", false),
                new Field("current_client_id", false),
                new Field("current_device", false),
                new Field("current_device_id", false),
                new Field("banned_from", true)
            };
        }

        public override System.Threading.Tasks.Task Save(System.Threading.CancellationToken ct,
            [System.Runtime.CompilerServices.CallerFilePath]string file = "",
            [System.Runtime.CompilerServices.CallerMemberName]string member = "",
            [System.Runtime.CompilerServices.CallerLineNumber]int line = 0)
        {
            // The standard section is always saved with a merge, not a replace.
            return Save(StorageApi.Operation.Merge, ct, file, member, line);
        }

        /// <summary>
        /// Returns the creation date of the profile.
        /// </summary>
        public DateTime Created
        {
            get { return JsonProfile.SafeGetDateTime("created"); }
            set { JsonProfile["created"] = value.ToISO8601(); }
        }

        /// <summary>
        /// Returns the last modified date of the profile.
        /// </summary>
        public DateTime Modified
        {
            get { return JsonProfile.SafeGetDateTime("modified"); }
            set { JsonProfile["modified"] = value.ToISO8601(); }
        }

        /// <summary>
        /// Returns the last session date of the profile.
        /// </summary>
        public DateTime LastSession
        {
            get { return JsonProfile.SafeGetDateTime("last_session"); }
        }

        /// <summary>
        /// Returns the last purchase date of the profile.
        /// </summary>
        public DateTime LastPurchase
        {
            get { return JsonProfile.SafeGetDateTime("last_purchase"); }
        }

        /// <summary>
        /// Returns and sets the total playtime of the profile.
        /// </summary>
        public TimeSpan TotalPlaytime
        {
            get { return TimeSpan.FromSeconds(JsonProfile.SafeGetInt("total_playtime", 0)); }
            // TotalSeconds is a double. The getter reads the value back as an int, so fractional
            // seconds do not survive, and values past int range fall back to 0 or fail, depending
            // on SafeGetInt.
            set { JsonProfile["total_playtime"] = value.TotalSeconds; }
        }

        /// <summary>
        /// Returns and sets the birthdate of the profile.
        /// </summary>
        public DateTime? Birthdate
        {
            get
            {
                // A missing or empty birthdate gives null rather than a default date.
                if (!JsonProfile.GetValue("birthdate").IsNullOrEmpty())
                    return JsonProfile.SafeGetDateTime("birthdate");
                else
                    return null;
            }
            // Assigning null writes a JSON null, not a removal of the key.
            set { JsonProfile["birthdate"] = value.HasValue ? value.Value.ToISO8601() : null; }
        }

        /// <summary>
        /// Returns and sets the current data center.
        /// </summary>
        public string Datacenter
        {
            get { return JsonProfile.SafeGetString("datacenter", ""); }
            set { JsonProfile["datacenter"] = value; }
        }

        /// <summary>
        /// Returns and sets the profile credential.
        /// </summary>
        public Credential ProfileCredential
        {
            // A missing credential is built from an empty string.
            get { return new Credential(JsonProfile.SafeGetString("credential", "")); }
            set { JsonProfile["credential"] = value.ToString(); }
        }

        /// <summary>
        /// Returns and sets the total amount spent on real money currency (RMC).
        /// This property represents the total amount spent in cents (thus being an integer). 
        /// As such, the user's spendings are rounded to the nearest cent.
        /// </summary>
        public int TotalSpent
        {
            get { return JsonProfile.SafeGetInt("total_spent", 0); }
            set { JsonProfile["total_spent"] = value; }
        }

        /// <summary>
        /// Returns and sets the total number of purchase transactions.
        /// </summary>
        public int TotalTransactions
        {
            get { return JsonProfile.SafeGetInt("total_transactions", 0); }
            set { JsonProfile["total_transactions"] = value; }
        }

        /// <summary>
        /// Returns and sets the level of the profile.
        /// </summary>
        public int Level
        {
            get { return JsonProfile.SafeGetInt("level", 0); }
            set { JsonProfile["level"] = value; }
        }

        /// <summary>
        /// Returns and sets the xp of the profile.
        /// </summary>
        public int Xp
        {
            get { return JsonProfile.SafeGetInt("xp", 0); }
            set { JsonProfile["xp"] = value; }
        }

        /// <summary>
        /// Returns and sets the preferred language of the profile.
        /// </summary>
        public string Language
        {
            get { return JsonProfile.SafeGetString("language", ""); }
            set { JsonProfile["language"] = value; }
        }

        /// <summary>
        /// Returns and sets the current country or the profile.
        /// </summary>
        public string Country
        {
            get { return JsonProfile.SafeGetString("country", ""); }
            set { JsonProfile["country"] = value; }
        }

        /// <summary>
        /// Returns and sets the gender for the profile.
        /// </summary>
        public string Gender
        {
            get
            {
                var value = JsonProfile.SafeGetString("gender", "");
                // Only "male" and "female" are returned. A stored "declined" or any other value
                // reads back as null.
                if (value == "male" || value == "female")
                    return value;
                else
                    return null;
            }
            set
            {
                // Any other input, null included, is stored as "declined".
                if (value == "male" || value == "female")
                    JsonProfile["gender"] = value;
                else
                    JsonProfile["gender"] = "declined";
            }
        }

        /// <summary>
        /// Returns and sets the clan name of the profile.
        /// </summary>
        public string Clan
        {
            get { return JsonProfile.SafeGetString("clan", ""); }
            set { JsonProfile["clan"] = value; }
        }

        /// <summary>
        /// Returns and sets the carrier of the profile.
        /// </summary>
        public string Carrier
        {
            get { return JsonProfile.SafeGetString("carrier", ""); }
            set { JsonProfile["carrier"] = value; }
        }

        /// <summary>
        /// Returns all the transports in the available transports of the profile.
        /// </summary>
        public string[] AvailableTransports
        {
            get { return JsonProfile.SafeGetArray<string>("available_transports"); }
        }

        /// <summary>
        /// Adds a new transport to the transport list of the profile.
        /// </summary>
        /// <param name="transport">No public documentation is available for this argument.</param>
        public void AddTransport(string transport)
        {
            var transports = JsonProfile["available_transports"] as JArray;
            if (transports == null)
            {
                transports = new JArray();
                JsonProfile["available_transports"] = transports;
            }
            // Transports are compared by their string form, so duplicates are never added.
            if (!transports.Any(x => x.ToString() == transport))
            {
                transports.Add(transport);
            }
        }

        /// <summary>
        /// Returns the client id for the current profile.
        /// </summary>
        public string CurrentClientId
        {
            get { return JsonProfile.SafeGetString("current_client_id", ""); }
        }

        /// <summary>
        /// Returns the device id for the current profile.
        /// </summary>
        public string CurrentDeviceId
        {
            get { return JsonProfile.SafeGetString("current_device_id", ""); }
        }

        /// <summary>
        /// Returns a map with all the games that the current profile is banned from.
        /// </summary>
        public JObject BannedFrom
        {
            get
            {
                var obj = JsonProfile["banned_from"] as JObject;
                // This is null when "banned_from" is missing or is not an object. The returned
                // JObject is the live node, so edits to it change the profile.
                return obj;
            }
        }


        /// <summary>
        /// Contains all the info about a device
        /// </summary>
        public struct Device
        {
            internal Device(JToken token)
            {
                // A null token gives a device with all fields empty rather than null.
                if (token != null)
                {
                    Carrier = token.SafeGetString("carrier", "");
                    DownloadCode = token.SafeGetString("download_code", "");
                    Firmware = token.SafeGetString("firmware", "");
                    Id = token.SafeGetString("id", "");
                    Model = token.SafeGetString("model", "");
                }
                else
                {
                    Carrier = "";
                    DownloadCode = "";
                    Firmware = "";
                    Id = "";
                    Model = "";
                }
            }

            /// <summary>
            /// Returns the carrier of the device.
            /// </summary>
            public string Carrier { get; }

            /// <summary>
            /// Returns the download code of the device.
            /// </summary>
            public string DownloadCode { get; }

            /// <summary>
            /// Returns the firmware version of the device.
            /// </summary>
            public string Firmware { get; }

            /// <summary>
            /// Returns the id of the device.
            /// </summary>
            public string Id { get; }

            /// <summary>
            /// Returns the model of the device.
            /// </summary>
            public string Model { get; }
        }

        /// <summary>
        /// Returns the current device of the profile.
        /// </summary>
        public Device CurrentDevice
        {
            get
            {
                if (JsonProfile["current_device"] != null)
                {
                    return new Device(JsonProfile["current_device"]);
                }
                else
                {
                    return new Device(null);
                }
            }
        }

        /// <summary>
        /// Returns the info about all devices of the profile.
        /// </summary>
        public IEnumerable<Device> Devices
        {
            get
            {
                // A missing "devices" key gives an empty sequence.
                var devices = JsonProfile["devices"];
                if (devices == null)
                    yield break;
                foreach (var device in devices)
                {
                    yield return new Device(device);
                }
            }
        }
    }
}
