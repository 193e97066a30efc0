/*
 * Joins collections into comma strings, reverses the byte order of an int, and classifies
 * exceptions. The SQLite and image tests check every nested exception through
 * EnumerateExceptionTree, so a match wrapped inside other exceptions still counts.
 * IsTaskCancelledException looks only at the exception and the flattened contents of a top-level
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Nordetia.Core
{
    public static class Extensions
    {
        public static string ToCommaSeparatedString<T>(this ICollection<T> collection)
        {
            // A null collection gives null and an empty one gives an empty string; elements are
            // joined with "," and no spaces.
            return collection != null ? string.Join(",", collection.ToArray()) : null;
        }

        public static int SwapEndianness(this int value)
        {
            var b1 = (value >> 0) & 0xff;
            var b2 = (value >> 8) & 0xff;
            var b3 = (value >> 16) & 0xff;
            var b4 = (value >> 24) & 0xff;

            // Example: 0x11223344 becomes 0x44332211. Masking each byte with 0xff keeps the sign
            // bits of a negative value out of the result.
            return b1 << 24 | b2 << 16 | b3 << 8 | b4 << 0;
        }
        public static bool IsTaskCancelledException(this Exception ex)
        {
            // Only TaskCanceledException matches; a plain OperationCanceledException, its base
            // type, returns false.
            if (ex is TaskCanceledException)
                return true;

            if (ex is AggregateException ae)
            {
                foreach (var i in ae.Flatten().InnerExceptions)
                {
                    if (i is TaskCanceledException)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if the exception (or any inner exception) indicates SQLite busy/locked.
        /// Used for retry logic when DB is on a network share and multiple processes contend.
        /// </summary>
        public static bool IsSqliteBusyOrLockedException(this Exception ex)
        {
            if (ex == null)
                return false;

            // For each exception the message checks run before the error-code check, and the first
            // hit ends the walk.
            foreach (var current in EnumerateExceptionTree(ex))
            {
                var message = current.Message ?? string.Empty;
                if (message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("database is busy", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("SQLite Error 5", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // The property is read by reflection, so any exception type with a SqliteErrorCode
                // property is checked. An enum equal to 5, a value whose text is "Busy", or an int
                // 5 all count.
                var codeProp = current.GetType().GetProperty("SqliteErrorCode");
                if (codeProp != null)
                {
                    var codeVal = codeProp.GetValue(current);
                    if (codeVal != null)
                    {
                        if (codeVal is Enum && Convert.ToInt32(codeVal) == 5)
                            return true;
                        if (string.Equals(codeVal.ToString(), "Busy", StringComparison.OrdinalIgnoreCase))
                            return true;
                        if (codeVal is int code && code == 5)
                            return true;
                    }
                }
            }
            return false;
        }

        public static bool IsUnsupportedOrUnreadableImageException(this Exception ex)
        {
            if (ex == null)
                return false;

            foreach (var current in EnumerateExceptionTree(ex))
            {
                var message = current.Message ?? string.Empty;
                // Matching is a case-insensitive substring search on the message of each exception
                // in the tree.
                if (message.IndexOf("file type was not supported", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("Unsupported file type", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static IEnumerable<Exception> EnumerateExceptionTree(Exception ex)
        {
            if (ex == null)
                yield break;

            // The explicit stack gives a depth-first walk. Flattened AggregateException children
            // are pushed in order, so they come out last-first, and an AggregateException's own
            // InnerException is not followed separately.
            var stack = new Stack<Exception>();
            stack.Push(ex);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;

                if (current is AggregateException ae)
                {
                    foreach (var inner in ae.Flatten().InnerExceptions)
                        stack.Push(inner);
                }
                else if (current.InnerException != null)
                {
                    stack.Push(current.InnerException);
                }
            }
        }
    }
}
