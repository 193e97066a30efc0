/*
 * Formats nullable dates. A missing or DateTime.MinValue date gives an empty string, and the
 * with-time format is chosen only when the hour or minute is non-zero.
 */
using System;

namespace Nordetia.Core.Utility
{
    public static class DateTimeExtensions
    {
        public static bool HasTime(this DateTime? dateTime)
        {
            // Seconds are ignored, so 00:00:30 counts as no time.
            return dateTime.HasValue && (dateTime.Value.Hour != 0 || dateTime.Value.Minute != 0);
        }

        public static string ToString(this DateTime? dateTime, string format)
        {
            return dateTime.HasValue && dateTime.Value > DateTime.MinValue ? dateTime.Value.ToString(format) : string.Empty;
        }

        public static string FormatWithTimeCondition(this DateTime? dateTime, string formatWithTime, string formatWithoutTime)
        {
            return HasTime(dateTime) ? dateTime.ToString(formatWithTime) : dateTime.ToString(formatWithoutTime);
        }
    }
}
