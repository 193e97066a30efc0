/*
 * A list of people names that skips null or empty entries on Add and compares as an unordered
 * collection. Clone builds a new list holding the same strings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class PeopleList : List<string>, System.ICloneable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeopleList()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeopleList(ReadOnlyCollection<string> readOnlyCollection)
        {
            foreach (var item in readOnlyCollection)
            {
                base.Add(item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public new void Add(string value)
        {
            if (!string.IsNullOrEmpty(value))
                base.Add(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object unknownObject)
        {
            // Equality checks the counts, then that each item of the other list is contained here,
            // so order does not matter. Duplicates are not counted: [a, a, b] equals [a, b, b].
            if (unknownObject is PeopleList)
            {
                var peopleListTo = (unknownObject as PeopleList);
                if (
                    peopleListTo.Count == Count
                    )
                {
                    foreach (var item in peopleListTo)
                    {
                        if (!Contains(item))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Clone()
        {
            var clonedPeopleList = new PeopleList();
            foreach (var item in this)
            {
                // Clone goes through the filtering Add, so it drops null or empty entries kept by
                // the ReadOnlyCollection constructor. The copy's Count can then be smaller than
                // the source's.
                clonedPeopleList.Add(item);
            }
            return clonedPeopleList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // The hash comes from the inherited reference-based implementation, not from the
            // names.
            return base.GetHashCode();
        }
    }
}
