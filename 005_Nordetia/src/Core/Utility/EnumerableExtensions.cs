/*
 * Two sequence helpers: one lazily keeps the first item for each key in input order, the other
 * intersects many sequences by chaining LINQ Intersect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Core.Utility
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<T> DistinctBy<T, T2>(this IEnumerable<T> items, Func<T, T2> key)
		{
			HashSet<T2> hashSet = new HashSet<T2>();
			foreach (T item in items)
			{
				if (hashSet.Add(key(item)))
				{
					yield return item;
				}
			}
		}
        public static IEnumerable<T> Intersect<T>(this IEnumerable<IEnumerable<T>> enumberable)
        {
            // A null or empty outer sequence gives null, while a null or empty inner one gives an
            // empty list.
            if(enumberable == null || enumberable.Count() < 1) return null;
            if (enumberable.Any(x => x == null || x.Count() == 0)) return new List<T>();

            var first = enumberable.First();
            foreach (var item in enumberable.Skip(1))
                first = first.Intersect(item);
            return first;
        }
	}
}
