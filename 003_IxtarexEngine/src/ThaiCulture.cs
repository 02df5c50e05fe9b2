namespace Ixtarex.Engine
{
    public class ThaiCulture : System.Globalization.CultureInfo
    {
        /// <summary>
        /// The culture is Thai, with its date formatting driven by the given calendar.
        /// </summary>
        public ThaiCulture(System.Globalization.Calendar calendar)
            : base("th")
        {
            DateTimeFormat.Calendar = calendar;
        }
    }
}
