/*
 * Reads single properties from a JToken. SafeGet, and the string, bool, int and DateTime helpers
 * built on it, return a default when the token is not a JObject, the property is missing or empty,
 * or conversion fails. Values are converted with Convert.ChangeType under the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Util
{
    public static class JTokenExtentions
    {
        public static void Populate<T>(this JToken value, T target) where T:class {
            using (JsonReader jr = value.CreateReader())
            {
                JsonSerializer js = JsonSerializer.CreateDefault();
                js.Populate(jr, target);
            }
        }

        public static T SafeGet<T>(this JToken t, string propertyName, T defaultValue = default)
        {
            if (t is JObject)
            {
                // Names are compared with case-sensitive ordinal equality.
                var property = ((JObject) t).Properties().FirstOrDefault(x => x.Name == propertyName);

                if (property != null && property.HasValues)
                {
                    try
                    {
                        // A nullable target is converted to its underlying type, because
                        // ChangeType cannot target Nullable<T>; for example, int? reads "5" as 5.
                        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                        // A JSON null returns the default here. An object or array value fails the
                        // JValue cast, and the empty catch turns that into the default as well.
                        if(((JValue)property.Value)?.Value!=null)
                            return (T) Convert.ChangeType(((JValue) property.Value).Value, type, CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
            }

            return defaultValue;
        }
        public static T[] SafeGetArray<T>(this JToken t, string propertyName, T[] defaultValue = null)
        {
            if (t is JObject)
            {
                var property = ((JObject) t).Properties().FirstOrDefault(x => x.Name == propertyName);

                if (property != null && property.HasValues)
                {
                    // Every element must be a JValue that converts to T. There is no catch here,
                    // so a property that is not an array, or an element that does not convert,
                    // throws.
                    return ((JArray) property.Value).Select(
                            x => (T) Convert.ChangeType(((JValue) x).Value, typeof(T), CultureInfo.InvariantCulture))
                        .ToArray();
                }
            }

            return defaultValue;
        }

        public static IComparable SafeGetComparable(this JToken t, string propertyName)
        {
            if (t is JObject)
            {
                var property = ((JObject) t).Properties().FirstOrDefault(x => x.Name == propertyName);

                if (property != null && property.HasValues)
                {
                    // Returns the raw CLR value, such as long for JSON integers or string for
                    // text, or null when that value is not IComparable.
                    return ((JValue)property.Value).Value as IComparable;
                }
            }

            return null;
        }

        public static string SafeGetString(this JToken j, string propertyName, string defaultValue="")
        {
            return SafeGet(j, propertyName, defaultValue);
        }

        public static DateTime SafeGetDateTime(this JToken j, string propertyName, DateTimeFormat dateTimeFormat = DateTimeFormat.ISO8601)
        {
            // Numeric JSON values come back as text through ChangeType, so both 1500 and "1500"
            // work for the epoch formats.
            var dateStr = SafeGetString(j, propertyName);

            if (!string.IsNullOrWhiteSpace(dateStr))
            {
                try
                {
                    switch (dateTimeFormat)
                    {
                        case DateTimeFormat.ISO8601 :
                        // UTC is parsed exactly like ISO8601.
                        case DateTimeFormat.UTC:
                            return DateTimeUtil.FromISO8601(dateStr);
                        case DateTimeFormat.Epoch:
                            return DateTimeUtil.FromEpoch(Convert.ToInt64(dateStr, CultureInfo.InvariantCulture));
                        case DateTimeFormat.Millisecond:
                            // Adds milliseconds to DateTimeUtil.Epoch, so "1500" gives Epoch plus
                            // 1.5 seconds. Epoch values are passed whole to
                            // DateTimeUtil.FromEpoch.
                            return DateTimeUtil.Epoch.AddMilliseconds(Convert.ToInt64(dateStr, CultureInfo.InvariantCulture));
                    }
                }
                catch (Exception)
                {}
            }

            // A missing, blank or unparsable value gives default(DateTime), not the caller's
            // choice of default.
            return default(DateTime);
        }

        public static bool SafeGetBool(this JToken j, string propertyName, bool defaultValue=false)
        {
            return SafeGet(j, propertyName, defaultValue);
        }

        public static int SafeGetInt(this JToken j, string propertyName, int defaultValue=0)
        {
            return SafeGet(j, propertyName, defaultValue);
        }
        public enum DateTimeFormat
        {
            ISO8601,
            Epoch,
            UTC,
            Millisecond
        };

    }
}
