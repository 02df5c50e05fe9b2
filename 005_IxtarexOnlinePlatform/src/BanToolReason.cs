/*
 * Lists the ban reasons as fixed instances, each with a numeric Id, Name and Description, and maps
 * an Id back through Reasons. In every named value the Name and Description strings are the same.
 * CreateCampaign sends the Id, and ToString gives the Name.
 */
using System.Collections.Generic;
using System.Linq;
 
namespace Ixtarex.OnlinePlatform
{
    public class BanToolReason
    {
        #region Names
        public static BanToolReason CurrencyThresholds = new BanToolReason(1,"Currency Thresholds","Currency Thresholds");
        public static BanToolReason CurrencyBalance = new BanToolReason(2, "Currency Balance", "Currency Balance");
        public static BanToolReason TimeTampering = new BanToolReason(3,"Time Tampering","Time Tampering");
        public static BanToolReason ChainedIAPs = new BanToolReason(4, "Chained IAPs", "Chained IAPs");
        public static BanToolReason IAPDiscrepancies = new BanToolReason(5, "IAP Discrepancies", "IAP Discrepancies");
        public static BanToolReason PreHackedBuilds = new BanToolReason(6, "Pre-hacked Builds", "Pre-hacked Builds");
        public static BanToolReason ZoroUsersHackedbuilds = new BanToolReason(7, "Zoro Users(Hacked builds)", "Zoro Users(Hacked builds)");
        public static BanToolReason NoZoroEvents = new BanToolReason(8, "No Zoro events", "No Zoro events");
        public static BanToolReason ChatModeration = new BanToolReason(9, "Chat moderation", "Chat moderation");
        #endregion
 
        /// <summary>
        /// Holds Ids 1 through 9 in order. The list must stay after the fields, because static
        /// initializers run in textual order and earlier the fields would be null.
        /// </summary>
        public static List<BanToolReason> Reasons = new List<BanToolReason> { CurrencyThresholds, CurrencyBalance, TimeTampering, ChainedIAPs, IAPDiscrepancies, PreHackedBuilds, ZoroUsersHackedbuilds, NoZoroEvents, ChatModeration};
 
        private BanToolReason() { }
        private BanToolReason(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
 
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
 
        /// <summary>
        /// A null reason throws NullReferenceException here.
        /// </summary>
        public static implicit operator int(BanToolReason banToolReason)
        {
            return banToolReason.Id;
        }
 
        public static implicit operator BanToolReason(int banToolReasonId)
        {
            // An Id with no entry, such as 0 or 10, makes First throw InvalidOperationException.
            return Reasons.First(x => x.Id == banToolReasonId);
        }
 
        public override string ToString()
        {
            return this.Name;
        }
    }
}
