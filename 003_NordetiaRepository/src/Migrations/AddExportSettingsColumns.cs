/*
 * Adds three optional export flags to the Settings table and drops them on rollback; Up and Down
 * touch the same three columns in the same order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class AddExportSettingsColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Typed as bool but nullable, so existing Settings rows hold null rather than false
            // until a value is written. Code that reads these flags has to handle that third
            // state.
            migrationBuilder.AddColumn<bool>(
                name: "ExportIPTCFaceRegions",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportAuthor",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportCopyright",
                table: "Settings",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ExportIPTCFaceRegions",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportAuthor",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportCopyright",
                table: "Settings");
        }
    }
}
