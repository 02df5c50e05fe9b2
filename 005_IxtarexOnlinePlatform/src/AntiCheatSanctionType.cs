/*
 * Declares the anti-cheat sanction kinds as an enum whose implicit integer values count up from
 * zero in declaration order.
 */
using Ixtarex.Logs;

using System.Net.Http;
using Newtonsoft.Json;
using Ixtarex.Util;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace Ixtarex.OnlinePlatform
{
    public enum AntiCheatSanctionType
    {
        /// <summary>
        /// None is zero, so it is the value of any unset field of this type.
        /// </summary>
        None,
        IncrementOffense,
        ResetOffense,
        DecrementOffense,
        ChatBan,
        SocialBan,
        GameBan,
        ChatUnban,
        SocialUnban,
        GameUnban,
        RemoveFromLeaderboard,
        NeedsAnalysis
    };
}
