using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Implemented by the player's profile component, which keeps the CRM data with the profile.
    /// </summary>
    public interface ICrmStandardDataProvider
    {
        CrmStandardData CrmStandardData { get; }
    }

    /// <summary>
    /// The per-player data the CRM components keep: the inventory last seen by the store, the ads
    /// inventory, the time limits of pointcut actions by id, and whether the game has yet to report
    /// its first launch.
    /// </summary>
    public class CrmStandardData
    {
        public Dictionary<string, int> Inventory { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> AdsInventory { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, CRMLimit> CRMLimits { get; set; } = new Dictionary<string, CRMLimit>();
        public bool FirstLaunch { get; set; } = true;
    }

    /// <summary>
    /// The expiry times of the occurrences of one limited action or fatigue group.
    /// </summary>
    public class CRMLimit
    {
        public List<DateTime> TimeStamps { get; set; } = new List<DateTime>();
    }
}
