using System;

namespace Nordetia.Core.Utility
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Determine whether this instance contains a time component.
        /// </summary>
        /// <returns>True if instance has a time component, otherwise false.</returns>
        public static bool HasTime(this DateTime? dateTime)
        {
            // Seconds are ignored, so 00:00:30 counts as having no time.
            return dateTime != null && (dateTime.Value.Hour != 0 || dateTime.Value.Minute != 0);
        }
        /// <summary>
        /// Returns a string of the DateTime but only if it is set, otherwise it will return empty string.
        /// </summary>
        /// <param name="dateTime">Important (Do not remove): The DateTime property is nullable and can be null.</param>
        public static string ToString(this DateTime? dateTime, string format)
        {
            // Null and DateTime.MinValue both give an empty string, so an unset date prints
            // nothing.
            string resultDate = (dateTime.HasValue && dateTime.Value > DateTime.MinValue) ? dateTime.Value.ToString(format) : string.Empty;
            return resultDate;
        }
        /// <summary>
        /// Returns a string of the DateTime formatted based on a condition.
        /// If DateTime hours and minutes values are not equal to 0, then we assume the datetime has a time.
        /// </summary>
        /// <param name="dateTime">Important (Do not remove): The DateTime property is nullable and can be null.</param>
        public static string FormatWithTimeCondition(this DateTime? dateTime, string formatWithTime, string formatWithoutTime)
        {
            // Chooses the format by HasTime, so a value at exactly midnight uses
            // formatWithoutTime.
            string result = dateTime.HasTime() ? dateTime.ToString(formatWithTime) : dateTime.ToString(formatWithoutTime);
            return result;
        }
    }
}
