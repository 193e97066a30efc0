using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Repository.Properties;

namespace Nordetia.Repository.Enums
{
    /// <summary>
    ///     This determines if the match should be allowed.
    /// </summary>
    /// <remarks>
    ///     We cannot use an enum in MVVMCross which is why we create this pseudo enum class.
    ///     If MVVMCross ever adds an enum converter for settings this class should be removed for an enum.
    /// </remarks>
    public sealed class ScanRuleEffect
    {
        /// <summary>
        ///     Excludes the element from the restore.
        /// </summary>
        public static readonly ScanRuleEffect Exclude = new ScanRuleEffect(1, Resources.Enum_ScanRuleEffect_Exclude);

        /// <summary>
        ///     Includes the element from the restore.
        /// </summary>
        public static readonly ScanRuleEffect Include = new ScanRuleEffect(2, Resources.Enum_ScanRuleEffect_Include);

        /// <summary>
        ///     ScanRuleEffect.Exclude ordinal number
        /// </summary>
        public static readonly ScanRuleEffect Default = Exclude;

        /// <summary>
        /// The order of this list is the order the options are shown to the user through All, and
        /// every instance in it must have a distinct ordinal or the ByOrdinal dictionary below
        /// throws when the type is first used.
        /// </summary>
        private static readonly List<ScanRuleEffect> Internal = new List<ScanRuleEffect>
        {
            Exclude,
            Include
        };

        /// <summary>
        ///     All options of this pseudo-enum.  Useful for listing the options to the user.
        /// </summary>
        public static readonly ReadOnlyCollection<ScanRuleEffect> All = Internal.AsReadOnly();

        /// <summary>
        /// Built from All, so it must be declared after it; static fields initialize in text order
        /// and moving this line up would make All null here.
        /// </summary>
        private static readonly Dictionary<int, ScanRuleEffect> ByOrdinal
            = All.ToDictionary(a => a.Ordinal);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly int internalOrdinal;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly string internalName;

        /// <summary>
        ///     This returns the ordinal number which is a number
        ///     that identifies it in
        /// </summary>
        public int Ordinal
        {
            // Stays a plain field read; the ordinal is the value stored in settings and must stay
            // fixed once released.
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
        private ScanRuleEffect(int ordinal, string name)
        {
            // The label comes from localized resources, so Name can differ by culture while the
            // ordinal stays the stable identity.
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
        ///     Returns the ordinal number of this pseudo enum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator int(ScanRuleEffect value)
        {
            // Throws on a null reference because the ordinal is read without a check.
            return value.Ordinal;
        }

        /// <summary>
        ///     Returns the ordinal number of this pseudo enum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator long(ScanRuleEffect value)
        {
            return value.Ordinal;
        }

        /// <summary>
        ///     Returns the hash code for this data type which is the same as this data type's ordinal number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // Matches Equals, which compares ordinals only, so equal instances always share a hash
            // code.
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
            var other = obj as ScanRuleEffect;

            // A null or different type gives a null left side, which compares unequal to any
            // ordinal and yields false; equality rests only on the ordinal, so the label plays no
            // part.
            return other?.Ordinal == Ordinal;
        }

        /// <summary>
        ///     Returns the pseudo enum from the passed in ordinal.
        /// </summary>
        /// <param name="ordinal">This pseudo enum's ordinal.</param>
        /// <returns>The pseudo enum that was identified by the ordinal</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRuleEffect(int ordinal)
        {
            var value = GetByOrdinal(ordinal);

            return value;
        }

        /// <summary>
        ///     Returns the pseudo enum from the passed in ordinal.
        /// </summary>
        /// <param name="ordinal">This pseudo enum's ordinal.</param>
        /// <returns>The pseudo enum that was identified by the ordinal</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ScanRuleEffect(long ordinal)
        {
            // Values outside the int range wrap on the cast, so 4294967298 becomes 2 and maps to
            // Include instead of falling back to the default.
            var value = GetByOrdinal((int) ordinal);

            return value;
        }

        /// <summary>
        ///     This returns the version of the pseudo enum if an item with this ordinal exists.
        ///     If not, then the ScanRuleEffect.Exclude is returned.
        /// </summary>
        /// <param name="ordinal">The ordinal number to find the pseudo enum.</param>
        /// <returns>The pseudo enum found with a passed in ordinal or the default.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ScanRuleEffect GetByOrdinal(int ordinal)
        {
            // An unknown ordinal, such as 0 or 99 from an old or edited setting, falls back to
            // Exclude instead of throwing, so a bad stored value can never be told apart from a
            // real Exclude.
            var scanRuleEffect = ByOrdinal.ContainsKey(ordinal) ? ByOrdinal[ordinal] : Default;

            return scanRuleEffect;
        }
    }
}
