/*
 * Maps the link entity that joins keywords to images in Entity Framework Core, with an Id key and
 * a foreign key to each side, so each keyword and each image can own many links.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class NordetiaImageKeywordConfiguration : IEntityTypeConfiguration<NordetiaImageKeyword>
{
    public void Configure(EntityTypeBuilder<NordetiaImageKeyword> builder)
    {
        // Primary key
        builder.HasKey(u => u.Id);

        // Relationship with Keyword (Keyword 1:n NordetiaImageKeyword)
        builder.HasOne<Keyword>(x => x.Keyword)
            .WithMany(y => y.NordetiaImageKeywords)
            .HasForeignKey(y => y.KeywordId);

        // Relationship with NordetiaImage (NordetiaImage 1:n NordetiaImageKeyword)
        builder.HasOne<NordetiaImage>(x => x.NordetiaImage)
            .WithMany(y => y.NordetiaImageKeywords)
            .HasForeignKey(y => y.NordetiaImageId);

        // Each foreign key gets its own index, which speeds up lookups by image alone or by
        // keyword alone.
        builder.HasIndex(x => x.NordetiaImageId);
        builder.HasIndex(x => x.KeywordId);
    }
}
