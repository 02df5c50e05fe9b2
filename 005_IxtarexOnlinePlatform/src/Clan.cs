/*
 * Wraps one clan record from the online service. JSON fields fill the public properties, and each
 * web method sends a ClanApi request through Session, applies the JSON reply to this instance,
 * tops Members up page by page and raises Changed. GetAllMembers is the shared refill step: it
 * trusts MemberCount from the latest reply and sorts by the rank type held in ClanRankType. Caller
 * and Members together resolve Me, and member lookups match either a credential or a FedId. Field
 * reads and writes are mirrored into CustomProperties under an underscore key, the same store that
 * holds ClanEvents, while wall notifications carry their details as JSON in the post message for
 * GetLastAlerts to read back.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Ixtarex.OnlinePlatform
{
    public class Clan : ICustomProperties
    {
        /// <summary>
        /// Key under which ClanEvents is kept in CustomProperties; because UpdateField adds an
        /// underscore prefix, a clan field named "clanEvents" lands on this same key.
        /// </summary>
        public const string SpecialFieldClanEvents = "_clanEvents";

        /// <summary>
        /// Posts a wall entry whose message is the JSON of the extra fields, so GetLastAlerts can
        /// read it back. The sender is looked up in Members; a caller not listed there posts with
        /// no sender.
        /// </summary>
        public async Task SendNotification(
            CancellationToken ct, ClanNotifictionType type,
            ClanMember receiver)
        {
            // TriggeredBy is resolved before the wall check, by matching the session's credential
            // against Members by credential or FedId.
            var wallExtraFields = new ClanWallPostExtraFields
            {
                Type = type,
                Receiver = receiver,
                TriggeredBy = GetMember(Session?.Credential)
            };
            // Without a wall service or a clan Id the call returns quietly and nothing is posted.
            WallService wall = Session?.GetService<WallService>();
            if (wall == null || string.IsNullOrEmpty(Id))
                return;

            // The extra fields travel as the post's message text, serialized with Newtonsoft so
            // that GetLastAlerts can deserialize the same shape.
            await wall.PostOnWall(ct, WallObjectType.Groups, Id,
                                  JsonConvert.SerializeObject(wallExtraFields),
                                  "en", WallActivityType.GamePost, true);
        }

        /// <summary>
        /// Returns an empty list when there is no wall service or no Id; otherwise it returns one
        /// ClanWallPost per wall entry, in the order ViewWall gives them.
        /// </summary>
        public async Task<List<ClanWallPost>> GetLastAlerts(CancellationToken ct)

        {
            var clanWalls = new List<ClanWallPost>();
            WallService wall = Session?.GetService<WallService>();
            if (wall == null || string.IsNullOrEmpty(Id))
                return clanWalls;

            List<Wall> walls = await wall.ViewWall(ct, WallObjectType.Groups, Id, null, null, 3);

            foreach (Wall w in walls)
            {
                ClanWallPostExtraFields extraFields = null;
                // A message that fails to parse is swallowed here, and the post is still added
                // below with ExtraFields left null.
                try
                {
                    extraFields =
                        JsonConvert.DeserializeObject<ClanWallPostExtraFields>(w.Message);
                    // Only a missing or invalid sender is replaced. For example, a post stored
                    // with no sender takes its credential, nickname and avatar from the
                    // TriggeredBy member inside the message.
                    if (w.Sender == null || !w.Sender.Credential.IsValid)
                    {
                        if (extraFields.TriggeredBy != null)
                        {
                            w.Sender = new ChatUser
                            {
                                Credential = extraFields.TriggeredBy.Credential,
                                Nickname = extraFields.TriggeredBy.Name,
                                AvatarUrl = extraFields.TriggeredBy.AvatarUrl
                            };
                        }
                    }
                }
                catch
                {
                }
                clanWalls.Add(new ClanWallPost
                {
                    OriginalPost = w,
                    ExtraFields = extraFields
                });
            }

            return clanWalls;
        }

        #region Json fields

        [SerializeIgnore]
        public Session Session { get; internal set; }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "edit_permissions")]
        public string EditPermission { get; protected set; }

        [JsonProperty(PropertyName = "recommendation_score")]
        [SerializeIgnore]
        public float RecommendationScore { get; protected set; }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "matchmaking_score")]
        public int MatchmakingScore { get; protected set; }

        [JsonProperty(PropertyName = "days_offline_before_demotion")]
        [SerializeIgnore]
        public int DaysOfflineBeforeDemotion { get; protected set; }

        [JsonProperty(PropertyName = "recommendation_filter")]
        [SerializeIgnore]
        public string RecommendationFilter { get; protected set; }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "participations")]
        public List<string> Participations { get; protected set; }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "visibility")]
        public ClanVisibility Visibility { get; protected set; }

        [SerializeIgnore]
        [JsonProperty(PropertyName = "type")]
        public ClanType Type { get; protected set; }

        /// <summary>
        /// Rank type handed to SortMembersByClanRank whenever GetAllMembers reorders Members.
        /// </summary>
        public System.Type ClanRankType { get; internal set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; protected set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; protected set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "category")]
        public string Category { get; protected set; }

        [JsonProperty(PropertyName = "currency")]
        public int Currency { get; set; }

        [JsonProperty(PropertyName = "score")]
        public int Score { get; set; }

        [JsonProperty(PropertyName = "inventory")]
        public Dictionary<string, object> Inventory { get; set; }

        [JsonProperty(PropertyName = "avatar")]
        public string AvatarUrl { get; set; }

        [JsonProperty(PropertyName = "member_count")]
        public int MemberCount { get; protected set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a null "member_limit" in a reply is skipped, so the int
        /// keeps its previous value instead of failing to take null.
        /// </summary>
        [JsonProperty(PropertyName = "member_limit", NullValueHandling = NullValueHandling.Ignore)]
        public int MemberLimit { get; protected set; }

        [JsonProperty(PropertyName = "owner")]
        public ClanMember Owner { get; protected set; }

        [JsonProperty(PropertyName = "owners")]
        public List<ClanMember> Owners { get; protected set; }

        [JsonProperty(PropertyName = "members")]
        public List<ClanMember> Members { get; protected set; }

        [JsonProperty(PropertyName = "membership")]
        public ClanMembership Membership { get; set; }

        public delegate void ChangedHandler(Clan sender);

        /// <summary>
        /// Raised after a method has applied a reply or a local field change; DeleteClan,
        /// LeaveClan, GetMembers, GetOwners and the two configuration calls do not raise it.
        /// </summary>
        public event ChangedHandler Changed;

        #endregion

        #region Properties

        /// <summary>
        /// Credential of the user acting on this clan; Me compares it, as a string, against each
        /// member's Credential and FedId.
        /// </summary>
        public Credential Caller { get; internal set; }

        /// <summary>
        /// Reads and writes CustomProperties under SpecialFieldClanEvents; the getter supplies a
        /// new empty list as the fallback when the key is missing.
        /// </summary>
        public List<ClanEvent> ClanEvents
        {
            get
            {
                return CustomProperties.Get(SpecialFieldClanEvents, new List<ClanEvent>());
            }
            set
            {
                CustomProperties.AddOrReplace(SpecialFieldClanEvents, value);
            }
        }

        /// <summary>
        /// Null when Members is null or no member matches Caller.
        /// </summary>
        public ClanMember Me
            => Members?.FirstOrDefault(x => (string)x.Credential == (string)Caller || (string)x.FedId == (string)Caller);

        public CustomProperties CustomProperties { get; protected set; } = new CustomProperties();

        #endregion

        #region Constructors

        /// <summary>
        /// Members and Owners start as empty lists, so GetAllMembers and GetMember work on a fresh
        /// instance before any reply has been applied.
        /// </summary>
        internal Clan()
        {
            CustomProperties = new CustomProperties();

            Owners = new List<ClanMember>();
            Members = new List<ClanMember>();

            // Add ClanEvents
            CustomProperties.AddIfNotExists(SpecialFieldClanEvents, new List<ClanEvent>());
        }

        #endregion

        #region Web Request methods

        /// <summary>
        /// Only the values given are sent, so a call that omits score leaves it as it is.
        /// </summary>
        public async Task UpdateClan(CancellationToken ct, string name = null, string category = "Clan",
                          string description = null, int? clanMaxSize = null,
                          ClanMembership membership = null, string avatarUrl = null,
                          int? score = null, int? matchmakingScore = null, int? recommendationScore = null,
                          string recommendationFilter = null, CustomProperties customParams = null)
        {
            // The request targets this clan's Id. Once the reply is applied, Members is topped up
            // to the new MemberCount before Changed fires.
            using (FedRequestMessage request = ClanApi.UpdateClan(Session, Id, name, category, description, clanMaxSize,
                                                                  membership, null, null, avatarUrl,
                                                                  score, matchmakingScore,
                                                                  recommendationScore, recommendationFilter,
                                                                  customParams, null, null))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                (response.Token as JObject).Populate(this);
                await GetAllMembers(ct);
                Changed?.Invoke(this);
            }
        }

        public async Task DeleteClan(CancellationToken ct)
        {
            // Only sends the request; local fields, Members and Changed are left untouched.
            using (FedRequestMessage request = ClanApi.DeleteClan(Session, Id))
            {
                await Session.JsonRequest(request, ct);
            }
        }

        public async Task LeaveClan(CancellationToken ct)
        {
            // Sent through Federation.SendRequest rather than JsonRequest, so no reply is parsed
            // and this instance is not updated.
            using (FedRequestMessage request = ClanApi.LeaveClan(Session, Id))
            {
                await Session.Federation.SendRequest(request, ct);
            }
        }

        public async Task AddMember(CancellationToken ct, Credential memberToAdd, Session ownerSession)
        {
            // The reply first updates MemberCount so that GetAllMembers can fetch the newcomer.
            // The member is then promoted to owner through ownerSession, which refreshes the
            // members again before Changed fires here.
            using (FedRequestMessage request = ClanApi.AddMember(Session, Id, memberToAdd, true))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                (response.Token as JObject).Populate(this);
                await GetAllMembers(ct);
                await PromoteMemberToOwner(ct, memberToAdd, ownerSession);
                Changed?.Invoke(this);
            }
        }

        public async Task DeleteMember(Credential memberToDelete, CancellationToken ct)
        {
            using (FedRequestMessage request = ClanApi.DeleteMember(Session, Id, memberToDelete))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);

                JObject token = response.Token as JObject;
                // The local entry is removed before the response is applied. That keeps
                // Members.Count below the new MemberCount, which would otherwise stop the refill.
                // A credential that isn't listed removes nothing.
                Members.Remove(GetMember(memberToDelete));

                token.Populate(this);

                await GetAllMembers(ct);
                Changed?.Invoke(this);
            }
        }

        public async Task GetAllMembers(CancellationToken ct)
        {
            // Loops while fewer members are held than MemberCount. For example, MemberCount 25
            // with 10 held asks for 15 at offset 10. A page of 0 ends the loop, so a count the
            // server never fills cannot keep it spinning.
            while (Members.Count < MemberCount)
            {
                int receivedMembers = await GetMembers(ct);
                if (receivedMembers == 0)
                    break;
            }
            // Sorting runs even when nothing was fetched.
            Members.Sort(new SortMembersByClanRank(ClanRankType));
        }

        // returns number of members retrieved
        public async Task<int> GetMembers(CancellationToken ct)
        {
            // The page size is the number still missing and the offset is the number already held,
            // and the page is appended. Called directly on a full list, it asks for 0 entries.
            using (FedRequestMessage request = ClanApi.ListMembers(Session, Id, MemberCount - Members.Count, Members.Count, false))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                List<ClanMember> members = (response.Token as JArray).ToObject<List<ClanMember>>();
                Members.AddRange(members);
                return members.Count;
            }
        }

        public async Task GetOwners(CancellationToken ct)
        {
            // Fetches up to 100 entries from offset 0 with the final flag set, and replaces Owners
            // outright rather than appending to it.
            using (FedRequestMessage request = ClanApi.ListMembers(Session, Id, 100, 0, true))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                List<ClanMember> owners = (response.Token as JArray).ToObject<List<ClanMember>>();
                Owners = owners;
            }
        }

        public async Task<JObject> GetConfiguration(CancellationToken ct)
        {
            // Built from the session alone, without this clan's Id; returns the reply as is, or
            // null when the reply is not a JSON object.
            using (FedRequestMessage request = ClanApi.GetClanConfiguration(Session))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                return response.Token as JObject;
            }
        }

        public async Task UpdateConfiguration(CancellationToken ct, JObject config)
        {
            using (FedRequestMessage request = ClanApi.UpdateClanConfiguration(Session, config))
            {
                // The reply is not applied to this instance, and Changed is not raised.
                JsonResponse response = await Session.JsonRequest(request, ct);
            }
        }

        public bool IsInClan(Credential? credentialOrFedId)
        {
            // False when Members is null; like GetMember, it compares both Credential and FedId as
            // strings.
            return Members?.Any(x => (string)x.Credential == (string)credentialOrFedId || (string)x.FedId == (string)credentialOrFedId) ?? false;
        }

        public ClanMember GetMember(Credential? credentialOrFedId)
        {
            // Null when the member is not listed or Members is null.
            return Members?.FirstOrDefault(x => (string)x.Credential == (string)credentialOrFedId || (string)x.FedId == (string)credentialOrFedId);
        }

        /// <summary>
        /// On success the value is also mirrored through UpdateField. A 404 yields a response
        /// holding defaultValue, any other OnlineRequestFailedException is logged and null is
        /// returned, and other exceptions propagate.
        /// </summary>
        public async Task<ObjectResponse<T>> GetField<T>(CancellationToken ct, string fieldName, T defaultValue)
        {
            ObjectResponse<T> response = null;
            using (FedRequestMessage request = ClanApi.GetClanField(Session, Id, fieldName))
            {
                try
                {
                    response = await Session.ObjectRequest<T>(request, ct);
                    UpdateField(fieldName, response.Value);
                }
                catch (OnlineRequestFailedException e)
                {
                    if (e.Response?.StatusCode == HttpStatusCode.NotFound)
                    {
                        Log.Warning($"Clan field \"{fieldName}\" does not exists");
                        return new ObjectResponse<T>(defaultValue);
                    }
                    Log.Error($"GetField Error", "Clan", null, e);
                }
                return response;
            }
        }

        public async Task SetField(string fieldName, object fieldValue, CancellationToken ct,
                             EntityTagHeaderValue etag=null)
        {
            // The value is sent as its Newtonsoft JSON text.
            using (FedRequestMessage request = ClanApi.SetClanField(Session, Id, fieldName,
                                                                    JsonConvert.SerializeObject(fieldValue)))
            {
                // With an etag the request carries If-Match, so the server applies the write only
                // if the field still matches that entity tag.
                if (etag != null)
                {
                    request.Headers.IfMatch.Add(etag);
                }
                JsonResponse response = await Session.JsonRequest(request, ct);
                // The local mirror is updated, raising Changed, before the reply is applied and
                // the members are refilled.
                UpdateField(fieldName, fieldValue);
                (response.Token as JObject).Populate(this);
                await GetAllMembers(ct);
            }
        }

        public async Task IncrementField(string fieldName, int incrementBy,
                                         CancellationToken ct)
        {
            // The new value comes only from the reply; unlike SetField, no local CustomProperties
            // entry is written.
            using (FedRequestMessage request = ClanApi.IncrementClanField(Session, Id, fieldName, incrementBy))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                (response.Token as JObject).Populate(this);
                await GetAllMembers(ct);
                Changed?.Invoke(this);
            }
        }

        public async Task DecrementField(string fieldName, int decrementBy, CancellationToken ct)
        {
            // Same flow as IncrementField, using the decrement request.
            using (FedRequestMessage request = ClanApi.DecrementClanField(Session, Id, fieldName, decrementBy))
            {
                JsonResponse response = await Session.JsonRequest(request, ct);
                (response.Token as JObject).Populate(this);
                await GetAllMembers(ct);
                Changed?.Invoke(this);
            }
        }

        public async Task UpdateMemberCustomFields(ClanMember member, CustomProperties newCustomProperties,
                                             CancellationToken ct)
        {
            // Defaults to merging rather than replacing.
            await UpdateMemberCustomFields(member, newCustomProperties, false, ct);
        }

        public async Task UpdateMemberCustomFields(ClanMember member, CustomProperties newCustomProperties,
                                             bool replace, CancellationToken ct)
        {
            CustomProperties newProperties;
            // With replace, newCustomProperties is sent as the full set. Otherwise existing keys
            // are kept and each new key is added or overwritten; for example, existing {a:1,b:2}
            // merged with {b:5,c:3} sends {a:1,b:5,c:3}.
            if (replace)
            {
                newProperties = newCustomProperties;
            }
            else
            {
                // start by filling it with what we already have
                newProperties = member.CustomProperties;
                // and then add anything that were added/replaced
                newCustomProperties.ForEach(x =>
                {
                    newProperties.AddOrReplace(x.Key, x.Value);
                });
            }

            using (FedRequestMessage request = ClanApi.MemberUpdateCustomFields(Session, Id, member.Credential,
                                                                                newProperties))
            {
                // The reply is not inspected; member.CustomProperties is assigned after the send
                // returns, and then Changed fires.
                HttpResponseMessage response = await Session.Federation.SendRequest(request, ct);
                member.CustomProperties = newProperties;
                Changed?.Invoke(this);
            }
        }

        internal async Task PromoteMemberToOwner(CancellationToken ct, ClanMember member, Session ownerSession)
        {
            // Delegates using the member's credential.
            await PromoteMemberToOwner(ct, member.Credential, ownerSession);
        }

        internal async Task PromoteMemberToOwner(CancellationToken ct, Credential member, Session ownerSession)
        {
            // Built with ownerSession, with the credential string as the only list passed and
            // every other field null. The request is still sent through this instance's Session.
            using (FedRequestMessage request = ClanApi.UpdateClan(ownerSession, Id, null, null, null, null,
                                                    null, null, null, null, null, null, null, null, null,
                                                    new List<string> { (string)member }, null))
            {
                JsonResponse repsonse = await Session.JsonRequest(request, ct);
                (repsonse.Token as JObject).Populate(this);
                await GetAllMembers(ct);
                Changed?.Invoke(this);
            }
        }
        #endregion

        private void UpdateField(string fieldName, object fieldValue)
        {
            // A Clan property of the given name, if there is one, takes the value.
            PropertyInfo propertyInfo = GetType().GetRuntimeProperty(fieldName);
            // The property lookup is by exact name. If a property is found, the value is written
            // to it and also stored in CustomProperties below.
            if (propertyInfo != null)
            {
                propertyInfo.SetValue(this, fieldValue);
            }

            // For example, "score" is stored as "_score" while "_score" stays as it is, so both
            // names address one entry.
            fieldName = fieldName.StartsWith("_") ? fieldName : $"_{fieldName}";
            CustomProperties.AddOrReplace(fieldName, fieldValue);
            Changed?.Invoke(this);
        }

        public override int GetHashCode()
        {
            // Requires Id to be set; instances with the same Id hash alike.
            return Id.GetHashCode();
        }

    }
}
