using System;
using System.Globalization;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// DateTimeUtils class is used for converting DateTime
    /// </summary>
    public class DateTimeUtils
    {
        /*
         * Parse any date formats
         */
        public static DateTime Parse(string s)
        {
            // The round-trip style keeps a trailing Z or offset in the text as the value's kind
            // instead of turning it into local time; a date with no offset comes back Unspecified.
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
	    
        /// <summary>
        /// Get time zone. For example: UTC+8:00
        /// </summary>
        /// <returns></returns>
        public static string GetTimeZone()
        {
            DateTime now = DateTime.Now;
            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
            int minutes = (int)offset.TotalMinutes;
            if (minutes == 0)
            {
                return "UTC";
            }

            // The offset is split as a whole number of minutes. For example, -330 minutes gives
            // sign '-', 5 hours and 30 minutes, "UTC-05:30"; 480 gives "UTC+08:00".
            char sign = minutes > 0 ? '+' : '-';
            minutes = Math.Abs(minutes);
            int hours = minutes / 60;
            minutes %= 60;

            return "UTC" + sign + hours.ToString("d2") + ":" + minutes.ToString("d2");
        }

        /// <summary>
        /// Get long date string with timezone for whole system
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static string GetLongDateTimeString(DateTime dt, CultureInfo culture)
        {
            // The "zzz" pattern adds the machine's local offset such as " +08:00", even when dt is
            // a UTC value, so the suffix may not match the time shown.
            return dt.ToString("F", culture) + dt.ToString(" zzz", culture);
        }
    }
}
