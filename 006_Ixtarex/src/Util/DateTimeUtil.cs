using System;
using System.Globalization;

namespace Ixtarex.Util
{
    /// <summary>
    /// Conversions between DateTime and the text and number forms the servers use, all in UTC.
    /// </summary>
    public static class DateTimeUtil
    {
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromISO8601(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static DateTime FromEpoch(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }

        public static string ToISO8601(this DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
