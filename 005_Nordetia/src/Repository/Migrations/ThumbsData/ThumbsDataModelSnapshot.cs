/*
 * Holds the latest entity model for the thumbnail context, which the tooling diffs against the
 * current model to decide whether a new migration is needed. It describes the same Thumbnail
 * entity as the initial migration, with a generated Id key and required Data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Repository.Migrations.ThumbsData
{
    [DbContext(typeof(ThumbsDataContext))]
    class ThumbsDataModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // Only the version annotation differs from the initial migration's target model.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.0.1");

            modelBuilder.Entity("Nordetia.Repository.Models.Thumbnail",
                b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>(nameof(Models.Thumbnail.Data))
                        .IsRequired();

                    b.HasKey(nameof(Models.Thumbnail.Id));

                    b.ToTable(nameof(Models.Thumbnail));
                });
        }
    }
}
