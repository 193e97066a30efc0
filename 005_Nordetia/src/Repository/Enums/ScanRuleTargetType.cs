using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Repository.Properties;

namespace Nordetia.Repository.Enums
{
    /// <summary>
    ///     This pseudo enum determines which items it will apply to.
    /// </summary>
    /// <remarks>
    ///     We cannot use an enum in MVVMCross which is why we create this pseudo enum class.
    ///     If MVVMCross ever adds an enum converter for settings this class should be removed for an enum.
    /// </remarks>
    public sealed class ScanRuleTargetType
    {
        /// <summary>
        ///     Applies to folders only.
        /// </summary>
        public static readonly ScanRuleTargetType Folders = new ScanRuleTargetType(1, Resources.Enum_ScanRuleTargetType_Folders);

        /// <summary>
        ///     Applies to files only.
        /// </summary>
        public static readonly ScanRuleTargetType Files = new ScanRuleTargetType(2, Resources.Enum_ScanRuleTargetType_Files);

        /// <summary>
        ///     ScanRuleTargetType.Folders ordinal number
        /// </summary>
        public static readonly ScanRuleTargetType Default = Folders;

        /// <summary>
        /// The order here is the display order through All; every ordinal must be unique or
        /// building ByOrdinal throws.
        /// </summary>
        private static readonly List<ScanRuleTargetType> Internal = new List<ScanRuleTargetType>
        {
            Folders,
            Files
        };

        /// <summary>
        ///     All options of this pseudo-enum.  Useful for listing the options to the user.
        /// </summary>
        public static readonly ReadOnlyCollection<ScanRuleTargetType> All = Internal.AsReadOnly();

        /// <summary>
        /// Declared after All on purpose, since static fields initialize top to bottom.
        /// </summary>
        private static readonly Dictionary<int, ScanRuleTargetType> ByOrdinal
            = All.ToDictionary(a => a.Ordinal);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly int internalOrdinal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly string internalName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ScanRuleTargetType(int ordinal, string name)
        {
            // The ordinal is the stored identity; the name is a localized label.
            internalOrdinal = ordinal;
            internalName = name;
        }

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
            // Consistent with Equals, which looks only at the ordinal.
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
            var other = obj as ScanRuleTargetType;

            // Null or another type leaves a null ordinal on the left, so the comparison is false.
            return other?.Ordinal == Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator int(ScanRuleTargetType value)
        {
            // Throws on a null reference because there is no null check.
            return value.Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator long(ScanRuleTargetType value)
        {
            return value.Ordinal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRuleTargetType(int ordinal)
        {
            var value = GetByOrdinal(ordinal);

            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRuleTargetType(long ordinal)
        {
            // Values past the int range wrap, so 4294967298 becomes 2 and maps to Files.
            var value = GetByOrdinal((int) ordinal);

            return value;
        }

        /// <summary>
        ///     This returns the version of the pseudo enum if an item with this ordinal exists.
        ///     If not, then the ScanRuleTargetType.Folders is returned.
        /// </summary>
        /// <param name="ordinal">The ordinal number to find the pseudo enum.</param>
        /// <returns>The pseudo enum found with a passed in ordinal or the default.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ScanRuleTargetType GetByOrdinal(int ordinal)
        {
            // An unknown ordinal, such as 0 or 5, quietly becomes Folders, so a rule read from a
            // bad setting targets folders.
            var scanRuleTargetType = ByOrdinal.ContainsKey(ordinal) ? ByOrdinal[ordinal] : Default;

            return scanRuleTargetType;
        }
    }
}
