using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Specific grammatical rules used for the French language.
	/// </summary>
	public class FrenchNonBreakingSpaceGrammaticalRule : IGramticalRule
	{
		private static Regex Regex = new Regex(Pattern);
		/// <summary>
		/// A whitespace character directly before one of these signs is swapped for a non-breaking
		/// space.
		/// </summary>
		public const string Pattern = @"\s[!?:;%$\-+]";

		public static string Evaluator(Match match)
		{
			// Keeps the matched sign and drops the leading whitespace character, e.g. " !" becomes
			// NBSP + "!".
			return LanguageInfo.NBSP + match.Value.Substring(1);
		}

		public string ApplyRule(string str)
		{
			return Regex.Replace(str, Evaluator);
		}
	}

	/// <summary>
	/// Specific grammatical rules used for the Chinese language.
	/// </summary>
	public class ChineseCommaAndExclamationMarkGrammaticalRule : IGramticalRule
	{
		private static Regex Regex = new Regex(Pattern);
		public const string Pattern = @"\s[！，]";

		/// <summary>
		/// Exclamation mark Fullwidth
		/// http://www.charbase.com/ff01-unicode-exclamation-mark-fullwidth
		/// </summary>
		public const char ExclamationMark = '！';

		/// <summary>
		/// Fullwidth comma
		/// http://www.charbase.com/ff0c-unicode-fullwidth-comma 
		/// </summary>
		public const char Comma = '，';

		public static string Evaluator(Match match)
		{
			// The whitespace before a full-width exclamation mark or comma is dropped: the mark
			// carries its own spacing.
			char c = match.Value[1];
			switch (c)
			{
				case ExclamationMark: return ExclamationMark.ToString();
				case Comma: return Comma.ToString();
			}
			return match.Value;
		}

		public string ApplyRule(string str)
		{
			return Regex.Replace(str, Evaluator);
		}
	}

	/// <summary>
	/// Specific grammatical rules used for the Thai language.
	/// </summary>
	public class ThaiNonBreakingSpaceBeforeๆRule : IGramticalRule
	{
		private static Regex Regex = new Regex(Pattern);
		/// <summary>
		/// Matches whitespace directly before the Thai repetition mark.
		/// </summary>
		public const string Pattern = @"\s[ๆ]";

		public static string Evaluator(Match match)
		{
			return LanguageInfo.NBSP + match.Value.Substring(1);
		}

		public string ApplyRule(string str)
		{
			return Regex.Replace(str, Evaluator);
		}
	}

	/// <summary>
	/// Specific grammatical rules used for the Thai language.
	/// </summary>
	public class ThaiForeignWordsGrammaticalRule : IGramticalRule
	{
		/// <summary>
		/// The input must be non-empty, because First() and Last() throw on an empty string.
		/// </summary>
		public string ApplyRule(string str)
		{
			bool addSpaceFirst = false;
			bool addSpaceLast = false;

			int firstChar = str.First();
			int lastChar = str.Last();
			foreach (var unicodeRange in LanguageInfo.Thai.UnicodeRanges)
			{
				if (unicodeRange.UnicodeBegin <= firstChar && firstChar <= unicodeRange.UnicodeEnd)
				{
					addSpaceFirst = true;
				}
				if (unicodeRange.UnicodeBegin <= lastChar && lastChar <= unicodeRange.UnicodeEnd)
				{
					addSpaceLast = true;
				}
			}

			// Pads with a space on the side whose end character is not Thai. For example, "abc"
			// becomes " abc ", and Thai text on both ends stays unchanged.
			var space1 = addSpaceFirst ? "" : " ";
			var space2 = addSpaceLast ? "" : " ";

			str = $"{space1}{str}{space2}";

			return str;
		}
	}
}
