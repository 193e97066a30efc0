/*
 * Adds a required integer cpuThrottle column to the settings table when applied, and drops it when
 * rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class SettingsCpuThottle : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing settings rows receive 0, since a non-nullable column needs a value for
            // them.
            migrationBuilder.AddColumn<int>(
                name: "cpuThrottle",
                table: "settings",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "cpuThrottle",
                table: "settings");
        }
    }
}
