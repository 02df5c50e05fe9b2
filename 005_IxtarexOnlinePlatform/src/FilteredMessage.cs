using Ixtarex.Logs;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// FIltered message Response
    /// </summary>
    public class FilteredMessage
    {
        private const string MatchesKey = "matches";
        private const string ResultKey = "result";

        /// <summary>
        /// Hashed language string
        /// </summary>
        public string Language { get; private set; }
        /// <summary>
        /// Wether or not the message had badwords.
        /// </summary>
        public bool HasBadWords { get; private set; }
        /// <summary>
        /// Original Message
        /// </summary>
        public string UnfilteredMessage { get; private set; }
        /// <summary>
        /// Censored Message
        /// </summary>
        public string CensoredMessage { get; private set; }

        /// <summary>
        /// Json constructor
        /// </summary>
        /// <param name="json">The json object invoved</param>
        /// <param name="langage">The language string</param>
        /// <param name="message">The un-censored message</param>
        public FilteredMessage(JObject json, string langage, string message)
        {
            // The defaults stand for "no match" and "unchanged text". A response missing either
            // key keeps them.
            Language = langage;
            HasBadWords = false;
            UnfilteredMessage = message;
            CensoredMessage = message;
            Parse(json);
        }

        private void Parse(JObject json)
        {
            if(json.TryGetValue(MatchesKey, out JToken matches))
            {
                // The cast expects a JSON boolean and throws on any other token type.
                HasBadWords = (bool)matches;
            }
            if(json.TryGetValue(ResultKey, out JToken result))
            {
                // Only a present "result" replaces the censored text. Otherwise it equals the
                // original message.
                CensoredMessage = (string)result;
                
            }

        }

    }
}
