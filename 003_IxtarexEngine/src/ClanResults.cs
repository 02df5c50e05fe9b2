/*
 * Result carriers for clan operations, each pairing a status code with either descriptive text
 * about a precondition or the fetched clan.
 */
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public class PreConditionsResult
    {
        public ClanOperationResult Result { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
    }
    public class GetClanResult
    {
        public ClanOperationResult Result { get; internal set; }
        public Clan Clan { get; internal set; }
        /// <summary>
        /// A single shared failed result with no clan.
        /// </summary>
        public static GetClanResult Default = new GetClanResult { Result = ClanOperationResult.Failed, Clan = null };
    }
}
