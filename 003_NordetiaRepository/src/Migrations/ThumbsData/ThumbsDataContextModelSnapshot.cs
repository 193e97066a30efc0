/*
 * Entity Framework Core model snapshot for ThumbsDataContext. It records a single Thumbnail table
 * with a store-generated long key and a required byte-array Data column. The migrations tooling
 * compares the current model against this snapshot to work out the next migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations.ThumbsData
{
    [DbContext(typeof(ThumbsDataContext))]
    partial class ThumbsDataContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Warnings 612 and 618 are the obsolete-member warnings; they are muted only around the
        /// generated model calls.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            modelBuilder.Entity("Nordetia.Repository.Models.Thumbnail", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Data")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("Thumbnail");
                });
#pragma warning restore 612, 618
        }
    }
}
