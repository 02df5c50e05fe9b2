/*
 * Maps each code point of the currency Unicode ranges to its best language, filled once on first
 * use.
 */
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public static class CurrencyLanguageMap
	{
		public static Dictionary<int, LanguageInfo> Map = new Dictionary<int, LanguageInfo>();
		static CurrencyLanguageMap()
		{
			foreach (UnicodeRange unicodeRange in LanguageInfo.Currencies.UnicodeRanges)
			{
				for (int i = unicodeRange.UnicodeBegin; i <= unicodeRange.UnicodeEnd; i++)
				{
					var language = LanguageInfo.FindBestLanguageForUnicode(i);
					// A code point repeated across overlapping ranges would make Add throw.
					Map.Add(i, language);
				}
			}
		}
	}
}
