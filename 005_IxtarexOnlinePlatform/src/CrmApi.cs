using System.Net.Http.Headers;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    /*! \brief Contains methods for handling CRM related requests.
     *
     * This class' methods act upon CRM configuration values. They act as factories for
     * <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" \> objects.
     */
    public static class CrmApi
    {
        /// <summary>
        /// Builds a <see cref="FedRequestMessage"/> object that allows the client to acquire
        /// a configuration for the authenticated user.
        /// </summary>
        /// <param name="session">The <see cref="Ixtarex.OnlinePlatform.Session" /> instance that represents client authentication info.</param>
        /// <param name="selector">The tag that represents a specific configuration set.</param>
        /// <param name="etag">The previous <see cref="System.Net.Http.Headers.EntityTagHeaderValue" /> for the same configuration set.</param>
        /// <returns>
        /// A <see cref="Ixtarex.OnlinePlatform.FedRequestMessage" /> object that, when passed to the federation message pump,
        /// produces a result object containing the requested configuration set.
        /// </returns>
        public static FedRequestMessage GetConfigRequest(Session session, string selector, EntityTagHeaderValue etag)
        {
            // An empty selector fetches the default set of the authenticated user's configuration.
            var path = "configs/users/me";
            if (!string.IsNullOrEmpty(selector))
            {
                // The selector is added unencoded as an extra path segment.
                path = string.Format("{0}/{1}", path, selector);
            }
            var r = new FedRequestMessage(OnlineService.Configuration, path, session, "config storage_ro");
            // The previous etag goes into If-None-Match, so the server answers the configuration
            // only when it changed (304 otherwise).
            if (etag != null)
                r.Headers.IfNoneMatch.Add(etag);
            return r;
        }
    }
}
