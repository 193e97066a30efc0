using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Creates the catalogue tables that the later migrations extend. The copy of this migration in
    /// 005 spells its names through hidden strings, so this one is written from this project's own
    /// model: the current schema less what the later migrations here add. It keeps the original id,
    /// so databases that already hold it skip it.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181015210408_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ArApiConfig",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    ApiKey = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArApiConfig", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Keyword",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    CreateDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Keyword", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Library",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", maxLength: 8192, nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Library", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NordetiaImage",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    PixelHash = table.Column<string>(type: "TEXT", nullable: true),
                    ExifOrientation = table.Column<int>(type: "INTEGER", nullable: false),
                    ImageDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    Processed = table.Column<int>(type: "INTEGER", nullable: false),
                    ProcessedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MetadataVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    MetadataProcessed = table.Column<int>(type: "INTEGER", nullable: false),
                    ImageMetadataDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GpsLatLocationCreated = table.Column<double>(type: "REAL", nullable: true),
                    GpsLonLocationCreated = table.Column<double>(type: "REAL", nullable: true),
                    AddressCountry = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    AddressRegion = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    AddressCity = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    AddressLine = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NordetiaImage", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Person",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    ExternalClusterId = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    IdentificationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    CreateDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ThumbnailId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Person", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ScheduledEvent",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    EventData = table.Column<string>(type: "TEXT", nullable: true),
                    TriggerOnDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastTriggeredOnDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledEvent", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ScheduledJob",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<long>(type: "INTEGER", nullable: true),
                    JobType = table.Column<int>(type: "INTEGER", maxLength: 100, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    JobData = table.Column<string>(type: "TEXT", nullable: true),
                    LastStartTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastCompletedTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextScheduledExecuteTime = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledJob", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RunNordetiaOnSystemStartup = table.Column<bool>(type: "INTEGER", nullable: false),
                    FaceLocateSetting = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportImageMetadata = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExportNamesAsKeywords = table.Column<bool>(type: "INTEGER", nullable: false),
                    CpuThrottlingFactor = table.Column<int>(type: "INTEGER", nullable: false),
                    LoggingLevel = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UpgradeSetting",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    BuildNumber = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UpgradeSetting", x => x.Key);
                });

            migrationBuilder.CreateTable(
                name: "ImageFile",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryId = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Path = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: false),
                    FileCreationTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FileLastWriteTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NordetiaImageId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImageFile", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ImageFile_Library_LibraryId",
                        column: x => x.LibraryId,
                        principalTable: "Library",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ImageFile_NordetiaImage_NordetiaImageId",
                        column: x => x.NordetiaImageId,
                        principalTable: "NordetiaImage",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NordetiaImageKeyword",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NordetiaImageId = table.Column<long>(type: "INTEGER", nullable: false),
                    KeywordId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NordetiaImageKeyword", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NordetiaImageKeyword_Keyword_KeywordId",
                        column: x => x.KeywordId,
                        principalTable: "Keyword",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_NordetiaImageKeyword_NordetiaImage_NordetiaImageId",
                        column: x => x.NordetiaImageId,
                        principalTable: "NordetiaImage",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Face",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NordetiaImageId = table.Column<long>(type: "INTEGER", nullable: true),
                    ExternalId = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    X = table.Column<int>(type: "INTEGER", nullable: false),
                    Y = table.Column<int>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    Rotation = table.Column<float>(type: "REAL", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    PersonId = table.Column<long>(type: "INTEGER", nullable: true),
                    ThumbnailId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Deleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Face", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Face_NordetiaImage_NordetiaImageId",
                        column: x => x.NordetiaImageId,
                        principalTable: "NordetiaImage",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Face_Person_PersonId",
                        column: x => x.PersonId,
                        principalTable: "Person",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "Suggestion",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NordetiaImageId = table.Column<long>(type: "INTEGER", nullable: false),
                    PersonId = table.Column<long>(type: "INTEGER", nullable: false),
                    FaceId = table.Column<long>(type: "INTEGER", nullable: false),
                    CreateDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Suggestion", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Suggestion_Face_FaceId",
                        column: x => x.FaceId,
                        principalTable: "Face",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Suggestion_NordetiaImage_NordetiaImageId",
                        column: x => x.NordetiaImageId,
                        principalTable: "NordetiaImage",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Suggestion_Person_PersonId",
                        column: x => x.PersonId,
                        principalTable: "Person",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Face_ExternalId",
                table: "Face",
                column: "ExternalId");

            migrationBuilder.CreateIndex(
                name: "IX_Face_NordetiaImageId",
                table: "Face",
                column: "NordetiaImageId");

            migrationBuilder.CreateIndex(
                name: "IX_Face_PersonId",
                table: "Face",
                column: "PersonId");

            migrationBuilder.CreateIndex(
                name: "IX_ImageFile_LibraryId_Path",
                table: "ImageFile",
                columns: new[] { "LibraryId", "Path" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ImageFile_NordetiaImageId",
                table: "ImageFile",
                column: "NordetiaImageId");

            migrationBuilder.CreateIndex(
                name: "IX_NordetiaImageKeyword_KeywordId",
                table: "NordetiaImageKeyword",
                column: "KeywordId");

            migrationBuilder.CreateIndex(
                name: "IX_NordetiaImageKeyword_NordetiaImageId",
                table: "NordetiaImageKeyword",
                column: "NordetiaImageId");

            migrationBuilder.CreateIndex(
                name: "IX_Suggestion_FaceId",
                table: "Suggestion",
                column: "FaceId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Suggestion_NordetiaImageId",
                table: "Suggestion",
                column: "NordetiaImageId");

            migrationBuilder.CreateIndex(
                name: "IX_Suggestion_PersonId",
                table: "Suggestion",
                column: "PersonId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Suggestion");

            migrationBuilder.DropTable(
                name: "Face");

            migrationBuilder.DropTable(
                name: "NordetiaImageKeyword");

            migrationBuilder.DropTable(
                name: "ImageFile");

            migrationBuilder.DropTable(
                name: "UpgradeSetting");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "ScheduledJob");

            migrationBuilder.DropTable(
                name: "ScheduledEvent");

            migrationBuilder.DropTable(
                name: "Person");

            migrationBuilder.DropTable(
                name: "NordetiaImage");

            migrationBuilder.DropTable(
                name: "Library");

            migrationBuilder.DropTable(
                name: "Keyword");

            migrationBuilder.DropTable(
                name: "ArApiConfig");
        }
    }
}
