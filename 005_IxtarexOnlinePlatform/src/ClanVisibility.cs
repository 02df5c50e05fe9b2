/*
 * Wraps the clan visibility string with four presets; ClanApi.CreateClan sends Member when the
 * visibility argument is null.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class ClanVisibility
    {

        public static ClanVisibility Open = new ClanVisibility("open");
        public static ClanVisibility Owner = new ClanVisibility("owner");
        public static ClanVisibility Member = new ClanVisibility("member");
        public static ClanVisibility Restricted = new ClanVisibility("restricted");

        [JsonProperty(PropertyName = "visibility")]
        public string Visibility { get; private set; }

        private ClanVisibility() { }
        private ClanVisibility(string visibility)
        {
            this.Visibility = visibility;
        }

        public static implicit operator string(ClanVisibility clanVisibility)
        {
            return clanVisibility.Visibility;
        }

        /// <summary>
        /// The text is kept unchanged, so values outside the four presets reach the request exactly
        /// as given.
        /// </summary>
        public static implicit operator ClanVisibility(string clanVisibility)
        {
            return new ClanVisibility(clanVisibility);
        }

        /// <summary>
        /// Returns the same Visibility text as the implicit string conversion.
        /// </summary>
        public override string ToString()
        {
            return this.Visibility;
        }
    }
}
