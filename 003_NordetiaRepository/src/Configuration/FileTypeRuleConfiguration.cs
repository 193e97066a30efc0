/*
 * Maps FileTypeRule rows, each attached to a LibraryFolder through FolderId and removed with that
 * folder by cascade delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class FileTypeRuleConfiguration : IEntityTypeConfiguration<FileTypeRule>
{
    public void Configure(EntityTypeBuilder<FileTypeRule> builder)
    {
        builder.HasKey(u => u.Id);
        // Propagation is stored as its Ordinal in an int column and rebuilt on read through
        // ScanRulePropagation.GetByOrdinal, so changing an ordinal changes what existing rows
        // mean.
        builder.Property(x => x.Propagation)
               .HasColumnType("int")
               .HasConversion(
                   v => v.Ordinal,
                   v => ScanRulePropagation.GetByOrdinal(v));
        builder.Property(x => x.FileType);
        builder.Property(x => x.IsIncluded);
        builder.HasOne(x => x.Folder)
               .WithMany(x => x.FileTypeRules)
               .HasForeignKey(x => x.FolderId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
