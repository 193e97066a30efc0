/*
 * Small general helpers: joining a collection into a comma-separated string, reversing the byte
 * order of an int, and detecting task cancellation in an exception, including one wrapped in
 * AggregateException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Nordetia.Core
{
    public static class Extensions
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string ToCommaSeparatedString<T>(this ICollection<T> collection)
        {
            // A null collection gives null, while an empty one gives an empty string.
            var commaSeparatedString = collection != null ? string.Join(",", collection.ToArray()) : null;
            return commaSeparatedString;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int SwapEndianness(this int value)
        {
            // Each byte is isolated and moved to the mirror position, so 0x11223344 becomes
            // 0x44332211.
            int b0 = (value & 0x000000FF) >> 0;
            int b1 = (value & 0x0000FF00) >> 8;
            int b2 = (value & 0x00FF0000) >> 16;
            // Shifting before masking removes the sign bits that an arithmetic right shift copies
            // in for negative values.
            int b3 = (value >> 24) & 0x000000FF;
            int intLittleEndian = (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
            return intLittleEndian;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsTaskCancelledException(this Exception ex)
        {
            var taskCancelled = ex is TaskCanceledException;
            if (taskCancelled)
            {
                return true;
            }

            var isAggregateException = ex is AggregateException;
            if (isAggregateException)
            {
                var aggregateException = ex as AggregateException;
                // Flatten unwraps nested AggregateExceptions, so a TaskCanceledException at any
                // depth is found; other OperationCanceledException types are not matched.
                foreach (var aggregatedEx in aggregateException.Flatten().InnerExceptions)
                {
                    var innerEx = aggregatedEx is TaskCanceledException;
                    if (innerEx)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }
    }
}
