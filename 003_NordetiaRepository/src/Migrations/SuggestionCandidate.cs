/*
 * Adds a non-nullable boolean SuggestionCandidate column to the Face table, giving existing rows
 * false. Down drops that column again, so the two steps undo each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class SuggestionCandidate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>("SuggestionCandidate", "Face", nullable: false, defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn("SuggestionCandidate", "Face");
        }
    }
}
