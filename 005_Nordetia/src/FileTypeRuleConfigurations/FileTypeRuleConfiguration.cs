/*
 * Maps FileTypeRule for Entity Framework Core, keying it on Id, storing its propagation as an int
 * ordinal and linking each rule to one folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository.Models;
using System.Runtime.CompilerServices;
using FileTypeRuleConfigurations;
using System.Linq.Expressions;
using Nordetia.Repository.Enums;

namespace FileTypeRuleConfigurations
{
    internal class FileTypeRuleConfiguration
    : IEntityTypeConfiguration<FileTypeRule>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Configure(EntityTypeBuilder<FileTypeRule> b)
        {
            // @formatter:wrap_chained_method_calls chop_always
            b.HasKey(e => e.Id);
            // Writes Ordinal to the int column and rebuilds the value with GetByOrdinal on read,
            // so stored numbers depend on that ordinal order.
            b.Property(e => e.Propagation).HasColumnType("int").HasConversion(e => e.Ordinal, e => ScanRulePropagation.GetByOrdinal(e));
            b.Property(e => e.FileType);
            b.Property(e => e.IsIncluded);
            // Deleting a folder also deletes its file-type rules.
            b.HasOne(e => e.Folder).WithMany(e => e.FileTypeRules).HasForeignKey(e => e.FolderId).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
