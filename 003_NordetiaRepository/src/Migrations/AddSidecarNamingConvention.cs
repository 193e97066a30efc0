/*
 * Adds a nullable integer SidecarNamingConvention column to the Settings table, and Down drops it
 * again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations {
  /// <summary>
  ///   Adds the <c>SidecarNamingConvention</c> per-Settings column
  ///   carrying the active <c>SidecarNamingConvention</c> setting
  ///   ordinal.
  /// </summary>
  [DbContext(typeof(NordetiaDataContext))]
  [Migration("20260625120000_AddSidecarNamingConvention")]
  public class AddSidecarNamingConvention : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
      // No default is given, so Settings rows that already exist hold null rather than any ordinal
      // until a value is written.
      migrationBuilder.AddColumn<int>(
        name: "SidecarNamingConvention",
        table: "Settings",
        nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
      migrationBuilder.DropColumn(
        name: "SidecarNamingConvention",
        table: "Settings");
    }
  }
}
