/*
 * Adds two nullable floating-point columns to Settings for the last manual face height and width,
 * and drops both in Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class AddManualFaceSizeSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so each column stays null for existing rows; the model snapshot
            // beside this migration maps both as double? properties.
            migrationBuilder.AddColumn<double>(
                name: "LastManualFaceHeight",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "LastManualFaceWidth",
                table: "Settings",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LastManualFaceHeight",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "LastManualFaceWidth",
                table: "Settings");
        }
    }
}
