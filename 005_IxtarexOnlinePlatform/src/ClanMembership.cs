/*
 * Wraps the membership string sent to the social service, with two presets and implicit
 * conversions to and from plain strings; ClanApi.CreateClan falls back to OwnerApproved when no
 * membership is passed.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class ClanMembership
    {
        public static ClanMembership Open = new ClanMembership("open");
        public static ClanMembership OwnerApproved = new ClanMembership("owner_approved");

        [JsonProperty(PropertyName = "membership")]
        public string Membership { get; private set; }

        private ClanMembership() { }

        private ClanMembership(string membership)
        {
            this.Membership = membership;
        }

        public static implicit operator string(ClanMembership clanMembership)
        {
            return clanMembership.Membership;
        }

        /// <summary>
        /// Accepts any string without checking it against the presets, and builds a new instance on
        /// every call.
        /// </summary>
        public static implicit operator ClanMembership(string clanMembership)
        {
            return new ClanMembership(clanMembership);
        }

        public override string ToString()
        {
            return this.Membership;
        }
    }
}
