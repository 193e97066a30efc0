using System.Collections.Generic;
using System.Globalization;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Helpers for the location-based person group feature. A group is a geographic place (e.g. Disney Park),
    /// and each member is a person cluster. Auto-generated cluster names follow the fixed pattern
    /// "&lt;GroupName&gt;_person_&lt;N&gt;", where N is a four-digit counter per group.
    /// </summary>
    public static class PersonGroupNaming
    {
        public const string PersonInfix = "_person_";

        /// <summary>
        /// A null group name is treated as empty, so the prefix becomes just "_person_".
        /// </summary>
        public static string ToPersonNamePrefix(string groupName)
        {
            return (groupName ?? string.Empty).Trim() + PersonInfix;
        }

        /// <summary>
        /// Scans existing cluster names in a group and returns the next "&lt;GroupName&gt;_person_####" value,
        /// one past the highest existing &lt;N&gt;. Names that do not start with the group's prefix followed
        /// by a number are ignored.
        /// </summary>
        public static string NextPersonName(string groupName, IEnumerable<string> existingPersonNames)
        {
            var prefix = ToPersonNamePrefix(groupName);
            var max = 0;
            if (existingPersonNames != null)
            {
                foreach (var name in existingPersonNames)
                {
                    // The name must be longer than the prefix so there is at least one character
                    // left to hold the number.
                    if (string.IsNullOrEmpty(name) || name.Length <= prefix.Length)
                    {
                        continue;
                    }

                    if (!name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // NumberStyles.None rejects signs, spaces and separators, so "Park_person_ 3"
                    // and "Park_person_-1" are ignored. Leading zeros are accepted, so "0007"
                    // reads as 7.
                    if (int.TryParse(name.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > max)
                    {
                        max = n;
                    }
                }
            }

            // Example: existing "Park_person_0003" and "park_person_0010" give "Park_person_0011",
            // because the prefix match ignores case. D4 is only a minimum width, so 10000 and
            // above print with five or more digits.
            return prefix + (max + 1).ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Renders the chooser display string for a person group: "{0}" replaced with the group name. The
        /// format string itself is supplied by the caller; an empty format shows the group name alone.
        /// </summary>
        public static string ChooserDisplayName(string groupName, string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                format = "{0}";
            }

            // A format containing placeholders other than {0} throws a FormatException, since only
            // one argument is supplied.
            return string.Format(CultureInfo.CurrentCulture, format, groupName ?? string.Empty);
        }

        /// <summary>
        /// Extracts &lt;N&gt; from "&lt;GroupName&gt;_person_&lt;N&gt;".
        /// Returns false when the name is not a recognized auto-generated person cluster name for this
        /// group, or &lt;N&gt; is not a valid integer.
        /// </summary>
        public static bool TryGetAutoPersonIndex(string personName, string groupName, out int index)
        {
            index = 0;
            var prefix = ToPersonNamePrefix(groupName);
            if (string.IsNullOrEmpty(personName) || personName.Length <= prefix.Length)
            {
                return false;
            }

            if (!personName.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Uses the same rules as NextPersonName, so any index this accepts is one that
            // NextPersonName would count.
            return int.TryParse(personName.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out index);
        }

        /// <summary>
        /// Builds the four-digit auto-assigned identity name, matching <see cref="NextPersonName"/>.
        /// </summary>
        public static string FormatAutoPersonName(string groupName, int index)
        {
            return ToPersonNamePrefix(groupName) + index.ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits an auto-assigned "GroupName_person_N" name into its group name and index.
        /// Returns false when the name does not follow that pattern.
        /// </summary>
        public static bool TryParseAutoAssignedPersonName(string personName, out string groupName, out int index)
        {
            groupName = null;
            index = 0;
            if (string.IsNullOrWhiteSpace(personName)) return false;

            // The last occurrence of the infix is used, so a group name that itself contains
            // "_person_" is kept whole.
            var split = personName.LastIndexOf(PersonInfix, System.StringComparison.OrdinalIgnoreCase);
            // A value of 0 means the infix is at the very start, leaving no group name, so it
            // counts as not matching.
            if (split <= 0) return false;

            groupName = personName.Substring(0, split);
            if (string.IsNullOrWhiteSpace(groupName)) return false;

            return int.TryParse(
                personName.Substring(split + PersonInfix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out index);
        }

        /// <summary>
        /// Whether two names are both auto-assigned group person names and identify different people
        /// (the trimmed names differ, ignoring case).
        /// </summary>
        public static bool AreDistinctAutoAssignedGroupPeople(string nameA, string nameB)
        {
            string groupA, groupB;
            int indexA, indexB;
            if (!TryParseAutoAssignedPersonName(nameA, out groupA, out indexA) ||
                !TryParseAutoAssignedPersonName(nameB, out groupB, out indexB))
            {
                return false;
            }

            return !string.Equals(nameA.Trim(), nameB.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
