/*
 * Describes each supported language by its Unicode character ranges, number separators, text
 * direction and alignment, and optional text rules, all held in static instances built once.
 * Static fields are set up in the order they are written, so NBSP and every language instance
 * exist before DefaultLanguage and the Languages list refer to them. Lookups scan Languages in
 * list order: by language code, or by the first language whose ranges hold a given character, with
 * English as the fallback. Any and Currencies are built the same way but are not in Languages, so
 * neither lookup ever returns them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ixtarex.Engine
{
	[DebuggerDisplay("Language={Exonym}")]
	public class LanguageInfo
	{
		public string Exonym { get; private set; }
		public string Endonym { get; private set; }
		public string LanguageCode { get; private set; }
		/// <summary>
		/// Matches the language's position in Languages (English 0 through
		/// ChineseTraditionalCantonese 15); Any uses -1 and Currencies -2.
		/// </summary>
		public int LanguageIndex { get; private set; }
		/// <summary>
		/// An empty list means no character ever matches this language, as with German or
		/// Indonesian.
		/// </summary>
		public List<UnicodeRange> UnicodeRanges { get; private set; } = new List<UnicodeRange>();
		public NumberFormatInfo DoubleNumberFormat { get; private set; } = new NumberFormatInfo();
		public NumberFormatInfo IntegerNumberFormat { get; private set; } = new NumberFormatInfo();
		public string NumberFormatTimeSeparator { get; private set; }
		public bool Supported { get; private set; }
		public LocDirection Direction { get; private set; }
		public LocAlignment Alignment { get; private set; }
		public GrammaticalRules Rules { get; private set; }
		public GrammaticalRules NameRules { get; private set; }

		/// <summary>
		/// A new LocParams is built on every read, so changing one does not affect later reads.
		/// </summary>
		public LocParams DefaultLocParams => new LocParams(Alignment, Direction, LocFormattingType.Smart);

		private LanguageInfo() { }

		private LanguageInfo(
			string exonym,
			string endonym,
			string languageCode,
			int languageIndex,
			string numberFormatGroupingSeparator,
			string numberFormatDecimalSeparator,
			string numberFormatTimeSeparator,
			List<UnicodeRange> ranges = null,
			bool supported = true,
			LocDirection direction = null,
			LocAlignment alignment = null,
			GrammaticalRules rules = null,
			GrammaticalRules nameRules = null)
		{
			Exonym = exonym;
			Endonym = endonym;
			LanguageCode = languageCode;
			LanguageIndex = languageIndex;

			// A null ranges argument leaves UnicodeRanges empty rather than null, so the character
			// scans below need no null check.
			if (ranges != null)
				UnicodeRanges.AddRange(ranges);

			// The number and currency separators are the language's; percent separators keep the
			// NumberFormatInfo defaults.
			DoubleNumberFormat.NumberGroupSeparator = DoubleNumberFormat.CurrencyGroupSeparator = numberFormatGroupingSeparator;
			DoubleNumberFormat.NumberDecimalSeparator = DoubleNumberFormat.CurrencyDecimalSeparator = numberFormatDecimalSeparator;

			// Only the currency group separator and a digit count of zero are set here; the plain
			// number separators keep the NumberFormatInfo defaults.
			IntegerNumberFormat.CurrencyGroupSeparator = numberFormatGroupingSeparator;
			IntegerNumberFormat.CurrencyDecimalDigits = 0;

			NumberFormatTimeSeparator = numberFormatTimeSeparator;

			Supported = supported;
			// Null direction or alignment falls back to the Default instances, so these properties
			// are never null, unlike Rules and NameRules.
			Direction = direction ?? LocDirection.Default;
			Alignment = alignment ?? LocAlignment.Default;
			Rules = rules;
			NameRules = nameRules;
		}

		/// <summary>
		/// Returns true at the first character that lies in any range; a null or empty string, or a
		/// language with no ranges, gives false.
		/// </summary>
		public bool ContainsCharactersFromThisLanguage(string str)
		{
			str = str ?? string.Empty;

			foreach (var c in str)
			{
				foreach (var range in UnicodeRanges)
				{
					if (range.IsInRange(c))
						return true;
				}
			}

			return false;
		}

		public string RemoveCharactersFromThisLanguage(string str)
		{
			// Null is treated as empty, so the result is "" rather than null.
			str = str ?? string.Empty;

			var sb = new StringBuilder();

			foreach (var c in str)
			{
				var result = false;

				// Every range is checked with no early exit; a character is dropped if any range
				// holds it. With French's À..ÿ range, "Café" becomes "Caf".
				foreach (var range in UnicodeRanges)
					result |= range.IsInRange(c);

				if (!result)
					sb.Append(c);
			}

			return sb.ToString();
		}

		public CultureInfo CultureInfo
		{
			get
			{
				// The culture is built on first read and cached in the field below, so later reads
				// return the same object.
				if (cultureInfo == null)
				{
					// "zt" is not passed to the CultureInfo constructor as it stands; it is mapped
					// to zh-Hant. Arabic and Thai get their own culture types with set calendars.
					if (LanguageCode == "zt")
						cultureInfo = new CultureInfo("zh-Hant");
					else if (LanguageCode == "ar")
						cultureInfo = new ArabicCulture(Calendars.UmAlQuraCalendar);
					else if (LanguageCode == "th")
						cultureInfo = new ThaiCulture(Calendars.ThaiBuddhistCalendar);
					else
						cultureInfo = new CultureInfo(LanguageCode);
				}

				return cultureInfo;
			}
		}
		private CultureInfo cultureInfo;

		/// <summary>
		/// Returns the input unchanged when there are no rules or when ApplyRules returns null.
		/// </summary>
		public string ApplyGrammaticalRules(string str) => Rules?.ApplyRules(str) ?? str;

		public string ApplyNameGrammaticalRules(string str) => NameRules?.ApplyRules(str) ?? str;

		/// <summary>
		/// Only searches Languages, so "**" or an unknown code gives null.
		/// </summary>
		public static LanguageInfo FindLanguage(string languageCode) => Languages.FirstOrDefault(x => x.LanguageCode == languageCode);

		public static LanguageInfo FindBestLanguageForUnicode(int unicode)
		{
			// The code point is cast to a single UTF-16 char before the range checks.
			var txt = new string(new char[] { (char)unicode });

			// List order settles overlaps. 'Ç' (U+00C7) is in both French's À..ÿ range and
			// Turkish's ranges, but French comes first and wins. 'Ğ' (U+011E) is outside French's
			// range and goes to Turkish.
			foreach (var language in Languages)
			{
				if (language.ContainsCharactersFromThisLanguage(txt))
					return language;
			}

			return DefaultLanguage;
		}

		/// <summary>
		/// Must stay above the languages that pass it as a separator; static fields initialised
		/// earlier would read it as null.
		/// </summary>
		public static string NBSP = "\u00A0";

		/// <summary>
		/// Has no ranges, so it matches no character.
		/// </summary>
		public static LanguageInfo Any = new LanguageInfo("Any", "Any", "**", -1, ",", ".", ":");
		/// <summary>
		/// The shared code "**" is never found by FindLanguage, because this instance is not in
		/// Languages.
		/// </summary>
		public static LanguageInfo Currencies = new LanguageInfo("Currency", "Currency", "**", -2, ",", ".", ":",
			new List<UnicodeRange>()
		{
			new UnicodeRange('$', '$'),
			new UnicodeRange('¢', '¥'),
			new UnicodeRange('֏', '֏'),
			new UnicodeRange('؋', '؋'),
			new UnicodeRange('\u09F2', '\u09F3'),
			new UnicodeRange('\u09FB', '\u09FB'),
			new UnicodeRange('\u0AF1', '\u0AF1'),
			new UnicodeRange('\u0BF9', '\u0BF9'),
			new UnicodeRange('฿', '฿'),
			new UnicodeRange('\u17DB', '\u17DB'),
			new UnicodeRange('\u20A0', '\u20BF'),
			new UnicodeRange('\uA838', '\uA838'),
			new UnicodeRange('\uFDFC', '\uFDFC'),
			new UnicodeRange('\uFE69', '\uFE69'),
			new UnicodeRange('＄', '＄'),
			new UnicodeRange('￠', '￡'),
			new UnicodeRange('￥', '￦')
		});

		/// <summary>
		/// English is checked first in lookups, so its two currency-sign ranges are claimed before
		/// any other language can match them.
		/// </summary>
		public static LanguageInfo English = new LanguageInfo("English", "English", "en", 0, ",", ".", ":",
			new List<UnicodeRange>()
		{
			new UnicodeRange(8363, 8363), //₫
			new UnicodeRange(8369, 8369) //₱
		});

		public static LanguageInfo French = new LanguageInfo("French", "Français", "fr", 1, NBSP, ".", ":",
			new List<UnicodeRange>() { new UnicodeRange('À', 'ÿ') },
			rules: new GrammaticalRules { new FrenchNonBreakingSpaceGrammaticalRule() });

		/// <summary>
		/// Has no ranges, so FindBestLanguageForUnicode never picks German; it is only reached by
		/// code.
		/// </summary>
		public static LanguageInfo German = new LanguageInfo("German", "Deutsch", "de", 2, ".", ",", ":");

		public static LanguageInfo Italian = new LanguageInfo("Italian", "Italiano", "it", 3, ".", ",", ":");

		public static LanguageInfo Spanish = new LanguageInfo("Spanish", "Español", "es", 4, NBSP, ".", ":");

		public static LanguageInfo Japanese = new LanguageInfo("Japanese", "日本語", "ja", 5, ",", ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('¥', '¥'),
				new UnicodeRange('\u3000', '\u30FF'),
				new UnicodeRange('\uFFE5', '\uFFE5')
			});

		public static LanguageInfo Korean = new LanguageInfo("Korean", "한국어", "ko", 6, ",", ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('가', '\uD7AF'),
				new UnicodeRange('ᄀ', 'ᇿ'),
				new UnicodeRange('\u3130', '㆏'),
				new UnicodeRange('㈀', '㏿')
			});

		/// <summary>
		/// The full-width colon range makes text holding it count as simplified Chinese.
		/// </summary>
		public static LanguageInfo ChineseSimplifiedMandarin = new LanguageInfo("ChineseSimplifiedMandarin", "简体中文", "zh", 7, ",", ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('\u3100', '\u312F'),
				new UnicodeRange('一', '鿿'),
				new UnicodeRange('㐀', '\u4DFF'),
				new UnicodeRange('：', '：')
			},
			rules: new GrammaticalRules { new ChineseCommaAndExclamationMarkGrammaticalRule() }
			);

		public static LanguageInfo Portuguese = new LanguageInfo("Portuguese", "Português", "pt", 8, ",", ".", ":");

		public static LanguageInfo Russian = new LanguageInfo("Russian", "Русский язык", "ru", 9, NBSP, ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('Ѐ', '\u052F'),
				new UnicodeRange('₽', '₽'),
				new UnicodeRange('\u2DE0', '\u2DFF'),
				new UnicodeRange('Ꙁ', '\uA69F'),
				new UnicodeRange('ᲀ', '᲏'),
				new UnicodeRange('\u1D2B', '\u1D2B'),
				new UnicodeRange('ᵸ', 'ᵸ'),
				new UnicodeRange('︮', '︯')
			});

		public static LanguageInfo Turkish = new LanguageInfo("Turkish", "Türkçe", "tr", 10, ".", ",", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('Ç', 'Ç'),
				new UnicodeRange('Ö', 'Ö'),
				new UnicodeRange('Ü', 'Ü'),
				new UnicodeRange('ç', 'ç'),
				new UnicodeRange('ö', 'ö'),
				new UnicodeRange('ü', 'ü'),
				new UnicodeRange('Ğ', 'ğ'),
				new UnicodeRange('İ', 'ı'),
				new UnicodeRange('Ş', 'ş')
			});

		/// <summary>
		/// Only this language sets a right-to-left direction; all the others use
		/// LocDirection.Default.
		/// </summary>
		public static LanguageInfo ArabicModernStandard = new LanguageInfo("ArabicModernStandard", "اللغة العربية الفصحى", "ar", 11, ",", ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('\u0600', '\u08FF') // Arabic: U+0600..U+06FF + Arabic Supplement: U+0750..U+077F + Arabic Extended-A: U+08A0..U+08FF
			},
			direction: LocDirection.RightToLeft);

		/// <summary>
		/// Thai sets NameRules as well as Rules, so ApplyNameGrammaticalRules changes Thai text and
		/// returns other languages' text unchanged.
		/// </summary>
		public static LanguageInfo Thai = new LanguageInfo("Thai", "ภาษาไทย", "th", 12, ",", ".", ":",
			new List<UnicodeRange>()
			{
				new UnicodeRange('\u0E00', '\u0E7F')
			},
			rules: new GrammaticalRules { new ThaiNonBreakingSpaceBeforeๆRule() },
			nameRules: new GrammaticalRules { new ThaiForeignWordsGrammaticalRule() }
			);
		public static LanguageInfo Indonesian = new LanguageInfo("Indonesian", "Bahasa Indonesia", "id", 13, ".", ",", ":");
		/// <summary>
		/// Still listed in Languages and found by FindLanguage; only the Supported flag marks it.
		/// </summary>
		public static LanguageInfo Vietnamese = new LanguageInfo("Vietnamese", "tiếng việt", "vi", 14, ",", ".", ":", supported: false);

		/// <summary>
		/// Has no ranges, so characters shared with simplified Chinese always resolve to
		/// ChineseSimplifiedMandarin. Its culture comes from the zt-to-zh-Hant mapping in
		/// CultureInfo.
		/// </summary>
		public static LanguageInfo ChineseTraditionalCantonese = new LanguageInfo("ChineseTraditionalCantonese", "繁體中文", "zt", 15, ",", ".", ":",
			rules: new GrammaticalRules { new ChineseCommaAndExclamationMarkGrammaticalRule() }
			);

		/// <summary>
		/// Must follow English in the file; placed earlier, it would read English before English is
		/// set and hold null.
		/// </summary>
		public static LanguageInfo DefaultLanguage = English;

		/// <summary>
		/// The order here drives both lookups and matches each entry's LanguageIndex.
		/// </summary>
		public static List<LanguageInfo> Languages = new List<LanguageInfo>()
		{
			English,
			French,
			German,
			Italian,
			Spanish,
			Japanese,
			Korean,
			ChineseSimplifiedMandarin,
			Portuguese,
			Russian,
			Turkish,
			ArabicModernStandard,
			Thai,
			Indonesian,
			Vietnamese,
			ChineseTraditionalCantonese
		};
	}
}
