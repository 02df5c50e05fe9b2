using System.Linq;

namespace Ixtarex.Engine
{
	public class CultureUtils
	{
		/// <summary>
		/// Return true if the string contain only characters from currencies unicode ranges and punctuation
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static bool IsMoney(string str)
		{
			// A string with no currency characters is never money, even if it holds only digits.
			if (!LanguageInfo.Currencies.ContainsCharactersFromThisLanguage(str))
				return false;

			char[] separator = new[] { '.', ',', ':' };
			char[] numbers = "0123456789".ToCharArray();

			str = LanguageInfo.Currencies.RemoveCharactersFromThisLanguage(str);
			// Except yields distinct characters, which is enough here because only what remains
			// matters.
			str = new string(str.Except(separator).ToArray());
			str = new string(str.Except(numbers).ToArray());

			// Money only if nothing but whitespace is left, e.g. "$1,50" leaves nothing.
			return string.IsNullOrWhiteSpace(str);

		}
	}
}
