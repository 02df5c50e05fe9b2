/*
 * Builds Basic-authenticated requests to the ban tool's HTTP API at a settable base address. One
 * POST creates a ban campaign, and several GETs list campaigns, actions, assets and reasons. Each
 * method takes the session plus a tool credential and password, which become the Authorization
 * header. Each returns an unsent FedRequestMessage for the caller to send.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
 
namespace Ixtarex.OnlinePlatform
{
    public static class BanToolApi
    {
        /// <summary>The ban tool's base address; a run or a test points it at another server.</summary>
        public static string BanToolStagingUrl = "https://bantoolv3.example";
 
        /// <summary>
        /// Uses the standard Basic scheme: "credential:password" is UTF-8 encoded and then Base64
        /// encoded. Credential "a" with password "b" gives "a:b" and the header value "Basic YTpi".
        /// </summary>
        private static AuthenticationHeaderValue GetBanToolCredentialHeader(string credential, string password)
        {
            var credentialCode = $"{credential}:{password}";
            var bytes = Encoding.UTF8.GetBytes(credentialCode);
 
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
        }
 
        /// <summary>
        /// Users and action parameters arrive as JSON tokens, so the body is serialized as JSON.
        /// Action and reason are optional, and processAllFoundAccounts defaults to false.
        /// </summary>
        public static FedRequestMessage CreateCampaign(Session session, string credential, string password, string comment, JArray users, JToken actions, BanToolAction action = null, BanToolReason reason = null, bool processAllFoundAccounts = false)
        {
            var request = new FedRequestMessage($"{BanToolStagingUrl}/api/campaign", session)
            {
                Parameters =
                {
                    FormatType = RequestParametersSerializationFormat.Json
                }
            };
 
            request.Parameters.TryAdd("comment", comment);
            request.Parameters.TryAdd("credentials", users);
            request.Parameters.TryAdd("actionParams", actions);
            // Ids are sent, not names or codes; a campaign made without them sends null.
            request.Parameters.TryAdd("actionId", action?.Id);
            request.Parameters.TryAdd("reasonId", reason?.Id);
            request.Parameters.TryAdd("processAllFoundAccounts", processAllFoundAccounts);
            request.BasicAuthCredential = GetBanToolCredentialHeader(credential, password);
            request.Method = HttpMethod.Post;
            return request;
        }
 
        /// <summary>
        /// Page goes into the initial parameters as text, and the other filters go through TryAdd.
        /// Dates are written as year-month-day with the time dropped, and account types are joined
        /// with commas.
        /// </summary>
        public static FedRequestMessage RetrieveCampaigns(Session session, string credential, string password, int page,
            string id = null, string creatorEmailAddress = null, string action = null, DateTime? startDate = null, DateTime? endDate = null, int? pageLimit = null, List<string> campaignAccountsType = null)
        {
            var request = new FedRequestMessage($"{BanToolStagingUrl}/api/campaign", session)
            {
                Parameters =
                {
                    {"page", page.ToString()}
                }
            };
 
            request.Parameters.TryAdd("id", id);
            request.Parameters.TryAdd("user", creatorEmailAddress);
            request.Parameters.TryAdd("action", action);
            request.Parameters.TryAdd("startDate", startDate, date => ((DateTime)date).ToString("yyyy-MM-dd"));
            request.Parameters.TryAdd("endDate", endDate, date => ((DateTime)date).ToString("yyyy-MM-dd"));
            request.Parameters.TryAdd("pageLimit", pageLimit);
            // An empty list is treated like null, so no empty string is produced; two types "a"
            // and "b" give "a,b".
            request.Parameters.TryAdd("campaignAccountsType", campaignAccountsType?.Count > 0 ? string.Join(",", campaignAccountsType) : null);
            request.BasicAuthCredential = GetBanToolCredentialHeader(credential, password);
            request.Method = HttpMethod.Get;
            return request;
        }
 
        /// <summary>
        /// The three list calls differ only in the path segment: action, asset or reason.
        /// </summary>
        public static FedRequestMessage RetrieveActions(Session session, string credential, string password)
        {
            return new FedRequestMessage($"{BanToolStagingUrl}/api/action", session)
            {
                BasicAuthCredential = GetBanToolCredentialHeader(credential, password),
                Method = HttpMethod.Get
            };
        }
 
        public static FedRequestMessage RetrieveAssets(Session session, string credential, string password)
        {
            return new FedRequestMessage($"{BanToolStagingUrl}/api/asset", session)
            {
                BasicAuthCredential = GetBanToolCredentialHeader(credential, password),
                Method = HttpMethod.Get
            };
        }
 
        public static FedRequestMessage RetrieveReasons(Session session, string credential, string password)
        {
            return new FedRequestMessage($"{BanToolStagingUrl}/api/reason", session)
            {
                BasicAuthCredential = GetBanToolCredentialHeader(credential, password),
                Method = HttpMethod.Get
            };
        }
    }
}
