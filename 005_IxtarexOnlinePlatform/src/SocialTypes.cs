using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using System.Linq;
using System.IO;

namespace Ixtarex.OnlinePlatform
{
    public class SocialProfile
    {
        /// <summary>Returns the user credentials.</summary>
        [JsonProperty("credential")]
        public Credential Credential {	get; set;	}

        /// <summary>Contains one string returning the user nickname.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>List containing a collection of user-defined strings for each group the user is part of.</summary>
        [JsonProperty("groups", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Groups { get; set; } = new List<string>();
    }

    /// <summary>
    /// Instances are built through deserialization: the constructor is internal and every setter is
    /// private.
    /// </summary>
    public class SocialConnection
    {
        /// <summary>
        /// Contains user credentials.
        /// </summary>
        [JsonProperty("credential")]
        public Credential Credential { get; private set; }

        /// <summary>
        /// Contains one string returning the user nickname.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; private set; }

        /// <summary>
        /// Returns the user avatar.
        /// </summary>
        [JsonProperty("avatar")]
        public string Avatar { get; private set; }

        /// <summary>
        /// Returns true if the user is online.
        /// </summary>
        [JsonProperty("online")]
        public bool Online { get; private set; }

        /// <summary>
        /// Returns one string with the user's status.
        /// </summary>
        [JsonProperty("status_line")]
        public string StatusLine { get; private set; }

        /// <summary>
        /// Returns the user's game id as a string.
        /// </summary>
        [JsonProperty("game")]
        public string GameProductId { get; private set; }

        /// <summary>
        /// Returns the user's related credentials list.
        /// </summary>
        [JsonProperty("credentials")]
        public List<Credential> Credentials { get; private set; }

        private string mFedId;
        /// <summary>
        /// Returns the user's FedID as a string.
        /// </summary>
        [JsonProperty("fed_id")]
        public string FedId
        {
            get
            {
                return mFedId;
            }
            private set
            {
                // The prefix is added only once, so values that already carry it are kept as they
                // are. Null stays null.
                mFedId = value;
                // All fed ids have the "fed_id:" prefix
                if (mFedId != null)
                    if (!mFedId.StartsWith("fed_id:"))
                        mFedId = string.Format("fed_id:{0}", mFedId);
            }
        }

        /// <summary>
        /// Returns path to user's local facebook avatar. 
        /// This information is purely local, and it's not sent to server. 
        /// This is not initialized by Fed2, but it's there as a helper to Games as to always keep track of the current avatar for each connection.
        /// This is null by default.
        /// </summary>
        [JsonIgnore]
        public string CurrentAvatarPath { get; set; }



        string facebookAvatarUrl;
        /// <summary>
        /// Returns a string with the default avatar URI.
        /// </summary>
        public string FacebookAvatarUrl
        {
            get
            {
                // The URL is cached after the first successful build. When no facebook credential
                // exists, the field stays null and the lookup runs again on every read.
                if (facebookAvatarUrl != null)
                {
                    return facebookAvatarUrl;
                }
                // Credentials must be non-null here, or this line throws.
                var fbCredential = Credentials.FirstOrDefault(x => x.CredentialType == CredentialType.facebook);
                // FirstOrDefault returns default(Credential) when there is no facebook credential,
                // so its CredentialType is compared again here before the value is used.
                if (fbCredential.CredentialType == CredentialType.facebook)
                {
                    facebookAvatarUrl = string.Format("http://graph.facebook.com/{0}/picture", fbCredential.Username);
                }
                return facebookAvatarUrl;
            }
        }

        /// <summary>
        ///  Returns a string with the small sized facebook avatar URI (50x50)
        /// </summary>
        public string FacebookAvatarUrlSmall50x50
        {
            get
            {
                if (FacebookAvatarUrl == null)
                    return null;
                return string.Format("{0}?type=small", FacebookAvatarUrl);
            }
        }

        /// <summary>
        ///  Returns a string with the normal sized facebook avatar URI (100x100) 
        /// </summary>
        public string FacebookAvatarUrlNormal100x100
        {
            get
            {
                if (FacebookAvatarUrl == null)
                    return null;
                return string.Format("{0}?type=normal", FacebookAvatarUrl);
            }
        }

        /// <summary>
        ///  Returns a string with the large sized facebook avatar URI (200x200)
        /// </summary>
        public string FacebookAvatarUrlLarge200x200
        {
            get
            {
                if (FacebookAvatarUrl == null)
                    return null;
                return string.Format("{0}?type=large", FacebookAvatarUrl);
            }
        }

        /// <summary>
        ///  Returns local file name of a information file, used to save the current avatar, based on the avatar's Facebook id
        ///  contained in the connection object. The file name has a jpg extension since it's an image.
        /// </summary>
        public string FacebookAvatarLocalFileName
        {
            get
            {
                if (From != CredentialType.facebook)
                    return null;
                // This only runs when From is facebook. From can also come from the main
                // Credential alone, and then First throws if the Credentials list holds no
                // facebook entry.
                var id = (string)Credentials.First(x => x.CredentialType == CredentialType.facebook);

                // Characters that are invalid in file names become underscores, so the id can be
                // used as a local file name.
                id = id.Replace(Path.GetInvalidFileNameChars(), '_');
                id = string.Format("avatar_{0}.jpg", id);
                return id;
            }
        }

        /// <summary>
        /// Returns the SNS of origin of the avatar, if there is any.
        /// </summary>
        private CredentialType from;

        public CredentialType From
        {
            get
            {
                // The default enum value acts as "not yet computed", so a connection with no SNS
                // credential scans again on every read.
                if (from != default(CredentialType))
                    return from;

                // The main credential wins over the list. Otherwise the first SNS entry in
                // Credentials is used.
                if (Credential.IsSns)
                {
                    from = Credential.CredentialType;
                }
                else
                {
                    foreach (var credential in Credentials)
                    {
                        if (credential.IsSns)
                        {
                            from = credential.CredentialType;
                            break;
                        }
                    }
                }
                return from;
            }
        }

        internal SocialConnection() { }
    }

    /// <summary>
    /// Contains a reward of an event.
    /// </summary>
    public struct Reward
    {
        /// <summary>
        /// Contains the name of the item.
        /// </summary>
        public string Item { get; set; }
        /// <summary>
        /// Contains the quantity of the item.
        /// </summary>
        public int Quantity { get; set; }
    }

        public class SocialEvent
        {
            public SocialEvent(string roomObj): this(Json.LoadObject(roomObj))
            {
            }

            /// <summary>
            /// StartDate and EndDate default to DateTime.MinValue when no dates are given.
            /// </summary>
            public SocialEvent(string id = "", string name = "", DateTime start = new DateTime(), DateTime end = new DateTime())
            {
                Id = id;
                Name = name;
                StartDate = start;
                EndDate = end;
                Fields = new Dictionary<string, object>();
            }

            /// <summary>
            /// Input that is not a JSON object leaves an empty event: blank Id and Name, no Fields,
            /// and a null LeaderboardRewards.
            /// </summary>
            public SocialEvent(JToken eventObj)
            {
                Id = "";
                Name = "";
                Fields = new Dictionary<string, object>();

                var asObject = eventObj as JObject;
                if (asObject != null)
                    foreach (var prop in asObject.Properties())
                    {
                        switch (prop.Name)
                        {
                            case "id":
                                Id = prop.Value.ToString(); break;
                            case "name":
                                Name = prop.Value.ToString(); break;
                            case "start_date":
                                StartDate = DateTimeUtil.FromISO8601(prop.Value.ToString()); break;
                            case "end_date":
                                EndDate = DateTimeUtil.FromISO8601(prop.Value.ToString()); break;
                            case "tournament":
                                var tournamentObj = prop.Value as JObject;
                                if (tournamentObj == null)
                                    break;
                                // A tournament object without a "leaderboard" entry throws here.
                                LeaderboardId = (string)tournamentObj["leaderboard"]["name"];
                                LeaderboardSort = (string)tournamentObj["leaderboard"]["order"];
                                // Any type other than the two known strings maps to None. Those
                                // awards are then read as percentile rewards.
                                TournamentType =
                                    tournamentObj.Value<string>("type") == "award_by_rank"
                                        ? TournamentMethod.Rank
                                        : tournamentObj.Value<string>("type") == "award_by_percentile"
                                            ? TournamentMethod.Percentile
                                            : TournamentMethod.None;
                                LeaderboardRewards = new List<TournamentRewards>();
                                foreach (var awardsObj in tournamentObj.Value<JArray>("awards") ?? new JArray())
                                {
                                    var rewards =
                                        (awardsObj.Value<JArray>("gifts") ?? new JArray()).Select(
                                            x => new Reward {Item = x.Value<string>("name"), Quantity = x.Value<int>("value")})
                                            .ToList();
                                    // The list is re-sorted after every add, so it always stays
                                    // ordered by the lower rank bound or by percentile.
                                    if (TournamentType == TournamentMethod.Rank)
                                    {
                                        LeaderboardRewards.Add(new RankedRewards
                                        {
                                            Rewards = rewards,
                                            RankInterval = awardsObj["rank_interval"].Values<int>().ToArray()
                                        });
                                        LeaderboardRewards = LeaderboardRewards.OrderBy(x => ((RankedRewards) x).RankInterval[0])
                                            .ToList();
                                    }
                                    else
                                    {
                                        LeaderboardRewards.Add(new PercentileRewards
                                        {
                                            Rewards = rewards,
                                            Percentile = (float) awardsObj["percentile"]
                                        });
                                        LeaderboardRewards =
                                            LeaderboardRewards.OrderBy(x => ((PercentileRewards) x).Percentile).ToList();
                                    }
                                }
                                break;
                            case "_version":
                                // "_version" must hold an integer in invariant-culture form, or
                                // Convert throws.
                                Revision = Convert.ToInt32(prop.Value.ToString(), CultureInfo.InvariantCulture);
                                break;
                            default:
                                // Unrecognised properties are kept as their JSON text, not as
                                // typed values.
                                Fields[prop.Name] = prop.Value.ToString();
                                break;
                        }
                    }
            }
            
            public string Id { get; private set; }
            public string Name { get; private set; }
            public int Revision { get; private set; }
            public DateTime StartDate { get; private set; }
            public DateTime EndDate { get; private set; }
            public TournamentMethod TournamentType { get; private set; }
            /// <summary>
            /// Contains the leaderboard id if there is any or an empty string if there is none.
            /// </summary>
            public string LeaderboardId { get; private set; }
            /// <summary>
            /// Contains the leaderboard sort, this is a string of form {property}/{order}.
            /// eg. value/descending, rank/ascending
            /// </summary>
            public string LeaderboardSort { get; private set; }

            public List<TournamentRewards> LeaderboardRewards { get; private set; }
            public Dictionary<string, object> Fields { get; private set; }

            public enum TournamentMethod
            {
                None,
                Rank,
                Percentile

            }
            public class TournamentRewards
            {
                public List<Reward> Rewards { get; set; }
            }
            public class RankedRewards : TournamentRewards
            {
                public int[] RankInterval { get; set; }
            }
            public class PercentileRewards : TournamentRewards
            {
                public float Percentile { get; set; }
            }
        }

    /// <summary>
    /// Contains the type for a social request.
    /// </summary>
    public class RequestObjectType
    {
        /// <summary>
        /// Contains the request connection type as a string.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; private set; }
        private RequestObjectType() { }
        private RequestObjectType(string type)
        {
            Type = type;
        }

        /// <summary>
        /// Implicit operator from RequestObjectType to a string.
        /// </summary>
        public static implicit operator string(RequestObjectType requestObjectType)
        {
            // Converting a null instance to string throws.
            return requestObjectType.Type;
        }

        /// <summary>
        /// Implicit operator from string to a RequestObjectType.
        /// </summary>
        public static implicit operator RequestObjectType(string requestObjectType)
        {
            return new RequestObjectType(requestObjectType);
        }

        /// <summary>
        /// Convert the RequestObjectType to a string.
        /// </summary>
        public override string ToString()
        {
            return Type;
        }
        /// <summary>
        /// These are shared mutable static fields, not readonly fields, so reassigning one changes
        /// it for every caller.
        /// </summary>
        public static RequestObjectType ConnectionApproval = new RequestObjectType("connection_approval");
        public static RequestObjectType MembershipApproval = new RequestObjectType("membership_approval");
        public static RequestObjectType GroupInvitation = new RequestObjectType("group_invitation");
    }

    /// <summary>
    /// Contains the connection type that provoked the request.
    /// </summary>
    public class RequestObjectConnectionType
    {
        /// <summary>
        /// Contains the request connection type as a string.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; private set; }
        private RequestObjectConnectionType() { }
        private RequestObjectConnectionType(string type)
        {
            Type = type;
        }

        /// <summary>
        /// Implicit operator from RequestObjectConnectionType to a string.
        /// </summary>
        public static implicit operator string(RequestObjectConnectionType requestObjectConnectionType)
        {
            // Converting a null instance to string throws.
            return requestObjectConnectionType.Type;
        }

        /// <summary>
        /// Implicit operator from a string to a RequestObjectConnectionType.
        /// </summary>
        public static implicit operator RequestObjectConnectionType(string requestObjectConnectionType)
        {
            return new RequestObjectConnectionType(requestObjectConnectionType);
        }

        /// <summary>
        /// Convert the RequestObjectConnectionType to a string.
        /// </summary>
        public override string ToString()
        {
            return Type;
        }
        public static RequestObjectConnectionType Friend = new RequestObjectConnectionType("friend");
    }

    /// <summary>
    /// Contains a request data.
    /// </summary>
    public class SocialRequestObject
    {
        /// <summary>
        /// Returns the ID of the object request expressed as a full ULL.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; internal set; }

        /// <summary>
        /// Returns the date of the request.
        /// </summary>
        [JsonProperty("creation")]
        public DateTime Creation { get; internal set; }

        /// <summary>
        /// Returns the request type.
        /// </summary>
        [JsonProperty("type")]
        public RequestObjectType Type { get; internal set; }

        /// <summary>
        /// Returns a connection object with the SocialConnection of the requester who generated the request. 
        /// This is the user who requested approval for the connection or group membership.
        /// </summary>
        /// <remarks>
        /// Activate GetRequestsDataMode.ParticipantsData.
        /// </remarks>
        [JsonProperty("requester")]
        public SocialConnection Requester { get; internal set; }

        /// <summary>
        /// If “request_type”:”connection_approval”, this field holds the possible types of connections requiring confirmation. 
        /// Currently the only possible type returned here is “friend”.
        /// </summary>
        [JsonProperty("connection_type")]
        public RequestObjectConnectionType ConnectionType { get; internal set; }

        /// <summary>
        /// Returns a User object with the SocialConnection of the connector to whom the request was sent. 
        /// This is the user who has to accept the incoming connection request or group membership request.
        /// </summary>
        /// <remarks>
        /// Activate GetRequestsDataMode.ParticipantsData.
        /// </remarks>
        [JsonProperty("connector")]
        public SocialConnection Connector { get; internal set; }

        /// <summary>
        /// Returns a Group object with the Group information, if applicable. 
        /// This is the group that was requested to the recipient.
        /// </summary>
        /// <remarks>
        /// Activate GetRequestsDataMode.GroupData.
        /// </remarks>
        [JsonProperty("group")]
        public Clan Clan { get; internal set; }

        /// <summary>
        /// Returns a connection object with the SocialConnection of the participant, who wasn't the requester.
        /// </summary>
        /// <remarks>
        /// Deactivate GetRequestsDataMode.ParticipantsData.
        /// </remarks>
        [JsonProperty("recipient")]
        public SocialConnection Recipient { get; internal set; }

        internal SocialRequestObject() { }
    }

    /// <summary>
    /// Contains helper methods for Uri's
    /// </summary>
    public static class MoreUri
    {
        /// <summary>
        /// Helper method to escape a very large string.
        /// </summary>
        /// <param name="dataString">The string to escape.</param>
        /// <returns>Escaped string.</returns>
        public static string EscapeLongDataString(this string dataString)
        {
            // Inputs longer than this are escaped in chunks of 4096 characters and joined. For
            // example, a 10000-character string gives loops = 2: chunks at 0 and 4096 of 4096
            // characters each, then the remaining 1808 characters from 8192.
            int maxLength = 4096;
            if (dataString.Length > maxLength)
            {
                StringBuilder sb = new StringBuilder();
                int loops = dataString.Length / maxLength;
                // The loop runs loops + 1 times so the final partial chunk is included. When the
                // length is an exact multiple of 4096, the last pass takes Substring at the end of
                // the string and appends an empty escape.
                for (int i = 0; i <= loops; i++)
                {
                    if (i < loops)
                    {
                        sb.Append(Uri.EscapeDataString(dataString.Substring(maxLength * i, maxLength)));
                    }
                    else
                    {
                        sb.Append(Uri.EscapeDataString(dataString.Substring(maxLength * i)));
                    }
                }

                return sb.ToString();
            }
            else
            {
                // A null dataString never reaches this line, because the Length check above throws
                // first.
                return Uri.EscapeDataString(dataString);
            }
        }
    }
}
