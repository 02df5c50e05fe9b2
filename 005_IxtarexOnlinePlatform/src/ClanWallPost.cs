using System;

namespace Ixtarex.OnlinePlatform
{
    public class ClanWallPostExtraFields
    {
        public ClanNotifictionType Type { get; internal set; }
        public ClanMember Receiver { get;  internal set; }
        public ClanMember TriggeredBy { get;  internal set; }
    }

    /// <summary>
    /// Combines a wall post with its clan-specific fields: the notification type, the receiving
    /// member and the member who triggered it.
    /// </summary>
    public class ClanWallPost
    {
        public Wall OriginalPost { get; internal set; }
        public ClanWallPostExtraFields ExtraFields { get; internal set; }
    }
}
