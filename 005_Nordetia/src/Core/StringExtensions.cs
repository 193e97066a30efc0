using System;
using System.Runtime.CompilerServices;

namespace Nordetia.Core
{
    /// <summary>
    /// Provides useful string extension methods.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Adds a suffix to a string if it doesn't already end with it.
        /// </summary>
        /// <param name="str">String to add the suffix to.</param>
        /// <param name="ending">Suffix to add to the string.</param>
        public static string WithEnding(this string str, string ending)
        {
            // A null input yields just the suffix.
            if (str == null)
                return ending;

            string result = str;

            // Right() is 1-indexed, so include these cases
            // * Append no characters
            // * Append up to N characters, where N is ending length
            for (int i = 0; i <= ending.Length; i++)
            {
                // Tries appending 0, 1, ... characters of the suffix, so a partial overlap is
                // reused; "C:\a\" with "\" stays as is, and "ab" with "bc" becomes "abc".
                string tmp = result + ending.Right(i);
                if (tmp.EndsWith(ending))
                    return tmp;
            }

            return result;
        }

        public static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Length is less than zero");
            }

            // A length at or past the string's length returns the whole string.
            return (length < value.Length) ? value.Substring(value.Length - length) : value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Left(this string value, int length)
        {
            // Returns null or empty input as is, and any string no longer than length, before the
            // negative check.
            if (String.IsNullOrEmpty(value) || value.Length <= length)
            {
                return value;
            }

            if (length < 0)
            {
                return String.Empty;
            }

            return value.Substring(0, Math.Min(length, value.Length));
        }
    }
}
