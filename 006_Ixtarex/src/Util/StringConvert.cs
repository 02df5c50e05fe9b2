using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Ixtarex.Util
{
    /// <summary>
    /// Converts ValueTypes to string and vice-versa.
    /// </summary>
    public static class StringConvert
    {
        /// <summary>
        /// Tries to parse a string to a value of type T.
        /// </summary>
        /// <typeparam name="T">The type of the value to parse.</typeparam>
        /// <param name="stringValue">The string to parse.</param>
        /// <param name="value">[out] The resulting value.</param>
        /// <returns>False if value can't be parsed from string otherwise true.</returns>
        public static bool TryParseString<T>(string stringValue, ref T value)
        {
            // Each step is tried in turn and the first one that applies wins. Any exception inside
            // makes the method return false, and value may then already have been overwritten.
            Type type = typeof(T);

            try
            {
                if (MoreReflection.IsPrimitive(type))
                {
                    // Uses the invariant culture, so "1.5" parses the same on every machine.
                    value = (T)Convert.ChangeType(stringValue, type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (MoreReflection.IsEnum(type))
                {
                    // Enum names must match case; a number string is also accepted.
                    value = (T)Enum.Parse(type, stringValue);
                    return true;
                }

                // Casts the current value, not the type. A null reference-type value skips this
                // step even when T implements the interface.
                IStringConvertible<T> stringConvertible = value as IStringConvertible<T>;
                if (stringConvertible != null)
                {
                    // FromString fills in the instance itself; for a struct that is a boxed
                    // copy, so value is assigned back from it.
                    bool parsed = stringConvertible.FromString(stringValue);
                    value = (T)stringConvertible;
                    return parsed;
                }

                TypeConverter converter = TypeDescriptor.GetConverter(type);
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                {
                    // ConvertFrom with no culture argument uses the current culture.
                    value = (T)converter.ConvertFrom(stringValue);
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Converts a value ot a string.
        /// </summary>
        /// <typeparam name="T">The type of the value to convert.</typeparam>
        /// <param name="value">The value to convert.</param>
        /// <returns>The resulting string.</returns>
        public static string ToString<T>(T value)
        {
            // Primitives and enums are formatted with the invariant culture, the same culture
            // TryParseString parses with, so values such as decimals round trip.
            Type type = typeof(T);
            if (MoreReflection.IsPrimitive(type) || MoreReflection.IsEnum(type))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is IStringConvertible<T>)
            {
                return ((IStringConvertible<T>)value).ToString();
            }
            // Looks up the converter from the instance, so a runtime subtype's converter can
            // apply. A null value makes this throw.
            TypeConverter converter = TypeDescriptor.GetConverter(value);
            if (converter != null && converter.CanConvertTo(typeof(string)))
            {
                return (string)converter.ConvertTo(value, typeof(string));
            }

            // Last chance. Call ToString on the value.
            // You never know ...
            return value.ToString();
        }

        /// <summary>
        /// Determines if the type can be converted via ToString.
        /// </summary>
        /// <param name="type">The type to test.</param>
        /// <returns>True if you can call ToString on a value of the given type.</returns>
        public static bool CanConvertTostring(Type type)
        {
            // The checks follow the same order as ToString, so the answer agrees with the path
            // ToString takes.
            if (MoreReflection.IsPrimitive(type) || MoreReflection.IsEnum(type))
            {
                return true;
            }

            Type iStringConvertibleType = typeof(IStringConvertible<>);
            // Tests whether the type implements IStringConvertible of itself.
            Type specificIStringConvertibleType = iStringConvertibleType.MakeGenericType(type);
            if (specificIStringConvertibleType.IsAssignableFrom(type))
            {
                return true;
            }

            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter != null && converter.CanConvertTo(typeof(string)))
            {
                return true;
            }

            // True only when the type, or a base below object, overrides the public ToString.
            return type.GetMethod("ToString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).DeclaringType != typeof(object);
        }

        /// <summary>
        /// Determines if the type can be converted from a string.
        /// </summary>
        /// <param name="type">The type to test.</param>
        /// <returns>True if an equivalent of ValueType(string) exists.</returns>
        public static bool CanConvertFromString(Type type)
        {
            // The checks mirror TryParseString, except for the IStringConvertible test, which is
            // made on the type here.
            if (MoreReflection.IsPrimitive(type) || MoreReflection.IsEnum(type))
            {
                return true;
            }

            Type iStringConvertibleType = typeof(IStringConvertible<>);
            Type specificIStringConvertibleType = iStringConvertibleType.MakeGenericType(type);
            if (specificIStringConvertibleType.IsAssignableFrom(type))
            {
                return true;
            }

            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter != null && converter.CanConvertFrom(typeof(string)))
            {
                return true;
            }

            return false;
        }
    }
}
