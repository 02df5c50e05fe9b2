using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Manages other user profiles and their clans.
    /// </summary>
    public class ClanService : Service
    {
        #region Clan Creation and Management
        /// <summary>
        /// Creates a new clan and assigns its creator as its owner. Also sets creator as online player's clan.
        /// </summary>
        /// <returns>Clan.</returns>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="clanName">Name of this clan.</param>
        /// <param name="clanRankType">Enum type derived from ClanRank containing available ranks in a clan, from the lowest to the highest.</param>
        /// <param name="clanCategory">Category of this clan. Default is "clan"</param>
        /// <param name="clanDescription">Short clan description.</param>
        /// <param name="clanMaxSize">Maximum number of members a clan can contain.</param>
        /// <param name="clanMembership">Declares how a clan allows people to join.</param>
        /// <param name="clanType">Indicates if the clan is restricted or standard in terms of ownership.</param>
        /// <param name="clanVisibility">Indicates if the clan is discoverable through searches or not.</param>
        /// <param name="clanAvatarUrl">Clan's avatar URL.</param>
        /// <param name="score">Clan's score.</param>
        /// <param name="matchmakingScore">Clan's matchmaking score.</param>
        /// <param name="recommendationScore">Clan's recommendation score.</param>
        /// <param name="recommendationFilter">Filter string used to fetch clan recommendations.</param>
        /// <param name="customParams">Custom clan parameters.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<Clan> CreateClan(CancellationToken ct, string clanName, Type clanRankType, string clanCategory = "Clan",
                                             string clanDescription = null, int? clanMaxSize = null, ClanMembership clanMembership = null, ClanType clanType = null,
                                             ClanVisibility clanVisibility = null, string clanAvatarUrl = null, int? score = null, int? matchmakingScore = null,
                                             int? recommendationScore = null, string recommendationFilter = null, CustomProperties customParams = null)
        {
            // On failure the error is logged and rethrown, so unlike the chat calls this method
            // never returns null.
            Clan clan;
            using (var request = ClanApi.CreateClan(this.Session, clanName, clanCategory, clanDescription, clanMaxSize, clanMembership, clanType, clanVisibility,
                                                    clanAvatarUrl, score, matchmakingScore, recommendationScore, recommendationFilter, customParams))
            {

                try
                {
                    var response = await this.Session.ObjectRequest<Clan>(request, ct);
                    clan = response.Value;
                    // The deserialized clan knows nothing of the client, so session, caller and
                    // rank type must be set before any member call on it.
                    clan.Session = this.Session;
                    clan.Caller = this.Session.Credential;
                    clan.ClanRankType = clanRankType;
                }
                catch (Exception e)
                {
                    Log.ErrorWhen(true, e.Message, GetType().Name, null, e);
                    throw;
                }
            }
            return clan;
        }

        /// <summary>
        /// Leaves the specified clan.
        /// </summary>
        /// <returns>The clan.</returns>
        /// <param name="clanId">Clan identifier.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task LeaveClan(string clanId, CancellationToken ct)
        {
            Log.Debug($"ClanService.LeaveClan(clanId:{clanId})", nameof(ClanService));
            using (var request = ClanApi.LeaveClan(this.Session, clanId))
            {
                await this.Session.Federation.SendRequest(request, ct);
            }
        }

        /// <summary>
        /// Returns information about a clan, including a list of clan members.
        /// </summary>
        /// <returns>Clan info.</returns>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="clanId">Clan identifier.</param>
        /// <param name="isMyClan">Returns if clanId is player's clan.</param>
        /// <param name="clanRankType">Enum type derived from ClanRank containing available ranks in a clan, from the lowest to the highest.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<Clan> GetClan(CancellationToken ct, string clanId, bool isMyClan, Type clanRankType)
        {
            // Set when the clan is missing, so the stale "clan" profile field
            // is cleared after the request is disposed.
            bool deleteClanField = false;
            Clan clan = null;
            using (var request = ClanApi.ShowClan(this.Session, clanId))
            {
                try
                {
                    var response = await this.Session.JsonRequest(request, ct);

                    var paramObj = response.Token as JObject;
                    // Cancellation is checked only after the response arrives, so a cancelled call
                    // still costs a full round trip and then returns null.
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    clan = paramObj.ToObject<Clan>();
                    clan.Session = this.Session;
                    // Falls back to the default credential when no session is set, so Caller is
                    // never left unassigned.
                    clan.Caller = this.Session?.Credential ?? default(Credential);
                    clan.ClanRankType = clanRankType;
                    // Members must be loaded before IsInClan can answer.
                    await clan.GetAllMembers(ct);

                    // Non-short-circuit &, so IsInClan is evaluated even when isMyClan is false.
                    // When the player's own clan no longer lists them, the profile field is
                    // cleared and null returned.
                    if (!clan.IsInClan(this.Session.Credential) & isMyClan)
                    {
                        // If StorageService is absent the conditional access yields a null task,
                        // and awaiting it throws; that lands in the generic catch, which logs and
                        // rethrows it.
                        await this.Session.GetService<StorageService>()?.SetProfileField("clan", null, ct);
                        return null;
                    }
                }
                catch (OnlineRequestFailedException e)
                {
                    Log.Error($"ClanService.GetClan(clanId:{clanId})", nameof(ClanService), null, e);
                    // Only a 404 for the player's own clan clears the profile field; other request
                    // failures are logged and leave it, returning whatever clan was built so far
                    // (usually null).
                    if (e.Response?.StatusCode == HttpStatusCode.NotFound && isMyClan)
                    {
                        deleteClanField = true;
                    }
                }
                catch (Exception e)
                {
                    // Any other exception, including cancellation, is logged and rethrown,
                    // leaving the profile field untouched.
                    Log.Error($"ClanService.GetClan(clanId:{clanId})", nameof(ClanService), null, e);
                    throw;
                }
            }

            if (deleteClanField)
            {
                StorageService storageService = Session.GetService<StorageService>();
                if (storageService != null)
                {
                    try
                    {
                        // Clearing is best effort: a failure here is only logged, so GetClan still
                        // returns normally.
                        await storageService.SetProfileField("clan", null, ct);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(nameof(GetClan) + ex.Message, nameof(ClanService), null, ex);
                    }
                }
            }
            return clan;
        }

        /// <summary>
        /// Request to join a clan.
        /// </summary>
        /// <remarks>
        /// If the Clan's properties, "membership" and "casual" are not of the type "request" or "open", that is, if the clan can't be joined by a request, it will throw a Forbidden HTTPS response.
        /// The clan can only be joined if the user has its information saved in his profile. If he sets his own clan before requesting for a change in clan, 
        /// the changes will not take effect in the backend, but will only be possible to look at the results in the caller profile.
        /// </remarks>
        /// <returns>The <see cref="ClanMember"/> object corresponding to the clan joined.</returns>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="clanId">The clan ID.</param>
        /// <param name="clanRankType">Enum type derived from ClanRank containing available ranks in a clan, from the lowest to the highest.</param>
        /// <param name="ownerSession">Session of clan owner.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<Clan> JoinClan(CancellationToken ct, string clanId, Type clanRankType, Session ownerSession)
        {
            Clan clan = null;

            using (var request = ClanApi.JoinClan(this.Session, clanId, true))
            {
                try
                {
                    var response = await this.Session.Federation.SendRequest(request, ct);
                    // 202 Accepted means the join is pending as a request rather than done, so
                    // there is no clan to return yet.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        return null;
                    }

                    // Passing isMyClan true means a clan that does not list the player clears
                    // their profile field and yields null.
                    clan = await this.GetClan(ct, clanId, true,clanRankType);
                    if (clan != null)
                    {
                        var member = clan.GetMember(this.Session.FedId);
						if (member != null)
						{
							// The joining member is promoted to owner through ownerSession, so
							// that session must have rights over the clan.
							await clan.PromoteMemberToOwner(ct, member, ownerSession);
						}   
					}
                }
                catch (OnlineRequestFailedException e )
                {
                    Log.Error($"{nameof(ClanService)}.{nameof(JoinClan)}", nameof(ClanService), null, e);
                    // Only a 409 Conflict is rethrown; every other request failure is logged and
                    // the method returns null or the partly built clan.
                    if (e.Response?.StatusCode == HttpStatusCode.Conflict)
                    {
                        throw e; // Exception already handled in client using custom packet
                    }
                }
            }

            return clan;
        }

        /// <summary>
        /// Checks if a ClanMember belongs a specific clan.
        /// </summary>
        /// <returns>Returns a <see cref="ClanMember"/> if it is the member of a clan, or null otherwise.</returns>
        /// <param name="clanId">Clan identifier.</param>
        /// <param name="credential">Clan member's credential.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<ClanMember> GetMemberOfClan(string clanId, Credential credential, CancellationToken ct)
        {
            ClanMember clanMember = null;
            using (var request = ClanApi.CheckMembership(this.Session, clanId, credential))
            {
                // No catch here, so request failures propagate to the caller as documented.
                var response = await this.Session.JsonRequest(request, ct);
                var memberOfClan = response.Token as JObject;
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                // If the response is not a JSON object, memberOfClan is null and ToObject throws.
                clanMember = memberOfClan.ToObject<ClanMember>();
            }
            return clanMember;
        }

        /// <summary>
        /// Searches for a clan by category.
        /// </summary>
        /// <remarks>
        /// The search returns an outdated answer
        /// </remarks>
        /// <returns>The list of clans that belong to a category.</returns>
        /// <param name="category">Category.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<List<Clan>> SearchClan(string category, int limit = 100, int offset = 0, CancellationToken ct = default(CancellationToken))
        {
            // Returns an empty list only if the request path is skipped; on cancellation it
            // returns null and on failure it rethrows.
            List<Clan> clans = new List<Clan>();

            using (var request = ClanApi.SearchClans(this.Session, category, limit, offset))
            {
                try
                {
                    var response = await this.Session.JsonRequest(request, ct);

                    var arrObj = response.Token as JArray;
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    clans = arrObj.ToObject<List<Clan>>();
                }
                catch (Exception e)
                {
                    Log.ErrorWhen(true, e.Message, nameof(ClanService), null, e);
                    throw;
                }
            }
            return clans;
        }

        /// <summary>
        /// Seaches for a clan by category and by keywords.
        /// </summary>
        /// <remarks>
        /// The search returns an outdated answer.
        /// </remarks>
        /// <returns>The list of clans that match the criterias of the search according to category and keywords.</returns>
        /// <param name="category">Category.</param>
        /// <param name="keywords">String containing keywords.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<List<Clan>> SearchClanByKeywords(string category, string keywords = null, int limit = 100, int offset = 0, CancellationToken ct = default(CancellationToken))
        {
            // Blank or whitespace keywords fall back to a plain category search with the same
            // paging.
            if (string.IsNullOrWhiteSpace(keywords))
            {
                return await SearchClan(category, limit, offset, ct);
            }

            List<Clan> clans = new List<Clan>();

            using (var request = ClanApi.SearchClansByKeywords(this.Session, category, keywords, limit, offset))
            {
                try
                {
                    var response = await this.Session.JsonRequest(request, ct);

                    var arrObj = response.Token as JArray;
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    clans = arrObj.ToObject<List<Clan>>();
                }
                catch (Exception e)
                {
                    Log.ErrorWhen(true, e.Message, nameof(ClanService), null, e);
                    throw;
                }
            }
            return clans;
        }

        /// <summary>
        /// Searches for clans by matchmaking score according to the player's clan matchmaking score.
        /// <remarks>
        /// The searche returns an outdated answer
        /// </remarks>
        /// </summary>
        /// <returns>The list of clans that match the matchmaking score of the player's clan.</returns>
        /// <param name="category">Category.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="score">The player's clan's matchmaking score.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<List<Clan>> SearchClansByMatchmakingScore(string category, int limit = 100, int? score = null, CancellationToken ct = default(CancellationToken))
        {
            List<Clan> clans = new List<Clan>();

            // No offset is sent here, so only the first limit results are reachable.
            using (var request = ClanApi.SearchClansByMatchmakingScore(this.Session, category, limit, score))
            {
                try
                {
                    var response = await this.Session.JsonRequest(request, ct);

                    var arrObj = response.Token as JArray;
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    clans = arrObj.ToObject<List<Clan>>();
                }
                catch (Exception e)
                {
                    Log.ErrorWhen(true, e.Message, nameof(ClanService), null, e);
                    throw;
                }
            }
            return clans;
        }

        /// <summary>
        /// Searches for clans by a recommendation score.
        /// </summary>
        /// <remarks>
        /// The searche returns an outdated answer.
        /// </remarks>
        /// <returns>The list of clans that match the recommendation score, defined by a recommendation filter..</returns>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="category">Category.</param>
        /// <param name="filter">The recommendation filter.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="score">The player's clan's recommendation score.</param>
        /// <exception cref="OnlineRequestFailedException">onlineRequestFailedException</exception>
        public async Task<List<Clan>> SearchClansByRecommendationScore(CancellationToken ct, string category, string filter, int limit = 100, int? score = null)
        {
            List<Clan> clans = new List<Clan>();

            using (var request = ClanApi.SearchClansByRecommendationScore(this.Session, category, filter, limit, score))
            {
                try
                {
                    var response = await this.Session.JsonRequest(request, ct);

                    var arrObj = response.Token as JArray;
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    clans = arrObj.ToObject<List<Clan>>();
                }
                catch (Exception e) when (Log.ErrorWhen(true, e.Message, nameof(ClanService), null, e))
                {
                }
            }
            return clans;
        }
        #endregion
    }
}
