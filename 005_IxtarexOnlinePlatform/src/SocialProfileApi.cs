/*
 * Builds social-service requests that read an account's profile and update the caller's own
 * profile fields or status line. Each returns an unsent FedRequestMessage with the social security
 * label.
 */
using Ixtarex.Util;
using System.Collections.Generic;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public static class SocialProfileApi
    {
        /// <summary>
        /// Get social profile of some credential.
        /// </summary>
        public static FedRequestMessage GetSocialProfile(Session session, Credential credential)
        {
            // The target credential is URL-encoded into the path. Updates, by contrast, always
            // address "me".
            var api = string.Format("accounts/{0}", credential.ToUrlEncodedString());
            return new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Get
            };
        }

        /// <summary>
        /// Update fields on profile of a session.
        /// </summary>
        public static FedRequestMessage UpdateSocialProfile(Session session, string name = null, string language = null, string country = null)
        {
            var api = "accounts/me";
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post,
            };

            // Each field goes through TryAdd, so a caller can update, for example, only the
            // country.
            msg.Parameters.TryAdd("name", name);
            msg.Parameters.TryAdd("language", language);
            msg.Parameters.TryAdd("country", country);

            return msg;
        }


        /// <summary>
        /// Update status line on profile of a session.
        /// </summary>
        /// <returns>The formed message.</returns>
        public static FedRequestMessage UpdateStatusLine(Session session, string statusLine = null)
        {
            // This is the longest status line that is sent; the text is cut to this length before
            // sending.
            const int MAX_UNIVERSAL_SET_STATUS_LINE = 250;

            var api = "accounts/me/status_line";
            return new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    { "status_line", statusLine.Truncate(MAX_UNIVERSAL_SET_STATUS_LINE) ?? "" }
                }
            };
        }

    }
}
