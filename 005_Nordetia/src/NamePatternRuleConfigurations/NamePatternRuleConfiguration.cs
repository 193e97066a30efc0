/*
 * Maps NamePatternRule for Entity Framework Core: Id is the key, four enum-like values
 * (propagation, effect, target type and pattern type) are stored as int ordinals, and each rule
 * belongs to one folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository.Models;
using System.Runtime.CompilerServices;
using NamePatternRuleConfigurations;
using System.Linq.Expressions;
using Nordetia.Repository.Enums;

namespace NamePatternRuleConfigurations
{
    internal class NamePatternRuleConfiguration
    : IEntityTypeConfiguration<NamePatternRule>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Configure(EntityTypeBuilder<NamePatternRule> b)
        {
            // @formatter:wrap_chained_method_calls chop_always
            b.HasKey(e => e.Id);
            // Like the three conversions below, this saves Ordinal as an int and reads it back
            // through the type's GetByOrdinal, so these columns hold positions, not names.
            b.Property(e => e.Propagation).HasColumnType("int").HasConversion(e => e.Ordinal, e => ScanRulePropagation.GetByOrdinal(e));
            b.Property(e => e.Description);
            b.Property(e => e.Effect).HasColumnType("int").HasConversion(e => e.Ordinal, e => ScanRuleEffect.GetByOrdinal(e));
            b.Property(e => e.Pattern);
            b.Property(e => e.PrecedenceRank);
            b.Property(e => e.TargetType).HasColumnType("int").HasConversion(e => e.Ordinal, e => ScanRuleTargetType.GetByOrdinal(e));
            b.Property(e => e.PatternType).HasColumnType("int").HasConversion(e => e.Ordinal, e => NamePatternPatternType.GetByOrdinal(e));
            // Removing a folder cascades to its name-pattern rules through FolderId.
            b.HasOne(e => e.Folder).WithMany(e => e.NamePatternRules).HasForeignKey(e => e.FolderId).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
