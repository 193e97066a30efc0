/*
 * Maps LibraryFolder as a tree: each folder belongs to a Library and may have a Parent folder, and
 * both links cascade on delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class LibraryFolderConfiguration : IEntityTypeConfiguration<LibraryFolder>
{
    public void Configure(EntityTypeBuilder<LibraryFolder> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Name)
               .HasMaxLength(260);
        builder.Property(x => x.IsIncluded);
        builder.Property(x => x.Removed);
        builder.HasOne(x => x.Library)
               .WithMany(x => x.Folders)
               .HasForeignKey(x => x.LibraryId)
               .OnDelete(DeleteBehavior.Cascade);
        // ParentId is the self-reference, so deleting a folder cascades to its child folders,
        // while deleting a Library removes its folders through LibraryId.
        builder.HasOne(x => x.Parent)
               .WithMany(x => x.Folders)
               .HasForeignKey(x => x.ParentId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
