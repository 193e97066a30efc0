using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// The keywords (tags) of an image. Tags are compared and added by their full text.
    /// </summary>
    public class TagList : List<Tag>
    {
        public TagList()
        {
        }

        /// <summary>
        /// A null list of names gives an empty TagList.
        /// </summary>
        public TagList(IEnumerable<string> names)
        {
            if (names != null)
            {
                foreach (var name in names)
                {
                    Add(name);
                }
            }
        }

        public void Add(string fullName)
        {
            Add(new Tag(fullName));
        }

        public bool Contains(string fullName)
        {
            return this.Any(t => t.FullName == fullName);
        }

        public string[] ToStringArray()
        {
            return this.Select(t => t.FullName).ToArray();
        }
    }

    /// <summary>
    /// One keyword. FullName is the text as stored; a hierarchical keyword ("Places/Paris") keeps
    /// its path there, and Name is its last part ("Paris").
    /// </summary>
    public class Tag
    {
        public Tag(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(FullName))
                {
                    return FullName;
                }
                var separator = FullName.LastIndexOfAny(new[] { '/', '|' });
                return separator >= 0 ? FullName.Substring(separator + 1) : FullName;
            }
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
