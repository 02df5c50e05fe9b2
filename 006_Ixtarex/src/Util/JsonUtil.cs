using System.Collections.Generic;

namespace Ixtarex.Util
{
    public static class JsonUtil
    {
        /// <summary>
        /// Name and value pairs as a dictionary that serializes to one JSON object; a later
        /// duplicate name wins.
        /// </summary>
        public static Dictionary<string, object> ToDictionary(IEnumerable<KeyValuePair<string, object>> values)
        {
            var result = new Dictionary<string, object>();
            foreach (var pair in values)
                result[pair.Key] = pair.Value;
            return result;
        }
    }
}
