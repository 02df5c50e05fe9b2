using System.Collections.Generic;

namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:8f0fa78b
    /// <summary>
    /// Provides access to the CRM of users.
    /// </summary>
    public class CrmService : Service
    {
        /// <summary>
        /// This is a per-service cache with no eviction and no locking. Each credential keeps the
        /// same Crm instance for the life of the service.
        /// </summary>
        Dictionary<Credential, Crm> configurations = new Dictionary<Credential, Crm>();

        /// <summary>
        /// Retrieves the player's CRM.
        /// </summary>
        /// <returns></returns>
        public Crm GetCRM()
        {
            return GetCRM(Credential.Me);
        }

        /// <summary>
        /// Retrieves the CRM of a specific user.
        /// </summary>
        /// <param name="credential"></param>
        /// <returns></returns>
        public Crm GetCRM(Credential credential)
        {
            // Lookup depends on Credential's equality and hash, so equal credentials share one
            // cached Crm.
            if (!configurations.ContainsKey(credential))
            {
                configurations[credential] = new Crm(Session, credential);
            }

            return configurations[credential];
        }
    }
}
