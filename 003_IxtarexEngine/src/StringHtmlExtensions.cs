using System.Collections.Generic;
using System.Net;

namespace Ixtarex.Engine
{
    public static class StringHtmlExtensions
    {
        /// <summary>
        /// Every start index of value in text, in order; overlapping matches count.
        /// </summary>
        public static List<int> AllIndexesOf(this string text, string value)
        {
            var indexes = new List<int>();
            for (int index = text.IndexOf(value); index >= 0; index = text.IndexOf(value, index + 1))
            {
                indexes.Add(index);
            }
            return indexes;
        }

        /// <summary>
        /// The text with the characters that HTML reads as markup escaped.
        /// </summary>
        public static string FormatStringToHtml(this string text)
        {
            return WebUtility.HtmlEncode(text);
        }
    }
}
