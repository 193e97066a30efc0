/*
 * Entity Framework Core migration that adds a non-nullable boolean EnableScheduledLibraryScan
 * column to the Library table and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <inheritdoc />
    public partial class AddEnableScheduledLibraryScan : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value because the column is non-nullable, so each gets true.
            migrationBuilder.AddColumn<bool>(
                name: "EnableScheduledLibraryScan",
                table: "Library",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored flags, so reapplying Up resets every row to true.
            migrationBuilder.DropColumn(
                name: "EnableScheduledLibraryScan",
                table: "Library");
        }
    }
}
