using Ixtarex.Collections;
using Newtonsoft.Json.Linq;
using System;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Data for a profanity Word.
    /// </summary>
    public class ProfanityWords
    {
        private const string KeyBlacklisted = "blacklisted";
        private const string KeyWhitelisted = "whitelisted";

        /// <summary>
        /// Hashed Language string
        /// </summary>
        public string Language { get; private set; }
        /// <summary>
        /// The list of black listed words
        /// </summary>
        public SortedSet<string> BlackWords { get; private set; }
        /// <summary>
        /// The list of white listed words
        /// </summary>
        public SortedSet<string> WhiteWords { get; private set; }

        /// <summary>
        /// Json constructor
        /// </summary>
        /// <param name="lang">The Json Object</param>
        public ProfanityWords(JProperty lang)
        {
            // Both sets are created before parsing, so they are never null even if the JSON has
            // neither list.
            BlackWords = new SortedSet<string>();
            WhiteWords = new SortedSet<string>();
            Language = lang.Name;
            Parse((JObject)lang.Value);
        }

        /// <summary>
        /// Applies the word list of another language.
        /// </summary>
        /// <param name="lang">The Universal language property</param>
        public void ApplyUniversalLanguage(JProperty lang)
        {
            // Parsing adds to the existing sets without clearing them, and SortedSet ignores
            // duplicate words.
            Parse((JObject)lang.Value);
        }

        private void Parse(JObject lang)
        {
            if (lang.TryGetValue(KeyBlacklisted, out JToken blacklist))
            {
                // The value must be a JSON array. Any other token makes the cast throw.
                ParseArray(BlackWords, (JArray)blacklist);
            }
            if(lang.TryGetValue(KeyWhitelisted, out JToken whitelist))
            {
                ParseArray(WhiteWords, (JArray)whitelist);
            }
        }
        private void ParseArray(SortedSet<string> list, JArray words)
        {
            foreach (var word in words)
            {
                // Each token is stored as text, so non-string entries are kept in their JSON text
                // form.
                list.Add(word.ToString());
            }
        }
    }
}
