/*
 * Adds an optional boolean setting to the Settings table, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20260217000000_AddNonDestructiveMetadataMode")]
    public partial class AddNonDestructiveMetadataMode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Settings rows read NULL until a value is written; the model
            // snapshot declares it as bool? to match.
            migrationBuilder.AddColumn<bool>(
                name: "NonDestructiveMetadataMode",
                table: "Settings",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses any stored value for this setting.
            migrationBuilder.DropColumn(
                name: "NonDestructiveMetadataMode",
                table: "Settings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");
        }
    }
}
