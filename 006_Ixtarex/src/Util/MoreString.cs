using System;
using System.Globalization;
using System.Text;

namespace Ixtarex.Util
{
    public static class MoreString
    {
        /// <summary>
        /// string.Format with the invariant culture.
        /// </summary>
        public static string X(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Cuts the text to at most maxLength characters; null stays null.
        /// </summary>
        public static string Truncate(this string text, int maxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Replaces every occurrence of any of the given characters.
        /// </summary>
        public static string Replace(this string text, char[] oldChars, char newChar)
        {
            var sb = new StringBuilder(text);
            foreach (char c in oldChars)
                sb.Replace(c, newChar);
            return sb.ToString();
        }
    }
}
