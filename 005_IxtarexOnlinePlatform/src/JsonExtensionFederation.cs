/*
 * JSON and reflection helpers as extension methods: an emptiness test for Newtonsoft tokens, and
 * reducing Nullable<T> to T.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using System.Runtime.CompilerServices;
using Ixtarex.Logs;

namespace Ixtarex.OnlinePlatform
{
    public static class JsonExtensionFederation
    {
        /// <summary>
        /// Empty means null, an array or object with no children, an empty string, a property whose
        /// value is JSON null, or a null token; {} and "" are empty, 0 and false are not.
        /// </summary>
        public static bool IsNullOrEmpty(this JToken token)
        {
            return (token == null) ||
                   ((token.Type == JTokenType.Array || token.Type == JTokenType.Object) && !token.HasValues) ||
                   ((token.Type == JTokenType.String) && token.ToString() == String.Empty) ||
                   ((token.Type == JTokenType.Property) && (((JProperty)token).Value.Type == JTokenType.Null)) ||
                   (token.Type == JTokenType.Null);
        }

        public static Type GetUnderlyingNullableTypeOrType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }
    }
}
