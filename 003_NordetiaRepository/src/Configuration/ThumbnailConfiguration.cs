/*
 * Maps Thumbnail with Id as the key and makes Data a required column, so a row cannot be saved
 * without it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class ThumbnailConfiguration : IEntityTypeConfiguration<Thumbnail>
{
    public void Configure(EntityTypeBuilder<Thumbnail> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Data)
            .IsRequired();
    }
}
