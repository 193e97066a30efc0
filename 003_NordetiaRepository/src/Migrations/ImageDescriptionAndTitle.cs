/*
 * Adds a nullable Title column of up to 512 characters to the NordetiaImage table; Down drops it
 * to roll the migration back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class ImageDescriptionAndTitle : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Title",
                table: "NordetiaImage",
                maxLength: 512,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any titles already stored.
            migrationBuilder.DropColumn(
                name: "Title",
                table: "NordetiaImage");
        }
    }
}
