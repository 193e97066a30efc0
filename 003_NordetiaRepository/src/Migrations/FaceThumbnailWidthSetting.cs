/*
 * Adds a required integer FaceThumbnailWidthSetting column to the Settings table, and Down removes
 * it again.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class FaceThumbnailWidthSetting : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing Settings rows are filled with 100.
            migrationBuilder.AddColumn<int>(
                name: "FaceThumbnailWidthSetting",
                table: "Settings",
                nullable: false,
                defaultValue: 100);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored widths are lost here; rerunning Up sets every row back to 100.
            migrationBuilder.DropColumn(
                name: "FaceThumbnailWidthSetting",
                table: "Settings");
        }
    }
}
