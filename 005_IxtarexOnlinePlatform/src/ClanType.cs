/*
 * Wraps the clan type string, which is serialized under the JSON name "type"; ClanApi.CreateClan
 * sends Clan when no type is passed.
 */
using Newtonsoft.Json;
using System;

namespace Ixtarex.OnlinePlatform
{
    public class ClanType
    {
        public static ClanType Group = new ClanType("group");
        public static ClanType Clan = new ClanType("clan");

        [JsonProperty(PropertyName = "type")]
        public string Type { get; private set; }
        private ClanType() { }

        private ClanType(string type)
        {
            this.Type = type;
        }

        public static implicit operator string(ClanType clanType)
        {
            return clanType.Type;
        }

        /// <summary>
        /// Each conversion builds a new instance, so the result is never the same reference as
        /// Group or Clan.
        /// </summary>
        public static implicit operator ClanType(string clanType)
        {
            return new ClanType(clanType);
        }

        public override string ToString()
        {
            return this.Type;
        }
    }
}
