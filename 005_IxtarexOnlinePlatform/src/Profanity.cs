/*
 * Builds a map, sorted by name, from each language to its black and white word lists, using a JSON
 * object whose properties are languages. The "all" property is held aside while the other
 * languages are read. Its lists are then added into every language.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Profanity Data received from the online platform
    /// </summary>
    public class Profanity
    {
        private SortedDictionary<string, ProfanityWords> languages = new SortedDictionary<string, ProfanityWords>();

        /// <summary>
        /// Json Constructor
        /// </summary>
        /// <param name="json">The json struct</param>
        public Profanity(JObject json)
        {
            Parse(json);
        }
        private void Parse(JObject json)
        {
            JProperty universal = null;
            foreach (var langProp in json.Properties())
            {
                if(langProp.Name == "all")
                {
                    universal = langProp;
                    continue;
                }
                ProfanityWords lang = new ProfanityWords(langProp);
                languages.Add(lang.Language, lang);
            }

            // Merging after the loop lets "all" apply wherever it appears in the JSON. If "all" is
            // the only property, its words reach no language.
            if(universal != null)
            {
                foreach (var langData in languages)
                {
                    langData.Value.ApplyUniversalLanguage(universal);
                }
            }

        }
    }
}
