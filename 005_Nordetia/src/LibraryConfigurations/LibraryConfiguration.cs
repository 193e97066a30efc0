/*
 * Maps the Library entity for EF Core with Id as primary key and Path as a required column of at
 * most 8192 characters.
 */
using Microsoft.EntityFrameworkCore;


namespace LibraryConfigurations
{
    internal class LibraryConfiguration : IEntityTypeConfiguration<Nordetia.Repository.Models.Library>
    {
        public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Nordetia.Repository.Models.Library> builder)
        {
            builder.HasKey(k => k.Id);
            builder.Property(k => k.Path).IsRequired().HasMaxLength(8192);
            // Naming these flags with no options only keeps them mapped as columns with EF Core's
            // default settings.
            builder.Property(k => k.LiveFolderMonitoring);
            builder.Property(k => k.EnableScheduledLibraryScan);
        }
    }
}
