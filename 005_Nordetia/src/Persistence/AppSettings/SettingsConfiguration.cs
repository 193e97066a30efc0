/*
 * Maps the Settings entity for Entity Framework Core, declaring only its primary key and leaving
 * every other column to conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Persistence.AppSettings
{
    internal class SettingsConfiguration : IEntityTypeConfiguration<Settings>
    {
        public void Configure(EntityTypeBuilder<Settings> entity)
        {
            entity.HasKey(t => t.Id);
        }
    }
}
