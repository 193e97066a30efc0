/*
 * Adds a required integer DefaultFaceScanMode column to the Settings table in Up and drops it in
 * Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class AddDefaultFaceScanModeSetting : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column cannot hold null, so existing Settings rows receive 0 through
            // defaultValue.
            migrationBuilder.AddColumn<int>(
                name: "DefaultFaceScanMode",
                table: "Settings",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DefaultFaceScanMode",
                table: "Settings");
        }
    }
}
