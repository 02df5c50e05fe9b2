/*
 * Each method builds one unsent FedRequestMessage for the message service under a
 * "messages/{transport}/…" or "transports/…" path, tagged with the message security label and, for
 * secured posts and deletes, the secured label too. Callers pass the result to whatever sends
 * requests. No state is shared between methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public static class MessagingApi
    {
        /// <summary>
        /// Retrieve messages and delete them right away, if delete is true.
        /// </summary>
        public static FedRequestMessage GetRetrieveRequest(Session session, string transport, bool delete)
        {
            string path = string.Format("messages/{0}/me", transport);
            var requestMsg = new FedRequestMessage(OnlineService.Message, path, session, LogicalHandle.message);

            // The server only sees the literal value "delete" when the flag is set. With the flag
            // off, the parameter is left out entirely rather than sent as false.
            if (delete)
            {
                requestMsg.Parameters.Add("delete", "delete");
            }

            requestMsg.Method = HttpMethod.Get;
            return requestMsg;
        }

        public static FedRequestMessage GetPostMessageRequest(Session session,
            Credential credential,
            string transport,
            string message,
            bool alertKairos,
            bool isGift,
            bool secured,
            TimeSpan delay,
            string attachment,
            string label,
            bool replaceMatchingLabel,
            int? rateLimitCount,
            bool rollover,
            Dictionary<string, string> customArgs)
        {
            // The recipient credential goes into the path in URL-encoded form, so the target is
            // addressed by the path rather than by a body field.
            var apiCall = string.Format("messages/{0}/{1}", transport, credential.ToUrlEncodedString());
            var logicalSecurityLabels = LogicalHandle.message;
            // Labels are joined with a single space, so a secured post carries both labels in one
            // string, for example the message label followed by the secured label.
            if (secured)
            {
                logicalSecurityLabels += " " + LogicalHandle.message_secured;
            }
            var req = new FedRequestMessage(OnlineService.Message, apiCall, session, logicalSecurityLabels)
            {
                Method = HttpMethod.Post
            };

            req.Parameters["body"] = message;
            // The delay is cut to whole seconds, not rounded: a delay of 1.9 seconds is sent as
            // "1", and TimeSpan.Zero as "0".
            req.Parameters["delay"] = ((int)delay.TotalSeconds).ToString();
            req.Parameters.TryAdd("attachment", attachment);
            // The label argument is sent under the key replace_matching_label.
            req.Parameters.TryAdd("replace_matching_label", label);
            req.Parameters.TryAdd("rate_limit_count", rateLimitCount);
            req.Parameters.TryAdd("rollover", rollover);

            if (isGift)
            {
                req.Parameters.TryAdd("type", "gift");
            }

            if (alertKairos)
            {
                req.Parameters.TryAdd("alert_kairos", "True");
            }

            req.Parameters.AddCustomFields(customArgs, true);

            return req;
        }

        public static FedRequestMessage GetRegisterDeviceRequest(Session session, string transport, string endpoint)
        {
            string path = string.Format("transports/{0}/endpoints/{1}", transport, endpoint);
            return new FedRequestMessage(OnlineService.Message, path, session, new List<string>() { LogicalHandle.message })
            {
                Method = HttpMethod.Post,
            };
        }

        public static FedRequestMessage GetDeleteRequest(Session session, string transport, IEnumerable<string> toDelete)
        {
            string path = string.Format("messages/{0}/me", transport);
            var req = new FedRequestMessage(OnlineService.Message, path, session, new List<string>() { LogicalHandle.message, LogicalHandle.message_secured });
            // A null or empty list sends no msgids parameter. Otherwise the ids are joined with
            // commas, so {"a","b"} becomes "a,b".
            if (toDelete != null && toDelete.Any())
            {
                req.Parameters.Add("msgids", string.Join(",", toDelete));
            }
            req.Method = HttpMethod.Delete;
            return req;
        }
    }
}
