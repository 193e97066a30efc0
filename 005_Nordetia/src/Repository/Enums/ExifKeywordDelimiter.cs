/*
 * Defines a fixed set of keyword delimiters as a class with static instances. Each instance
 * carries an ordinal, a display name read from resources, and the delimiter text. Lookups by
 * ordinal or by delimiter text use dictionaries built once from All. When the key is missing, a
 * lookup returns Default, which is Semicolon. The implicit conversions from int and string use
 * those lookups, and converting to string gives the delimiter text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Nordetia.Repository.Properties;

namespace Nordetia.Repository.Enums
{
    public sealed class ExifKeywordDelimiter
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly int ordinal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string name;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string value;

        public static readonly ExifKeywordDelimiter Comma = new ExifKeywordDelimiter(1, Resources.Enum_ExifKeywordDelimiter_Comma, ",");

        public static readonly ExifKeywordDelimiter Semicolon = new ExifKeywordDelimiter(2, Resources.Enum_ExifKeywordDelimiter_Semicolon, ";");

        public static readonly ExifKeywordDelimiter Default = Semicolon;

        /// <summary>
        /// Static fields are initialized in the order they appear, so this list must come after
        /// Comma and Semicolon, and All must come after the list; moving them would put nulls into
        /// the collections.
        /// </summary>
        private static readonly List<ExifKeywordDelimiter> all = new List<ExifKeywordDelimiter>
        {
            Comma,
            Semicolon
        };

        public static readonly ReadOnlyCollection<ExifKeywordDelimiter> All = all.AsReadOnly();

        /// <summary>
        /// ToDictionary throws on a duplicate key, so every instance needs its own ordinal.
        /// </summary>
        private static readonly Dictionary<int, ExifKeywordDelimiter> ordinals = All.ToDictionary(a => a.Ordinal);

        /// <summary>
        /// Keyed by the delimiter text, so each instance's Value must also be unique.
        /// </summary>
        private static readonly Dictionary<string, ExifKeywordDelimiter> values = All.ToDictionary(a => a.Value);

        public int Ordinal => ordinal;

        public string Name => name;

        public string Value => value;

        private ExifKeywordDelimiter(int ordinal, string name, string value)
        {
            this.ordinal = ordinal;
            this.name = name;
            this.value = value;
        }

        public override string ToString()
        {
            var result = Name;
            return result;
        }

        public override int GetHashCode()
        {
            var result = Ordinal;
            return result;
        }

        public override bool Equals(object obj)
        {
            // A null or foreign object gives a null ordinal, which never equals an int, so the
            // result is false.
            var result = (obj as ExifKeywordDelimiter)?.Ordinal == Ordinal;
            return result;
        }

        public static implicit operator ExifKeywordDelimiter(int ordinal)
        {
            var result = GetByOrdinal(ordinal);
            return result;
        }

        public static implicit operator ExifKeywordDelimiter(string value)
        {
            var result = GetByValue(value);
            return result;
        }

        public static implicit operator string(ExifKeywordDelimiter delimeter)
        {
            var result = delimeter.Value;
            return result;
        }

        public static ExifKeywordDelimiter GetByOrdinal(int ordinal)
        {
            // An unknown ordinal such as 3 returns Semicolon rather than failing.
            var result = ordinals.ContainsKey(ordinal) ? ordinals[ordinal] : Default;
            return result;
        }

        public static ExifKeywordDelimiter GetByValue(string value)
        {
            // An unlisted delimiter such as "|" falls back to Default, so a call never reports an
            // unknown value.
            var result = values.ContainsKey(value) ? values[value] : Default;
            return result;
        }
    }
}
