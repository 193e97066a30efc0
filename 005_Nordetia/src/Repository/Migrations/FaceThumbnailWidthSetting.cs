/*
 * Adds a required integer face_thumbnail_width column to user_settings on upgrade, and drops it
 * again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class FaceThumbnailWidthSetting : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in user_settings get the default of 100, since the column is
            // non-nullable.
            migrationBuilder.AddColumn<int>(
                name: "face_thumbnail_width",
                table: "user_settings",
                nullable: false,
                defaultValue: 100);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored widths are lost when this runs.
            migrationBuilder.DropColumn(
                name: "face_thumbnail_width",
                table: "user_settings");
        }
    }
}
