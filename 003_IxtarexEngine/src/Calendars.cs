/*
 * Holds one shared, static instance each of the Thai Buddhist and Umm al-Qura calendars.
 */
namespace Ixtarex.Engine
{
	public static class Calendars
	{
		public static System.Globalization.ThaiBuddhistCalendar	ThaiBuddhistCalendar = new System.Globalization.ThaiBuddhistCalendar();
		public static System.Globalization.UmAlQuraCalendar		UmAlQuraCalendar = new System.Globalization.UmAlQuraCalendar();
	}
}
