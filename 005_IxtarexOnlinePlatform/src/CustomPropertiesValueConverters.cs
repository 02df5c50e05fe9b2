using Newtonsoft.Json;
using System;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Default implementation that use the ToString() method to convert value to string.
    /// </summary>
    public class DefaultCustomPropertiesValueConverter : ICustomPropertiesValueConverter
    {
        /// <summary>
        /// A null value returns null; because TryAdd rejects null first, this is only reached for
        /// non-null values.
        /// </summary>
        public string Convert(object value)
        {
            if (value == null)
                return null;
            return value.ToString();
        }
    }

    /// <summary>
    /// Converter that serialize the object to its JSON value and prepend '_json_:' to the string.
    /// </summary>
    public class JsonInterpretedConverter : ICustomPropertiesValueConverter
    {
        /// <summary>
        /// Marks the value as JSON text. This prefix goes into the string value itself, not into
        /// RequestValue.Prefix.
        /// </summary>
        public const string Prefix = "_json_:";

        public string Convert(object value)
        {
            // Null is serialized as "null", so the result always carries the prefix.
            return $"{Prefix}{JsonConvert.SerializeObject(value)}";
        }
    }
}
