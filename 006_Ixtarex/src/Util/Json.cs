/*
 * Parses JSON text into Json.NET tokens and writes tokens back as single-line text.
 * NormalizeJsonString builds a canonical form by sorting object properties by name at every depth.
 * Two documents that differ only in property order or whitespace therefore give the same string.
 * The ToLogFriendlyString variants double every brace so the text can be used inside a composite
 * format string.
 */
using System.IO;
using Ixtarex.Logs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Util
{
    public static class Json
    {
        public static string NormalizeJsonString(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                // Null or empty input returns null instead of reaching the parser.
                return null;
            }

            var jsonObject = Load(json);
            var normalizedObject = NormalizeToken(jsonObject);

            return ToCompactString(normalizedObject);
        }

        static JToken NormalizeToken(JToken token)
        {
            if (token is JObject jsonObject)
            {
                var properties = new System.Collections.Generic.List<JProperty>(jsonObject.Properties());
                // string.CompareTo is culture-sensitive, so names are ordered by the current
                // culture rather than by ordinal code points.
                properties.Sort((x, y) => x.Name.CompareTo(y.Name));
                var normalizedObject = new JObject();
                foreach (var property in properties)
                {
                    // Values are normalized recursively, so {"b":1,"a":[{"d":2,"c":3}]} becomes
                    // {"a":[{"c":3,"d":2}],"b":1}.
                    normalizedObject.Add(property.Name, NormalizeToken(property.Value));
                }
                return normalizedObject;
            }
            else if (token is JArray jArray)
            {
                for (int i = 0; i < jArray.Count; i++)
                {
                    // Arrays keep their element order. Only their elements are normalized, and
                    // they are written back into the same array.
                    jArray[i] = NormalizeToken(jArray[i]);
                }
                return jArray;
            }
            else
            {
                return token;
            }
        }

        public static JToken Load(string jsonStr)
        {
            using (TextReader tr = new StringReader(jsonStr))
                using (var jsonReader = new JsonTextReader(tr))
                {
                    // Accepts any JSON value at the top level. LoadObject and LoadArray instead
                    // throw when the text begins with a different kind of token.
                    return JToken.Load(jsonReader);
                }
        }

        public static JObject LoadObject(this string jsonStr)
        {
            using (TextReader tr = new StringReader(jsonStr))
                using (var jsonReader = new JsonTextReader(tr))
                {
                    return JObject.Load(jsonReader);
                }
        }

        public static JArray LoadArray(string jsonStr)
        {
            using (TextReader tr = new StringReader(jsonStr))
                using (var jsonReader = new JsonTextReader(tr))
                {
                    return JArray.Load(jsonReader);
                }
        }

        /// <summary>
        /// Converts a JSON to a compact formatted string
        /// </summary>
        /// <param name="json">the JSON data</param>
        public static string ToCompactString(this JToken json)
        {
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// Converts a JSON to a compact formatted string
        /// </summary>
        /// <param name="json">the JSON data</param>
        public static string ToCompactString(this JObject json)
        {
            return ((JToken) json).ToString(Formatting.None);
        }

        public static string ToCompactString<T>(this T json) where T : JToken
        {
            return json.ToString(Formatting.None);
        }

        public static string ToLogFriendlyString(this JObject json)
        {
            // Doubling braces escapes them for composite format strings, so {"a":1} becomes
            // {{"a":1}}.
            return ((JToken)json).ToString(Formatting.None).Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Converts a JSON to a compact formatted string
        /// </summary>
        /// <param name="json">the JSON data</param>
        public static string ToCompactString(this JArray json)
        {
            return ((JToken) json).ToString(Formatting.None);
        }

        public static string ToLogFriendlyString(this JArray json)
        {
            return ((JToken) json).ToString(Formatting.None).Replace("{", "{{").Replace("}", "}}");
        }
    }
}
