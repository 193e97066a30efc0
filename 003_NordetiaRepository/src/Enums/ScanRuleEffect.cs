/*
 * Models whether a scan rule excludes or includes its targets, as two singleton instances with
 * ordinals 1 and 2 and localized names. Numeric conversions both ways allow storage as an integer
 * column. Reading any ordinal that has no entry yields Exclude.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Nordetia.Repository.Enums
{
	public sealed class ScanRuleEffect
	{
		public readonly static ScanRuleEffect Exclude = new ScanRuleEffect(1, Properties.Resources.Enum_ScanRuleEffect_Exclude);
		public readonly static ScanRuleEffect Include = new ScanRuleEffect(2, Properties.Resources.Enum_ScanRuleEffect_Include);

		public readonly static ScanRuleEffect Default = Exclude;
		private readonly static List<ScanRuleEffect> all = new List<ScanRuleEffect> { Exclude, Include };

		public readonly static ReadOnlyCollection<ScanRuleEffect> All = all.AsReadOnly();
		/// <summary>
		/// Built from All after the instances exist. A repeated ordinal would make ToDictionary
		/// throw while the type is first used.
		/// </summary>
		private readonly static Dictionary<int, ScanRuleEffect> byOrdinal = All.ToDictionary(o => o.Ordinal);

		public int Ordinal { get; }
		public string Name { get; }

		private ScanRuleEffect(int ordinal, string name)
		{
			Ordinal = ordinal;
			Name = name;
		}

		public override string ToString() => Name;
		public static implicit operator int(ScanRuleEffect value) => value.Ordinal;
		public static implicit operator long(ScanRuleEffect value) => value.Ordinal;
		public override int GetHashCode() => Ordinal;
		public override bool Equals(object obj) => (obj as ScanRuleEffect)?.Ordinal == Ordinal;
		public static implicit operator ScanRuleEffect(int ordinal) => GetByOrdinal(ordinal);
		public static implicit operator ScanRuleEffect(long ordinal) => GetByOrdinal((int) ordinal);

		/// <summary>
		/// Example: GetByOrdinal(2) returns Include, while GetByOrdinal(0) or GetByOrdinal(3)
		/// return Exclude.
		/// </summary>
		public static ScanRuleEffect GetByOrdinal(int ordinal) => byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
	}
}
