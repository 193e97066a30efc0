/*
 * Adds a non-nullable boolean Deleted column to Faces on upgrade and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class DeletedFaces : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing face rows, which the non-nullable column requires.
            migrationBuilder.AddColumn<bool>(
                name: "Deleted",
                table: "Faces",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any Deleted flags already stored.
            migrationBuilder.DropColumn(
                name: "Deleted",
                table: "Faces");
        }
    }
}
