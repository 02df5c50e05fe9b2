/*
 * Lets a caller sanction suspicious users and read campaign, action, asset and reason lists from a
 * ban-tool API. Every call passes the BanToolCredential and BanToolPassword properties into the
 * request, so these must be set before any method runs; nothing here checks them. ApplyActions
 * hands the work to a BanToolCampaign bound to the session. The retrieve methods build a request
 * with BanToolApi, send it through Session.JsonRequest and render the JSON token as indented text.
 * ApplyActions and RetrieveCampaigns log and rethrow failures, while the other three log and
 * return null.
 */
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    public class BanToolService : Service
    {
        /// <summary>
        /// Passed unchanged to each request builder and to CreateCampaign; a null value is
        /// forwarded as is.
        /// </summary>
        public string BanToolCredential { get; set; }
        public string BanToolPassword { get; set; }

        public async Task ApplyActions(CancellationToken ct, List<SuspiciousUser> users, List<AntiCheatSanctionType> actions, string comment)
        {
            // Interpolating the list prints the List type name rather than the users it holds.
            Log.Debug($"{nameof(BanToolService)}.{nameof(ApplyActions)}(users:{users})", nameof(BanToolService));
            try
            {
                // A new campaign object is created per call, tied to this service's Session.
                var campaign = new BanToolCampaign(Session);
                var response = await campaign.CreateCampaign(ct, BanToolCredential, BanToolPassword, users, actions, comment);
            }
            catch (Exception e)
            {
                // The condition is the constant true, so every failure is logged before the
                // rethrow.
                Log.ErrorWhen(true, $"{nameof(BanToolService)}.{nameof(ApplyActions)}(users:{users})", nameof(BanToolService), null, e);
                // A bare throw keeps the original exception and stack trace, so callers see
                // cancellation and request errors unchanged.
                throw;
            }
        }

        /// <summary>
        /// Returns the campaigns the server answered, as indented JSON; any failure is logged and rethrown.
        /// </summary>
        public async Task<string> RetrieveCampaigns(CancellationToken ct, int page, string id = null, string creatorEmailAddress = null, string action = null, DateTime? startDate=null, DateTime? endDate=null, int? pageLimit=null, List<string> campaignAccountsType=null)
        {
            Log.Debug($"{nameof(BanToolService)}.{nameof(RetrieveCampaigns)}(page:{page}, id:{id}, creatorEmailAddress:{creatorEmailAddress}, action:{action}, startDate:{startDate}, endDate:{endDate}, pageLimit:{pageLimit}, campaignAccountsType:{campaignAccountsType})", nameof(BanToolService));
            // The using block disposes the request after the response is read, including when an
            // exception leaves the try.
            using (var httpRequest = BanToolApi.RetrieveCampaigns(Session, BanToolCredential, BanToolPassword, page, id, creatorEmailAddress, action, startDate, endDate, pageLimit, campaignAccountsType))
            {
                try
                {
                    var jsonResponse = await Session.JsonRequest(httpRequest, ct);

                    // A response that is not a JSON object gives a null token and an empty string,
                    // while a failed request throws; callers can tell the two apart.
                    var token = jsonResponse.Token as JObject;
                    return token?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "";
                }
                catch (Exception e)
                {
                    // The log repeats every filter argument so a failed query can be reproduced
                    // from the log line alone.
                    Log.ErrorWhen(true, $"{nameof(BanToolService)}.{nameof(RetrieveCampaigns)}(page:{page}, id:{id}, creatorEmailAddress:{creatorEmailAddress}, action:{action}, startDate:{startDate}, endDate:{endDate}, pageLimit:{pageLimit}, campaignAccountsType:{campaignAccountsType})", nameof(BanToolService), null, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when the request or parsing fails and the server's answer (indented JSON)
        /// otherwise; the exception, including cancellation, is logged rather than rethrown.
        /// </summary>
        public async Task<string> RetrieveActions(CancellationToken ct)
        {
            Log.Debug($"{nameof(BanToolService)}.{nameof(RetrieveActions)}()", nameof(BanToolService));
            using (var httpRequest = BanToolApi.RetrieveActions(Session, BanToolCredential, BanToolPassword))
            {
                try
                {
                    var jsonResponse = await Session.JsonRequest(httpRequest, ct);

                    // The "as" cast yields null for a non-array response, which gives an empty string.
                    var token = jsonResponse.Token as JArray;
                    return token?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "";
                }
                catch (Exception e)
                {
                    Log.Error($"{nameof(BanToolService)}.{nameof(RetrieveActions)}()", nameof(BanToolService), null, e);
                    // Null marks a failed request, and it differs from the empty string returned
                    // for a non-array response.
                    return null;
                }
            }
        }

        /// <summary>
        /// Follows the same contract as RetrieveActions: null on failure, the server's answer on
        /// success, with errors never rethrown.
        /// </summary>
        public async Task<string> RetrieveAssets(CancellationToken ct)
        {
            Log.Debug($"{nameof(BanToolService)}.{nameof(RetrieveAssets)}()", nameof(BanToolService));
            using (var httpRequest = BanToolApi.RetrieveAssets(Session, BanToolCredential, BanToolPassword))
            {
                try
                {
                    // If the token is cancelled during this await, the resulting exception is
                    // caught below and turned into a null result.
                    var jsonResponse = await Session.JsonRequest(httpRequest, ct);

                    var token = jsonResponse.Token as JArray;
                    return token?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "";
                }
                catch (Exception e)
                {
                    // Log.Error is used here instead of ErrorWhen, and the method continues to the
                    // null return rather than rethrowing.
                    Log.Error($"{nameof(BanToolService)}.{nameof(RetrieveAssets)}()", nameof(BanToolService), null, e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Follows the same contract as RetrieveActions: null on failure, the server's answer on
        /// success, with errors never rethrown.
        /// </summary>
        public async Task<string> RetrieveReasons(CancellationToken ct)
        {
            Log.Debug($"{nameof(BanToolService)}.{nameof(RetrieveReasons)}()", nameof(BanToolService));
            using (var httpRequest = BanToolApi.RetrieveReasons(Session, BanToolCredential, BanToolPassword))
            {
                try
                {
                    // Cancellation here is handled like any other failure: it is logged and the
                    // method returns null rather than throwing.
                    var jsonResponse = await Session.JsonRequest(httpRequest, ct);

                    var token = jsonResponse.Token as JArray;
                    return token?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "";
                }
                catch (Exception e)
                {
                    // The message carries no arguments because this call takes none beyond the
                    // token and the stored credentials.
                    Log.Error($"{nameof(BanToolService)}.{nameof(RetrieveReasons)}()", nameof(BanToolService), null, e);
                    return null;
                }
            }
        }
    }
}
