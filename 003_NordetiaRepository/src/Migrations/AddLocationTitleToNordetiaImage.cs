/*
 * Adds an optional LocationTitle column to NordetiaImage and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20260130150000_AddLocationTitleToNordetiaImage")]
    public partial class AddLocationTitleToNordetiaImage : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "LocationTitle",
                table: "NordetiaImage",
                maxLength: 512,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any titles already stored in this column.
            migrationBuilder.DropColumn(
                name: "LocationTitle",
                table: "NordetiaImage");
        }

        /// <summary>
        /// The model built here holds only the product version annotation and no entity
        /// definitions.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");
        }
    }
}
