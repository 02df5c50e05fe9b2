/*
 * Builds storage-service requests that read, write and delete a credential's "myprofile" document,
 * or one field inside it, plus raw data reads. The caller's scope string is used as the request's
 * security label. The two private maps turn the Operation and Visibility enums into the names the
 * server expects. Writes can carry an ETag as If-Match for a conditional update.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Ixtarex.OnlinePlatform
{
    public static class StorageApi
    {
        public enum Operation
        {
            Set, Add, Increment, Append, Merge, BatchSet, Delete, BatchDelete, Index
        }
        public enum Visibility
        {
            Private, Public, PublicWrite, Restricted, PrivateRestricted, Hidden, Protected
        }

        /// <summary>
        /// Every Operation member has an entry. A value cast from an undefined int would make the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Operation, string> OperationName
            = new Dictionary<Operation, string> 
            {
                {Operation.Set, "set"},
                {Operation.Add, "add"},
                {Operation.Increment, "increment"},
                {Operation.Append, "append"},
                {Operation.Merge, "merge"},
                {Operation.BatchSet, "batch_set"},
                {Operation.Delete, "delete"},
                {Operation.BatchDelete, "batch_delete"},
                {Operation.Index, "index"},
            };

        /// <summary>
        /// Every Visibility member has an entry, turning PascalCase names into snake_case, for
        /// example PublicWrite into "public_write".
        /// </summary>
        private static readonly Dictionary<Visibility, string> VisibilityName
            = new Dictionary<Visibility, string>
            {
                {Visibility.Private, "private"},
                {Visibility.Public, "public"},
                {Visibility.PublicWrite, "public_write"},
                {Visibility.Restricted, "restricted"},
                {Visibility.PrivateRestricted, "private_restricted"},
                {Visibility.Hidden, "hidden"},
                {Visibility.Protected, "protected"},
            };

        public static FedRequestMessage GetProfileRequest(Session session, 
            Credential credential,
            string scope,
            string selector,
            List<string> includeFields)
        {
            var api = string.Format("profiles/{0}/myprofile", credential.ToUrlEncodedString());
            // A selector is added as one more path segment: "foo.bar" gives
            // "profiles/{credential}/myprofile/foo.bar". Null or empty reads the whole profile.
            if (!string.IsNullOrEmpty(selector))
            {
                api = string.Format("{0}/{1}", api, selector);
            }

            var msg = new FedRequestMessage(OnlineService.Storage, api, session, scope);

            // Field names are joined with commas. A null or empty list sends no include_fields
            // parameter.
            if (includeFields != null && includeFields.Count > 0)
            {
                msg.Parameters["include_fields"] = string.Join(",", includeFields);
            }

            return msg;
        }

        /// <summary>
        /// Set the value at a SELECTOR location to a STRING representing a JSON value.
        /// </summary>
        /// <param name="session">The session with which to identify the player with this request.</param>
        /// <param name="scope">Function's scope (arbitrary String). E.g. 'eventPush' or 'game_state'.</param>
        /// <param name="profileString">The JSON string of data to save to the profile.</param>
        /// <param name="selector">(Optional) The path in the profile to access. E.g. `foo.bar.baz`.</param>
        /// <param name="visibility">(Optional) The visibility to set.</param>
        /// <param name="operation">The operation to perform.</param>
        /// <param name="etag">Sent as If-Match header when given.</param>
        public static FedRequestMessage SetProfileRequest(Session session, 
            Credential credential,
            string scope, 
            string profileString, 
            string selector = null, 
            Visibility? visibility = null, 
            Operation operation = Operation.Set,
            EntityTagHeaderValue etag = null)
        {
            var api = string.Format("profiles/{0}/myprofile", credential.ToUrlEncodedString());
            if (!string.IsNullOrEmpty(selector))
            {
                api = string.Format("{0}/{1}", api, selector);
            }
            var msg = new FedRequestMessage(OnlineService.Storage, api, session, scope)
            {
                Method = HttpMethod.Post,
            };

            if (etag != null)
            {
                // If-Match asks the server to apply the write only if the stored entity still
                // matches this tag.
                msg.Headers.IfMatch.Add(etag);
            }

            // Set is the default, so no operation parameter is sent for it. Any other value is
            // sent by its mapped name, such as "batch_set".
            if (operation != Operation.Set)
            {
                msg.Parameters["operation"] = OperationName[operation];
            }
            if (visibility != null)
            {
                // Without a selector, the visibility covers the whole profile and is wrapped as a
                // JSON object, for example {"*":"public"}; the doubled braces are escapes inside
                // the format string. With a selector, only the bare name, such as "public", is
                // sent.
                msg.Parameters["visibility"] = string.IsNullOrEmpty(selector) ? string.Format("{{\"*\":\"{0}\"}}", VisibilityName[visibility.Value]) : VisibilityName[visibility.Value];
            }

            msg.Parameters["object"] = profileString;
            return msg;
        }

        public static FedRequestMessage GetProfileFieldRequest(Session session, 
            Credential credential,
            string scope,
            string selector)
        {
            // Unlike the other methods, the selector is always added here, so a null or empty
            // selector leaves a trailing slash.
            var api = string.Format("profiles/{0}/myprofile/{1}", credential.ToUrlEncodedString(), selector);
            return new FedRequestMessage(OnlineService.Storage, api, session, scope);
        }

        public static FedRequestMessage PostDeleteProfileRequest(Session session, 
            Credential credential,
            string scope)
        {
            var api = string.Format("profiles/{0}/myprofile/delete", credential.ToUrlEncodedString());
            return new FedRequestMessage(OnlineService.Storage, api, session, scope)
            {
                Method = HttpMethod.Post
            };
        }

        public static FedRequestMessage GetDataRequest(Session session, Credential credential, string scope, string selector)
        {
            var api = string.Format("data/{0}/{1}", credential.ToUrlEncodedString(), selector);
            return new FedRequestMessage(OnlineService.Storage, api, session, scope);
        }
    }
}
