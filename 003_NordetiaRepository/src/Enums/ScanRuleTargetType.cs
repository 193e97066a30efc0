/*
 * Tells whether a scan rule targets folders or files, as two singleton instances with ordinals 1
 * and 2 and localized names. Values convert implicitly to and from int and long for storage.
 * Unknown ordinals fall back to Folders, while NamePatternRule itself starts new rules at Files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Nordetia.Repository.Enums
{
	public sealed class ScanRuleTargetType
	{
		public readonly static ScanRuleTargetType Folders = new ScanRuleTargetType(1, Properties.Resources.Enum_ScanRuleTargetType_Folders);
		public readonly static ScanRuleTargetType Files = new ScanRuleTargetType(2, Properties.Resources.Enum_ScanRuleTargetType_Files);

		public readonly static ScanRuleTargetType Default = Folders;
		private readonly static List<ScanRuleTargetType> all = new List<ScanRuleTargetType> { Folders, Files };

		public readonly static ReadOnlyCollection<ScanRuleTargetType> All = all.AsReadOnly();
		private readonly static Dictionary<int, ScanRuleTargetType> byOrdinal = All.ToDictionary(o => o.Ordinal);

		public int Ordinal { get; }
		public string Name { get; }

		private ScanRuleTargetType(int ordinal, string name)
		{
			Ordinal = ordinal;
			Name = name;
		}

		public override string ToString() => Name;
		public override int GetHashCode() => Ordinal;
		/// <summary>
		/// Matches only on Ordinal, so two instances with the same ordinal compare equal and hash
		/// alike.
		/// </summary>
		public override bool Equals(object obj) => (obj as ScanRuleTargetType)?.Ordinal == Ordinal;
		public static implicit operator int(ScanRuleTargetType value) => value.Ordinal;
		public static implicit operator long(ScanRuleTargetType value) => value.Ordinal;
		public static implicit operator ScanRuleTargetType(int ordinal) => GetByOrdinal(ordinal);
		public static implicit operator ScanRuleTargetType(long ordinal) => GetByOrdinal((int) ordinal);

		/// <summary>
		/// Example: GetByOrdinal(2) returns Files, and GetByOrdinal(-1) returns Folders.
		/// </summary>
		public static ScanRuleTargetType GetByOrdinal(int ordinal) => byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
	}
}
