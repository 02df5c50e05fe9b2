/*
 * Pairs a wall post with clan-notification details: its type, the member it concerns and the
 * member who triggered it.
 */
using System;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class ClanWallPostExtraFields
    {
        /// <summary>
        /// JsonProperty lets Json.NET fill these properties despite their internal setters.
        /// </summary>
        [JsonProperty]
        public ClanNotifictionType Type { get; internal set; }
        [JsonProperty]
        public ClanMember Receiver { get;  internal set; }
        [JsonProperty]
        public ClanMember TriggeredBy { get;  internal set; }
    }

    public class ClanWallPost
    {
        public Wall OriginalPost { get; internal set; }
        public ClanWallPostExtraFields ExtraFields { get; internal set; }
    }
}
