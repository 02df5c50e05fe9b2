namespace Ixtarex.OnlinePlatform
{
    using System.Collections.Generic;

    /// <summary>
    /// Messaging service provides access to peer to peer and broadcast messaging fucntions.
    /// </summary>
    public class MessagingService : Service
    {
        /// <summary>
        /// Never read or written; GetMessaging builds a new Messaging on every call instead of
        /// caching per transport.
        /// </summary>
        Dictionary<string, Messaging> messaging = new Dictionary<string, Messaging>();

        /// <summary>
        /// Returns the whole FOPP service (server side).
        /// </summary>
        public Messaging GetMessaging(string transport)
        {
            // A fresh instance each call, so state is not shared between calls with the same
            // transport.
            Messaging mess = new Messaging(this.Session, transport);
            return mess;
        }
    }
}
