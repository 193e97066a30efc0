/*
 * Adds four optional double columns to Settings for the photo viewer window's left, top, width and
 * height, and drops the same four on rollback. No column depends on another, so the order of the
 * adds and drops has no effect.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20260205020000_AddPhotoViewerWindowPosition")]
    public partial class AddPhotoViewerWindowPosition : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is nullable, so rows that exist before this migration read NULL for all
            // four values; the snapshot models them as double? to match.
            migrationBuilder.AddColumn<double>(
                name: "PhotoViewerWindowLeft",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "PhotoViewerWindowTop",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "PhotoViewerWindowWidth",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "PhotoViewerWindowHeight",
                table: "Settings",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops exactly the four columns added in Up, discarding any saved window position and
            // size.
            migrationBuilder.DropColumn(
                name: "PhotoViewerWindowLeft",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PhotoViewerWindowTop",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PhotoViewerWindowWidth",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PhotoViewerWindowHeight",
                table: "Settings");
        }

        /// <summary>
        /// Records only the product version annotation, with no entity definitions.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");
        }
    }
}
