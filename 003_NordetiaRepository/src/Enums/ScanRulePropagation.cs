/*
 * Lists how far a scan rule reaches: the folder itself, only its subfolders, or both, with
 * ordinals 1 to 3 and localized names. Implicit int and long conversions move values between this
 * type and numeric storage through the byOrdinal dictionary. Unknown ordinals resolve to
 * ThisFolder, even though ScanRule starts new rules at ThisFolderAndSubFolders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Nordetia.Repository.Enums
{
	public sealed class ScanRulePropagation
	{
		public readonly static ScanRulePropagation ThisFolder = new ScanRulePropagation(1, Properties.Resources.Enum_ScanRulePropagation_ThisFolder);
		public readonly static ScanRulePropagation SubFolders = new ScanRulePropagation(2, Properties.Resources.Enum_ScanRulePropagation_SubFolders);
		public readonly static ScanRulePropagation ThisFolderAndSubFolders = new ScanRulePropagation(3, Properties.Resources.Enum_ScanRulePropagation_ThisFolderAndSubFolders);

		/// <summary>
		/// Default must be assigned after the three instances above it, because static field
		/// initializers run top to bottom.
		/// </summary>
		public readonly static ScanRulePropagation Default = ThisFolder;
		private readonly static List<ScanRulePropagation> all = new List<ScanRulePropagation> { ThisFolder, SubFolders, ThisFolderAndSubFolders };

		public readonly static ReadOnlyCollection<ScanRulePropagation> All = all.AsReadOnly();
		private readonly static Dictionary<int, ScanRulePropagation> byOrdinal = All.ToDictionary(o => o.Ordinal);

		public int Ordinal { get; }
		public string Name { get; }

		private ScanRulePropagation(int ordinal, string name)
		{
			Ordinal = ordinal;
			Name = name;
		}

		public override string ToString() => Name;
		public override int GetHashCode() => Ordinal;
		public override bool Equals(object obj) => (obj as ScanRulePropagation)?.Ordinal == Ordinal;
		public static implicit operator int(ScanRulePropagation value) => value.Ordinal;
		public static implicit operator long(ScanRulePropagation value) => value.Ordinal;
		public static implicit operator ScanRulePropagation(int ordinal) => GetByOrdinal(ordinal);
		/// <summary>
		/// The long is cast to int before the lookup. For example, 3L gives ThisFolderAndSubFolders
		/// and 7L gives ThisFolder.
		/// </summary>
		public static implicit operator ScanRulePropagation(long ordinal) => GetByOrdinal((int) ordinal);

		public static ScanRulePropagation GetByOrdinal(int ordinal) => byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
	}
}
