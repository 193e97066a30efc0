/*
 * Holds the two kinds of name-pattern match, Matching and NotMatching, as singleton instances with
 * an ordinal and a localized name. Conversions to and from int and long let the value be stored as
 * a number and read back through GetByOrdinal. Any ordinal other than 1 or 2 comes back as
 * Matching.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Nordetia.Repository.Enums
{
	public sealed class NamePatternPatternType
	{
		public readonly static NamePatternPatternType Matching = new NamePatternPatternType(1, Properties.Resources.Enum_NamePatternPatternType_Matching);
		public readonly static NamePatternPatternType NotMatching = new NamePatternPatternType(2, Properties.Resources.Enum_NamePatternPatternType_NotMatching);

		public readonly static NamePatternPatternType Default = Matching;
		private readonly static List<NamePatternPatternType> all = new List<NamePatternPatternType> { Matching, NotMatching };

		public readonly static ReadOnlyCollection<NamePatternPatternType> All = all.AsReadOnly();
		private readonly static Dictionary<int, NamePatternPatternType> byOrdinal = All.ToDictionary(o => o.Ordinal);

		public int Ordinal { get; }
		public string Name { get; }

		private NamePatternPatternType(int ordinal, string name)
		{
			Ordinal = ordinal;
			Name = name;
		}

		public override string ToString() => Name;
		public override int GetHashCode() => Ordinal;
		/// <summary>
		/// Equality and the hash code both use Ordinal only, so they stay consistent with each
		/// other. A null argument or one of another type gives false.
		/// </summary>
		public override bool Equals(object obj) => (obj as NamePatternPatternType)?.Ordinal == Ordinal;
		public static implicit operator int(NamePatternPatternType value) => value.Ordinal;
		public static implicit operator long(NamePatternPatternType value) => value.Ordinal;
		public static implicit operator NamePatternPatternType(int ordinal) => GetByOrdinal(ordinal);
		/// <summary>
		/// The long is narrowed with an (int) cast before the lookup. Whatever int results, if it
		/// is not 1 or 2, it maps to Default.
		/// </summary>
		public static implicit operator NamePatternPatternType(long ordinal) => GetByOrdinal((int) ordinal);

		public static NamePatternPatternType GetByOrdinal(int ordinal) => byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
	}
}
