using System.Globalization;

namespace Ixtarex.Engine
{
	public class ArabicCulture : System.Globalization.CultureInfo
	{
		/// <summary>
		/// The culture is Modern Standard Arabic as written in Saudi Arabia, whose calendars include
		/// Umm al-Qura, with its date formatting driven by the given calendar.
		/// </summary>
		public ArabicCulture(System.Globalization.Calendar calendar)
			: base(LanguageInfo.ArabicModernStandard.LanguageCode + "-SA")
		{
			DateTimeFormat.Calendar = calendar;
		}
	}
}
