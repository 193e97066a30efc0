/*
 * Maps the LibraryFolder entity for EF Core as a tree of folder rows. Each folder points to its
 * library through LibraryId and to a parent through ParentId. Both links cascade on delete.
 */
using Microsoft.EntityFrameworkCore;


namespace LibraryFolderConfigurations
{
    internal class LibraryFolderConfiguration : IEntityTypeConfiguration<Nordetia.Repository.Models.LibraryFolder>
    {
        public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Nordetia.Repository.Models.LibraryFolder> builder)
        {
            builder.HasKey(k => k.Id);
            builder.Property(k => k.Name).HasMaxLength(260);
            builder.Property(k => k.IsIncluded);
            builder.Property(k => k.Removed);

            // Deleting a library row also deletes every folder row that references it through
            // LibraryId.
            builder.HasOne(k => k.Library)
                .WithMany(i => i.Folders)
                .HasForeignKey(k => k.LibraryId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a parent row cascades to the rows whose ParentId points to it. Those
            // deletes cascade in turn, so a whole subtree goes.
            builder.HasOne(k => k.Parent)
                .WithMany(i => i.Folders)
                .HasForeignKey(k => k.ParentId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
