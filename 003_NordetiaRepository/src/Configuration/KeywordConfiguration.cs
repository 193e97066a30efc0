/*
 * Registers Keyword with Id as its primary key; any further mapping comes from conventions or
 * attributes on the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class KeywordConfiguration : IEntityTypeConfiguration<Keyword>
{
    public void Configure(EntityTypeBuilder<Keyword> builder)
    {
        builder.HasKey(u => u.Id);
    }
}
