/*
 * Defines the first schema migration for the thumbnail store. Up creates a Thumbnail table with an
 * auto-incrementing long Id as the primary key and a required binary Data column, and Down drops
 * that table. BuildTargetModel records the entity model as it stands after this migration, so the
 * tooling can compare it with later model changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Repository.Migrations.ThumbsData
{
    /// <summary>
    /// These attributes tie the migration to its context and give it an identifier whose timestamp
    /// prefix sets its order among migrations.
    /// </summary>
    [DbContext(typeof(ThumbsDataContext))]
    [Migration("20181015210417_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Table and key names come from nameof, so renaming the model class changes the table
            // name this migration targets.
            migrationBuilder.CreateTable(
                name: nameof(Models.Thumbnail),
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Data = table.Column<byte[]>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key constraint is named after the table, following the usual convention.
                    table.PrimaryKey("PK_" + nameof(Models.Thumbnail), t => t.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(nameof(Models.Thumbnail));
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The version annotation records the tooling that produced this model.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            modelBuilder.Entity("Nordetia.Repository.Models.Thumbnail",
                b =>
                {
                    // ValueGeneratedOnAdd matches the autoincrement column created in Up.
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
