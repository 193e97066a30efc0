using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Repository.Properties;

// ReSharper disable BuiltInTypeReferenceStyle

namespace Nordetia.Repository.Enums
{
    /// <summary>
    ///     This explains where the match will apply.  Which folders it will apply to.
    /// </summary>
    /// <remarks>
    ///     We cannot use an enum in MVVMCross which is why we create this pseudo enum class.
    ///     If MVVMCross ever adds an enum converter for settings this class should be removed for an enum.
    /// </remarks>
    public sealed class ScanRulePropagation
    {
        /// <summary>
        ///     The rule applies only to this folder
        /// </summary>
        public static readonly ScanRulePropagation ThisFolder
            = new ScanRulePropagation(1, Resources.Enum_ScanRulePropagation_ThisFolder);

        /// <summary>
        ///     The rule applies to the sub-folders and subsequent sub-folders.
        /// </summary>
        /// <remarks>
        ///     The propagation begins with the source folder, not the "this folder."
        /// </remarks>
        public static readonly ScanRulePropagation SubFolders
            = new ScanRulePropagation(2, Resources.Enum_ScanRulePropagation_SubFolders);

        /// <summary>
        ///     The rule applies to this folder and its sub-folders.
        /// </summary>
        public static readonly ScanRulePropagation ThisFolderAndSubFolders
            = new ScanRulePropagation(3, Resources.Enum_ScanRulePropagation_ThisFolderAndSubFolders);

        /// <summary>
        ///     ScanRulePropagation.ThisFolder ordinal number
        /// </summary>
        public static readonly ScanRulePropagation Default = ThisFolder;

        /// <summary>
        /// The order here is the display order through All; ordinals must be distinct or ByOrdinal
        /// fails on first use of the type.
        /// </summary>
        private static readonly List<ScanRulePropagation> Internal = new List<ScanRulePropagation>
        {
            ThisFolder,
            SubFolders,
            ThisFolderAndSubFolders
        };

        /// <summary>
        ///     All options of this pseudo-enum.  Useful for listing the options to the user.
        /// </summary>
        public static readonly ReadOnlyCollection<ScanRulePropagation> All = Internal.AsReadOnly();


        /// <summary>
        /// Must follow All, because static fields initialize in text order and All would still be
        /// null if this came first.
        /// </summary>
        private static readonly Dictionary<int, ScanRulePropagation> ByOrdinal
            = All.ToDictionary(a => a.Ordinal);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly int internalOrdinal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly string internalName;

        /// <summary>
        ///     This returns the ordinal number which is a number
        ///     that identifies it in
        /// </summary>
        public int Ordinal
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return internalOrdinal; }
        }

        /// <summary>
        ///     This pseudo enum's localized display name.
        /// </summary>
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return internalName; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ScanRulePropagation(int ordinal, string name)
        {
            // Ordinals 1 to 3 are the stored form of the setting, while the name is a localized
            // label that can vary by culture.
            internalOrdinal = ordinal;
            internalName = name;
        }

        /// <summary>
        ///     Returns the display name which is the name of this pseudo enum.
        /// </summary>
        /// <returns>This pseudo enum name</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        ///     Returns the hash code for this data type which is the same as this data type's ordinal number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // Kept in step with Equals, which compares ordinals only.
            return Ordinal;
        }

        /// <summary>
        ///     Indicates whether another object is equal to this one.
        /// </summary>
        /// <param name="obj">The instance to compare to</param>
        /// <returns>Whether the passed in value is equal to this object.  Always false if it's a different type.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            var other = obj as ScanRulePropagation;

            // A null or foreign object gives a null ordinal, which never equals this one, so the
            // result is false.
            return other?.Ordinal == Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator int(ScanRulePropagation value)
        {
            // Throws on a null reference; there is no null check before reading the ordinal.
            return value.Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator long(ScanRulePropagation value)
        {
            return value.Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRulePropagation(int ordinal)
        {
            var value = GetByOrdinal(ordinal);

            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRulePropagation(long ordinal)
        {
            // Values past the int range wrap on the cast, so 4294967299 becomes 3 and maps to
            // ThisFolderAndSubFolders.
            var value = GetByOrdinal((int) ordinal);

            return value;
        }

        /// <summary>
        ///     This returns the version of the pseudo enum if an item with this ordinal exists.
        ///     If not, then the ScanRulePropagation.ThisFolder is returned.
        /// </summary>
        /// <param name="ordinal">The ordinal number to find the pseudo enum.</param>
        /// <returns>The pseudo enum found with a passed in ordinal or the default.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ScanRulePropagation GetByOrdinal(int ordinal)
        {
            // An unknown ordinal, such as 0 or 7, falls back to ThisFolder without an error, so a
            // damaged setting narrows the rule to a single folder.
            var scanRulePropagation = ByOrdinal.ContainsKey(ordinal) ? ByOrdinal[ordinal] : Default;

            return scanRulePropagation;
        }
    }
}
