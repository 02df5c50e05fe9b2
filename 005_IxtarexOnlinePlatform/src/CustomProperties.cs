/*
 * Stores named values of any type in a dictionary whose keys always carry a leading underscore,
 * and offers typed reads, copies and JSON export. Every public lookup, insert and removal runs its
 * key through GetFixedKey first, so "name" and "_name" address the same entry. Get converts the
 * stored value toward the requested type, falling back to the caller's default when the key is
 * missing or the types don't fit. Implicit conversions let a plain dictionary stand in for an
 * instance and back.
 */
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Ixtarex.OnlinePlatform
{
    public class CustomProperties : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Holds the entries under their prefixed keys; the implicit conversions and copy methods
        /// replace it wholesale.
        /// </summary>
        [Serialize]
        private Dictionary<string, object> customProperties
        {
            get;
            set;
        } = new Dictionary<string, object>();

        public void Add(string key, object value)
        {
            // Add inherits AddIfNotExists's behaviour, so adding a duplicate key keeps the old
            // value instead of throwing as Dictionary.Add would.
            AddIfNotExists(key, value);
        }

        public void AddIfNotExists(string key, object value)
        {
            key = GetFixedKey(key);
            object dummy;
            if (!TryGetValue(key, out dummy))
            {
                customProperties.Add(key, value);
            }
        }

        public object AddOrReplace(string key, object value)
        {
            key = GetFixedKey(key);

            if (customProperties.ContainsKey(key))
            {
                customProperties[key] = value;
            }
            else
            {
                customProperties.Add(key, value);
            }

            return value;
        }

        public bool ContainsKey(string key)
        {
            return customProperties.ContainsKey(GetFixedKey(key));
        }

        public bool Remove(string key)
        {
            return customProperties.Remove(GetFixedKey(key));
        }

        public bool TryGetValue(string key, out object value)
        {
            return customProperties.TryGetValue(GetFixedKey(key), out value);
        }

        /// <summary>
        /// Wraps the given dictionary itself rather than a copy, and its keys are used as they
        /// stand without prefixing; null becomes an empty dictionary.
        /// </summary>
        public static implicit operator CustomProperties(Dictionary<string, object> customProperties)
        {
            return new CustomProperties { customProperties = customProperties ?? new Dictionary<string, object>() };
        }

        public static implicit operator Dictionary<string, object>(CustomProperties customProperties)
        {
            // Hands out the inner dictionary itself, so changes made through it show up in this
            // instance.
            return customProperties.customProperties;
        }

        public T Get<T>(string key, T defaultValue)
        {
            Type type = typeof(T);
            key = GetFixedKey(key);

            if (!customProperties.ContainsKey(key))
            {
                return defaultValue;
            }

            // Enums are rebuilt from the value's string form, so a stored "Red" or a stored enum
            // member both parse; a null or empty value yields defaultValue.
            if (type.IsEnum)
            {
                string value = customProperties[key]?.ToString();

                if (!string.IsNullOrEmpty(value))
                {
                    return (T)Enum.Parse(type, value);
                }

                return defaultValue;
            }

            object result = customProperties[key];

            if (result == null)
            {
                // A key present with a null value gives default(T), not the caller's defaultValue.
                return default(T);
            }

            if (type.IsValueType)
            {
                if (result is string)
                {
                    // Looks up the first public method named TryParse on the underlying type, so
                    // Nullable<int> parses as int; for Get<int>("count", 0) with "42" stored,
                    // TryParse fills parameters[1] with 42.
                    MethodInfo tryParseMethod = (Nullable.GetUnderlyingType(type) ?? type).GetMethodInfos(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Where(x => x.Name == "TryParse").FirstOrDefault();
                    object[] parameters = new object[2] { result.ToString(), null };
                    var ok = tryParseMethod?.Invoke(null, parameters);

                    if (ok is bool && (bool)ok)
                    {
                        return (T)parameters[1];
                    }

                    return default(T);
                }

                // Non-string values are converted numerically, e.g. a stored long 5 read as int
                // gives 5.
                return (T)Convert.ChangeType(customProperties[key], type);
            }

            Type customPropertiesType = result.GetType();

            if (type.IsAssignableFrom(customPropertiesType))
            {
                return (T)result;
            }

            // A reference-typed value that isn't assignable to T yields defaultValue rather than
            // throwing.
            return defaultValue;
        }

        private static string GetFixedKey(string key)
        {
            // Throws if key is null; "name" becomes "_name", while "_name" stays as is.
            if (key.StartsWith("_"))
            {
                return key;
            }

            return string.Format("_{0}", key);
        }

        private static string GetUnfixedKey(string key)
        {
            if (key.StartsWith("_"))
            {
                // Strips exactly one leading underscore, so "_name" gives "name" and "__x" gives
                // "_x".
                return key.Substring(1);
            }

            return key;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Yields the stored prefixed keys, not the names callers passed in.
            foreach (KeyValuePair<string, object> item in customProperties)
            {
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public CustomProperties ShallowCopy()
        {
            // The new dictionary shares the value objects, so mutating a value is visible in both
            // instances.
            return new CustomProperties { customProperties = customProperties.ToDictionary(x => x.Key, x => x.Value) };
        }

        /// <summary>
        /// Copies each value through JSON into a new object of the value's own type.
        /// </summary>
        public CustomProperties DeepCopy()
        {
            CustomProperties clone = new CustomProperties();

            foreach (var item in customProperties)
            {
                // Null values stay null, since there is no runtime type to convert back to.
                clone.customProperties[item.Key] = item.Value == null ? null : JToken.FromObject(item.Value).ToObject(item.Value.GetType());
            }

            return clone;
        }

        public JObject ToJObject()
        {
            JObject result = new JObject();

            foreach (var item in customProperties)
            {
                result.Add(item.Key, JToken.FromObject(item.Value));
            }

            return result;
        }

        public JObject ToJObjectNoUnderscore()
        {
            JObject result = new JObject();

            foreach (var item in customProperties)
            {
                // Drops the key prefix for export, so "_name" is written as "name".
                result.Add(GetUnfixedKey(item.Key), JToken.FromObject(item.Value));
            }

            return result;
        }
    }
}
