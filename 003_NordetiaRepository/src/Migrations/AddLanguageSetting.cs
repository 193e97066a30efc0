using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations {
  /// <summary>
  ///   Persists the operator-chosen UI language on the Settings
  ///   row. The column is a nullable string.
  /// </summary>
  [DbContext(typeof(NordetiaDataContext))]
  [Migration("20260615140000_AddLanguageSetting")]
  public class AddLanguageSetting : Migration {
    /// <summary>
    /// Nullable, so existing Settings rows keep null until a language is chosen; no default is
    /// written.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) {
      migrationBuilder.AddColumn<string>(
        name: "Language",
        table: "Settings",
        nullable: true);
    }

    /// <summary>
    /// Dropping the column discards any stored language choice.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
      migrationBuilder.DropColumn(
        name: "Language",
        table: "Settings");
    }
  }
}
