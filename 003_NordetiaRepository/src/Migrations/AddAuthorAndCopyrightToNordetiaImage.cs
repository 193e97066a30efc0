using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class AddAuthorAndCopyrightToNordetiaImage : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get null and no default value is needed; 255
            // is the declared maximum length.
            migrationBuilder.AddColumn<string>(
                name: "Author",
                table: "NordetiaImage",
                maxLength: 255,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Copyright",
                table: "NordetiaImage",
                maxLength: 1000,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Author",
                table: "NordetiaImage");

            migrationBuilder.DropColumn(
                name: "Copyright",
                table: "NordetiaImage");
        }
    }
}
