/*
 * Maps Library with Id as the key and a required Path of up to 8192 characters, twice the 4096
 * allowed for an ImageFile Path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class LibraryConfiguration : IEntityTypeConfiguration<Library>
{
    public void Configure(EntityTypeBuilder<Library> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Path)
            .IsRequired()
            .HasMaxLength(8192);
        builder.Property(x => x.LiveFolderMonitoring);
        builder.Property(x => x.EnableScheduledLibraryScan);
    }
}
