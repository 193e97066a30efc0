/*
 * Defines the two ways a name pattern can apply, Matching and NotMatching, as static instances
 * with an ordinal and a resource-based display name. The instances convert implicitly to and from
 * int and long through their ordinals, which lets them be stored as plain numbers. Reading a
 * number back goes through GetByOrdinal, which returns Default (Matching) for any unknown ordinal.
 * Equality and hashing use only the ordinal.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Nordetia.Repository.Properties;

namespace Nordetia.Repository.Enums
{
    public sealed class NamePatternPatternType
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly int ordinal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string name;

        public static readonly NamePatternPatternType Matching = new NamePatternPatternType(1, Resources.Enum_NamePatternPatternType_Matching);

        public static readonly NamePatternPatternType NotMatching = new NamePatternPatternType(2, Resources.Enum_NamePatternPatternType_NotMatching);

        public static readonly NamePatternPatternType Default = Matching;

        /// <summary>
        /// This list is declared after the instances it holds, because static initializers run in
        /// the order they appear.
        /// </summary>
        private static readonly List<NamePatternPatternType> all = new List<NamePatternPatternType>
        {
            Matching,
            NotMatching
        };

        public static readonly ReadOnlyCollection<NamePatternPatternType> All = all.AsReadOnly();

        /// <summary>
        /// ToDictionary throws on a duplicate key, so ordinals must stay distinct.
        /// </summary>
        private static readonly Dictionary<int, NamePatternPatternType> ordinals = All.ToDictionary(a => a.Ordinal);

        public int Ordinal => ordinal;

        public string Name => name;

        private NamePatternPatternType(int ordinal, string name)
        {
            this.ordinal = ordinal;
            this.name = name;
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
            // A null or different-typed argument yields null on the left, so the comparison is
            // false.
            var result = (obj as NamePatternPatternType)?.Ordinal == Ordinal;
            return result;
        }

        public static implicit operator int(NamePatternPatternType value)
        {
            var result = value.Ordinal;
            return result;
        }

        public static implicit operator long(NamePatternPatternType value)
        {
            var result = value.Ordinal;
            return result;
        }

        public static implicit operator NamePatternPatternType(int ordinal)
        {
            var result = GetByOrdinal(ordinal);
            return result;
        }

        /// <summary>
        /// The long is narrowed to int before the lookup, so the value must fit in int to be
        /// matched as intended.
        /// </summary>
        public static implicit operator NamePatternPatternType(long ordinal)
        {
            var result = GetByOrdinal((int)ordinal);
            return result;
        }

        public static NamePatternPatternType GetByOrdinal(int ordinal)
        {
            // For example, ordinal 0 is not listed, so it yields Matching.
            var result = ordinals.ContainsKey(ordinal) ? ordinals[ordinal] : Default;
            return result;
        }
    }
}
