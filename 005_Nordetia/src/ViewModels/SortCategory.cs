/*
 * Unchangeable pairing of a display label with its sort descriptions. The constructor stores the
 * array as passed, without copying it.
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
            this.SortDescriptions = sortDescriptions;
            this.Label = label;
        }
    }
}
