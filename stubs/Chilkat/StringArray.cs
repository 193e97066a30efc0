// Stands in for Chilkat's StringArray (not served): an ordered list of strings.
using System.Collections.Generic;

namespace Chilkat
{
    public class StringArray
    {
        private readonly List<string> items = new List<string>();

        public int Count => items.Count;

        public bool Append(string str)
        {
            items.Add(str ?? string.Empty);
            return true;
        }

        /// <summary>
        /// The string at the index, or null past the end.
        /// </summary>
        public string GetString(int index)
        {
            return index >= 0 && index < items.Count ? items[index] : null;
        }

        /// <summary>
        /// One string per line.
        /// </summary>
        public override string ToString()
        {
            return string.Join("\n", items);
        }
    }
}
