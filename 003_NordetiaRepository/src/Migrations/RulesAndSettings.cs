/*
 * An Entity Framework Core migration that adds six nullable boolean export flags to the Settings
 * table and creates three new tables. LibraryFolder is a folder tree that points back into itself
 * and belongs to a Library row. FileTypeRule and NamePatternRule each attach rules to one folder.
 * Up creates LibraryFolder before the two rule tables, because both hold foreign keys to it, and
 * ends by indexing each foreign key column. Down reverses this, dropping the rule tables before
 * LibraryFolder and then removing the Settings columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class RulesAndSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All six flags are nullable, so rows already in Settings get null instead of false,
            // and code reading them must handle null as a third state.
            migrationBuilder.AddColumn<bool>(
                name: "ExportDateTimeTaken",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportDescription",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportGeoCoordinates",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportKeywords",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportMWGFaceRegions",
                table: "Settings",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportMicrosoftFaceRegions",
                table: "Settings",
                nullable: true);

            // A folder with a null ParentId has no parent row, so it is a top of the tree; a null
            // LibraryId leaves the folder outside any library.
            migrationBuilder.CreateTable(
                name: "LibraryFolder",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(maxLength: 260, nullable: true),
                    Removed = table.Column<bool>(nullable: false),
                    LibraryId = table.Column<long>(nullable: true),
                    ParentId = table.Column<int>(nullable: true),
                    IsIncluded = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryFolder", x => x.Id);
                    // With cascade, deleting a Library row also deletes its folders, and that
                    // delete goes on to the folders' children and their rules.
                    table.ForeignKey(
                        name: "FK_LibraryFolder_Library_LibraryId",
                        column: x => x.LibraryId,
                        principalTable: "Library",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This key points back into LibraryFolder, so its cascade is recursive:
                    // deleting one folder removes its whole subtree of descendants.
                    table.ForeignKey(
                        name: "FK_LibraryFolder_LibraryFolder_ParentId",
                        column: x => x.ParentId,
                        principalTable: "LibraryFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FolderId is not nullable, so each file type rule must belong to exactly one existing
            // folder. The rule is deleted along with that folder.
            migrationBuilder.CreateTable(
                name: "FileTypeRule",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderId = table.Column<int>(nullable: false),
                    Propagation = table.Column<int>(type: "int", nullable: true),
                    FileType = table.Column<int>(nullable: false),
                    IsIncluded = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileTypeRule", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FileTypeRule_LibraryFolder_FolderId",
                        column: x => x.FolderId,
                        principalTable: "LibraryFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only Id, FolderId and PrecedenceRank are required here; the pattern, its type and
            // the other int-typed columns may all be null.
            migrationBuilder.CreateTable(
                name: "NamePatternRule",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderId = table.Column<int>(nullable: false),
                    PatternType = table.Column<int>(type: "int", nullable: true),
                    Pattern = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    PrecedenceRank = table.Column<int>(nullable: false),
                    Propagation = table.Column<int>(type: "int", nullable: true),
                    TargetType = table.Column<int>(type: "int", nullable: true),
                    Effect = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NamePatternRule", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NamePatternRule_LibraryFolder_FolderId",
                        column: x => x.FolderId,
                        principalTable: "LibraryFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each foreign key column gets its own index, so looking up a folder's rules, a
            // library's folders or a folder's children, including the lookups a cascading delete
            // makes, does not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_FileTypeRule_FolderId",
                table: "FileTypeRule",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_LibraryFolder_LibraryId",
                table: "LibraryFolder",
                column: "LibraryId");

            migrationBuilder.CreateIndex(
                name: "IX_LibraryFolder_ParentId",
                table: "LibraryFolder",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_NamePatternRule_FolderId",
                table: "NamePatternRule",
                column: "FolderId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both rule tables reference LibraryFolder, so they are dropped first; dropping
            // LibraryFolder while they still reference it would break their foreign keys.
            migrationBuilder.DropTable(
                name: "FileTypeRule");

            migrationBuilder.DropTable(
                name: "NamePatternRule");

            migrationBuilder.DropTable(
                name: "LibraryFolder");

            // The Settings columns are removed only after the new tables are gone, reversing the
            // order that Up used to add them.
            migrationBuilder.DropColumn(
                name: "ExportDateTimeTaken",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportDescription",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportGeoCoordinates",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportKeywords",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportMWGFaceRegions",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ExportMicrosoftFaceRegions",
                table: "Settings");
        }
    }
}
