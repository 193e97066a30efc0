/*
 * Creates the Thumbnail table of ThumbsDataContext, which holds an Id and a required byte array
 * for each row. Up creates the table, Down drops it, and BuildTargetModel records the model as it
 * stands after this step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations.ThumbsData
{
    [DbContext(typeof(ThumbsDataContext))]
    [Migration("20181015210417_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation makes SQLite use AUTOINCREMENT, so the ids of
            // deleted thumbnails are never handed out again.
            migrationBuilder.CreateTable(
                name: "Thumbnail",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Data = table.Column<byte[]>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Thumbnail", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes every stored thumbnail along with it.
            migrationBuilder.DropTable(
                name: "Thumbnail");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.1.1-rtm-30846");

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
