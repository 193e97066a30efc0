/*
 * Migrates the SQLite schema to hold per-folder rules and more settings. Up adds six nullable
 * boolean columns to Settings. It then creates LibraryFolders, FileTypeRules and NamePatternRules
 * in that order, because each rule table has a foreign key into LibraryFolders. Last, it indexes
 * every new foreign key column. Down reverses the work, dropping the two rule tables before
 * LibraryFolders and then removing the Settings columns. The partial class pairs with the
 * RulesAndSettings model snapshot, which carries its migration id.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class RulesAndSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new Settings columns are nullable, so rows already in the table receive null
            // instead of needing a default value.
            migrationBuilder.AddColumn<bool>(name: "HideFaceBox", table: "Settings", nullable: true);

            migrationBuilder.AddColumn<bool>(name: "ShowTagDialog", table: "Settings", nullable: true);

            migrationBuilder.AddColumn<bool>(name: "SimilarityUpdatedForLibraryId", table: "Settings", nullable: true);

            migrationBuilder.AddColumn<bool>(name: "AutoCreateRulesFolders", table: "Settings", nullable: true);

            migrationBuilder.AddColumn<bool>(name: "SearchFromStart", table: "Settings", nullable: true);

            migrationBuilder.AddColumn<bool>(name: "DateCreated", table: "Settings", nullable: true);

            // LibraryFolders forms a tree: ParentId points back into the same table and LibraryId
            // ties a folder to a library. Both are nullable, so a folder may have no parent or no
            // library.
            migrationBuilder.CreateTable(
                name: "LibraryFolders",
                columns: x => new
                {
                    Id = x.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderPath = x.Column<string>(maxLength: 260, nullable: true),
                    IncludeSubFolders = x.Column<bool>(nullable: false),
                    LibraryId = x.Column<long>(nullable: true),
                    ParentId = x.Column<int>(nullable: true),
                    ApplyToSubfolders = x.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LibraryFolders", x => x.Id);
                    // Removing a library removes its folders, and through the rule tables' own
                    // cascades, the rules attached to those folders as well.
                    table.ForeignKey(
                        name: "FK_LibraryFolders_Libraries_LibraryId",
                        column: x => x.LibraryId,
                        principalTable: "Libraries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The self-reference cascades, so deleting a folder deletes its whole subtree:
                    // removing folder 1 also removes its child folder 2, every folder below 2, and
                    // the rules of all of them.
                    table.ForeignKey(
                        name: "FK_LibraryFolders_LibraryFolders_ParentId",
                        column: x => x.ParentId,
                        principalTable: "LibraryFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FolderId is required, so every file type rule must belong to an existing folder and
            // is deleted with it. AutoTag is stored as a nullable INTEGER and may be left null.
            migrationBuilder.CreateTable(
                name: "FileTypeRules",
                columns: x => new
                {
                    Id = x.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileType = x.Column<int>(nullable: false),
                    AutoTag = x.Column<int>(type: "INTEGER", nullable: true),
                    FolderId = x.Column<int>(nullable: false),
                    ApplyToSubfolders = x.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileTypeRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FileTypeRules_LibraryFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "LibraryFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name pattern rules likewise require a folder and cascade with it.
            // NamePatternFilterType, AutoTag, ShowTagDialog and MatchMode are nullable INTEGER
            // columns, so a rule can be saved without them.
            migrationBuilder.CreateTable(
                 name: "NamePatternRules",
                columns: x => new
                {
                    Id = x.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Include = x.Column<int>(nullable: false),
                    NamePatternFilterType = x.Column<int>(type: "INTEGER", nullable: true),
                    NamePattern = x.Column<string>(nullable: true),
                    TagPattern = x.Column<string>(nullable: true),
                    FolderId = x.Column<int>(nullable: false),
                    AutoTag = x.Column<int>(type: "INTEGER", nullable: true),
                    ShowTagDialog = x.Column<int>(type: "INTEGER", nullable: true),
                    MatchMode = x.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NamePatternRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NamePatternRules_LibraryFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "LibraryFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes cover the foreign key columns, which lets the database find a folder's
            // rules, a folder's children or a library's folders without scanning the whole table,
            // as the cascading deletes above require.
            migrationBuilder.CreateIndex(
                name: "IX_FileTypeRules_FolderId",
                table: "FileTypeRules",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_LibraryFolders_LibraryId",
                table: "LibraryFolders",
                column: "LibraryId");

            migrationBuilder.CreateIndex(
                name: "IX_LibraryFolders_ParentId",
                table: "LibraryFolders",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_NamePatternRules_FolderId",
                table: "NamePatternRules",
                column: "FolderId");
        }

        /// <summary>
        /// Down undoes Up in reverse dependency order, so no table is dropped while another table
        /// still holds a foreign key to it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The rule tables are dropped first because their foreign keys reference
            // LibraryFolders, which can only be dropped once nothing points at it.
            migrationBuilder.DropTable(
                name: "FileTypeRules");

            migrationBuilder.DropTable(
                name: "NamePatternRules");

            migrationBuilder.DropTable(
                name: "LibraryFolders");

            // The Settings columns are removed last, and any values stored in them are lost with
            // them.
            migrationBuilder.DropColumn( name: "HideFaceBox", table: "Settings");

            migrationBuilder.DropColumn(name: "ShowTagDialog", table: "Settings");

            migrationBuilder.DropColumn( name: "SimilarityUpdatedForLibraryId", table: "Settings");

            migrationBuilder.DropColumn( name: "AutoCreateRulesFolders", table: "Settings");

            migrationBuilder.DropColumn(name: "SearchFromStart", table: "Settings");

            migrationBuilder.DropColumn(name: "DateCreated", table: "Settings"); 
        }
    }
}
