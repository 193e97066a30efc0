using System;

namespace Nordetia.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Appends only the missing tail of the ending. Example: "C:\Lib" with "\" becomes
        /// "C:\Lib\", while "C:\Lib\" is returned unchanged. A null string yields the ending
        /// itself.
        /// </summary>
        public static string WithEnding(this string str, string ending)
        {
            if (str == null)
                return ending;

            var result = str;

            // Right() is 1-indexed, so include these cases
            // * Append no characters
            // * Append up to N characters, where N is ending length
            for (int i = 0; i <= ending.Length; ++i)
            {
                var tmp = result + ending.Right(i);

                if (tmp.EndsWith(ending))
                    return tmp;
            }

            return result;
        }

        /// <summary>Gets the rightmost <paramref name="length" /> characters from a string.</summary>
        /// <param name="value">The string to retrieve the substring from.</param>
        /// <param name="length">The number of characters to retrieve.</param>
        /// <returns>Returns a substring that contains the rightmost chars of a string.</returns>
        public static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), length, "Length is less than zero");
            }

            // A length at or above the string length returns the whole string.
            return length < value.Length ? value.Substring(value.Length - length) : value;
        }
        public static string Left(this string value, int length)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // When the string is not longer than the requested length, it is returned as-is before
            // the negative check, so a negative length only yields empty for strings longer than
            // it.
            if (value.Length <= length)
            {
                return value;
            }
            if (length < 0)
            {
                return string.Empty;
            }
            return value.Substring(0, Math.Min(length, value.Length));
        }
    }

}
