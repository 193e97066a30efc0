/*
 * Pairs a display label with the sort descriptions it applies, both fixed at construction; the
 * array is stored as given, not copied.
 */
using Nordetia.Core.Collections;

namespace Nordetia.ViewModels
{
    public class SortCategory
    {
        public SortDescription[] SortDescriptions { get; private set; }
        public string Label { get; private set; }

        public SortCategory(string label, SortDescription[] sortDescriptions)
        {
            SortDescriptions = sortDescriptions;
            Label = label;
        }
    }
}
