/*
 * Maps NamePatternRule, a rule on a LibraryFolder holding a Pattern, PatternType, Effect,
 * TargetType, Propagation and PrecedenceRank; rules are deleted with their folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class NamePatternRuleConfiguration : IEntityTypeConfiguration<NamePatternRule>
{
    public void Configure(EntityTypeBuilder<NamePatternRule> builder)
    {
        builder.HasKey(u => u.Id);
        // Each of the four typed fields is saved as its Ordinal in an int column and rebuilt by
        // that type's GetByOrdinal, so the ordinal values are the stored format and must stay
        // stable.
        builder.Property(x => x.Propagation)
               .HasColumnType("int")
               .HasConversion(
                   v => v.Ordinal,
                   v => ScanRulePropagation.GetByOrdinal(v));
        builder.Property(x => x.Description);
        builder.Property(x => x.Effect)
               .HasColumnType("int")
               .HasConversion(
                   v => v.Ordinal,
                   v => ScanRuleEffect.GetByOrdinal(v));
        builder.Property(x => x.Pattern);
        // PrecedenceRank is a plain column; this mapping sets no ordering, default or uniqueness
        // on it.
        builder.Property(x => x.PrecedenceRank);
        builder.Property(x => x.TargetType)
               .HasColumnType("int")
               .HasConversion(
                   v => v.Ordinal,
                   v => ScanRuleTargetType.GetByOrdinal(v));
        builder.Property(x => x.PatternType)
               .HasColumnType("int")
               .HasConversion(
                   v => v.Ordinal,
                   v => NamePatternPatternType.GetByOrdinal(v));
        builder.HasOne(x => x.Folder)
               .WithMany(x => x.NamePatternRules)
               .HasForeignKey(x => x.FolderId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
