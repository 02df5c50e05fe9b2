/*
 * Serializes objects that carry a CustomProperties dictionary so that its entries appear as extra
 * top-level JSON properties beside the object's normal members, and reads them back. On read, the
 * object is populated first, then every property whose name starts with an underscore is copied
 * into CustomProperties. On write, the converter switches itself off for the current thread to
 * obtain the default serialization, then appends each custom entry to the resulting object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// JSON converter for <see cref="ICustomProperties"/>-implementing class.
    /// </summary>
    public class ICustomPropertiesConverter : JsonConverter
    {
        /// <summary>
        /// ThreadStatic, so the guard set in WriteJson affects only the writing thread, and
        /// serializations on other threads still use this converter.
        /// </summary>
        [ThreadStatic]
        static private bool disabled;

        private bool Disabled
        {
            get { return disabled; }
            set { disabled = value; }
        }

        public override bool CanWrite
        {
            get { return !Disabled; }
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ICustomProperties).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A missing target is created through a parameterless constructor, non-public ones
            // included; a JSON null then returns that fresh instance rather than null.
            if (existingValue == null)
                existingValue = Activator.CreateInstance(objectType, true);
            if (reader.TokenType == JsonToken.Null)
                return existingValue;

            ICustomProperties prop = existingValue as ICustomProperties;
            if (prop.CustomProperties == null)
                throw new NullReferenceException("prop.CustomProperties is null");

            JToken jprop = JToken.Load(reader);
            // populate everything unrelated to custom properties first
            jprop.Populate<ICustomProperties>(prop);

            // and only then read custom properties (because ReadJson may be invoked by
            // Newtonsoft.Json.Linq.JToken.CreateReader, and right now I'm inside
            // JTokenReader.ReadObject.)
            JObject jobj = jprop as JObject;
            if (jobj != null)
            {
                foreach (JProperty cprop in jobj.Properties())
                {
                    // Only underscore-prefixed names count as custom; e.g. {"name":"a","_score":3}
                    // stores _score=3 in CustomProperties and does not add name.
                    if (cprop.Name.StartsWith("_"))
                        prop.CustomProperties.AddOrReplace(cprop.Name, cprop.Value.ToObject<object>());
                }
            }

            return prop;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Turning CanWrite off makes FromObject use the default serialization instead of
            // calling this method again. The flag is cleared even if FromObject throws.
            Disabled = true;
            JToken jprop;
            try
            {
                jprop = JToken.FromObject(value);
            }
            finally
            {
                Disabled = false;
            }

            if (jprop == null)
            {
                writer.WriteNull();
                return;
            }

            JObject jobj = jprop as JObject;
            if (jobj == null)
            {
                // Values that serialize to something other than an object, such as a primitive,
                // are written as-is with no custom entries.
                writer.WriteRaw(jprop.ToCompactString());
                return;
            }

            ICustomProperties prop = (ICustomProperties)value;
            if (prop.CustomProperties == null)
                throw new NullReferenceException("prop.CustomProperties is null");

            foreach (var cprop in prop.CustomProperties)
            {
                // JObject.Add throws if the default serialization already produced a property with
                // the same key; a null value is written as JSON null.
                jobj.Add(cprop.Key, cprop.Value != null ? JToken.FromObject(cprop.Value) : null);
            }

            writer.WriteRawValue(jobj.ToCompactString());
        }
    }
}
