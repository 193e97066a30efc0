/*
 * Defines the first schema migration for a SQLite database behind NordetiaDataContext. Up creates
 * eleven tables, each with an autoincrement integer key, and every table but Settings has nullable
 * InsertDate and ModifyDate columns; Up also builds their indexes. Down drops those tables again.
 * BuildTargetModel describes the same schema as an Entity Framework model as it stands once this
 * migration is applied. It also declares the relationships from Face, Suggestion, ImageFile and
 * NordetiaImageKeyword to their parent tables, which Up does not create as foreign key
 * constraints.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Nordetia.Repository.Migrations
{
    [DbContext (typeof (NordetiaDataContext))]
    [Migration ("20181015210408_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        // Upgrades to new database version
        protected override void Up (MigrationBuilder migrationBuilder)
        {
            //Face
            migrationBuilder.CreateTable (
                name: "Face",
                columns: table => new
                {
                    FaceId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    PersonId = table.Column<Int32> (nullable: false),
                    NordetiaImageId = table.Column<Int32> (nullable: false),
                    X = table.Column<Int32> (nullable: false),
                    Y = table.Column<Int32> (nullable: false),
                    H = table.Column<Int32> (nullable: false),
                    W = table.Column<Int32> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                        {
                    // Every key in this migration comes from an autoincrement column. With the
                    // SQLite AUTOINCREMENT keyword, ids of deleted rows are not handed out again,
                    // so a stale FaceId held elsewhere never points at a newer face.
                    table.PrimaryKey ("PK_Face", x => x.FaceId);
                });

            // FaceId is the primary key and so is already unique. This is a second, separately
            // named index over the same column, and it rejects nothing the key would accept.
            migrationBuilder.CreateIndex (name: "IX_Face_FaceId", table: "Face", column: "FaceId", unique: true);
            // This is a composite index with PersonId as the leading column. Queries that filter
            // by PersonId alone, or by PersonId plus NordetiaImageId, can use it. A filter on
            // NordetiaImageId alone cannot seek on it.
            migrationBuilder.CreateIndex (name: "IX_Face_PersonId_NordetiaImageId", table: "Face", columns: new [] { "PersonId", "NordetiaImageId" }, unique: false);

            // ImageFIlE
            migrationBuilder.CreateTable (
                name: "ImageFile",
                columns: table => new
                {
                    ImageFileId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    FilePath = table.Column<string> (nullable: false),
                    FileName = table.Column<string> (nullable: false),
                    FileHash = table.Column<string> (nullable: true),
                    Status = table.Column<int> (nullable: false),
                    IsGif = table.Column<bool> (nullable: false),
                    FileDate = table.Column<DateTime> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true),
                    LibraryId = table.Column<Int32> (nullable: false)
                },
                constraints: table =>
                        {
                    // FilePath and FileName are NOT NULL, so an insert with either left null
                    // fails, while FileHash may stay null. LibraryId is a required integer that
                    // BuildTargetModel ties to Library.
                    table.PrimaryKey ("PK_ImageFile", x => x.ImageFileId);
                });
            // ImageFileId alone is already unique, so every triple in this index is unique too.
            // The index does not stop two rows from holding the same FilePath and FileName under
            // different ids.
            migrationBuilder.CreateIndex (name: "IX_ImageFile_ImageFileId_FilePath_FileName", table: "ImageFile", columns: new [] { "ImageFileId", "FilePath", "FileName" }, unique: true);

            // Keywords
            migrationBuilder.CreateTable (
                name: "Keyword",
                columns: table => new
                {
                    KeywordId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    Name = table.Column<string> (nullable: true),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                {
                    // Name is nullable and has no unique index, so the same keyword text can sit
                    // in several rows. Images refer to keywords only by KeywordId, through
                    // NordetiaImageKeyword.
                    table.PrimaryKey ("PK_Keyword", x => x.KeywordId);
                });

            // Libraries
            migrationBuilder.CreateTable (
                name: "Library",
                columns: table => new
                {
                    LibraryId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    Name = table.Column<string> (nullable: true),
                    Path = table.Column<string> (nullable: true),
                    CleanupEvery = table.Column<Int32> (nullable: false),
                    WatchForFileSystemChanges = table.Column<Int32> (nullable: false),
                    ScanForNewFiles = table.Column<Int32> (nullable: false),
                    Exclude = table.Column<string> (nullable: true),
                    IsSelected = table.Column<Int32> (nullable: false),
                    Notes = table.Column<string> (nullable: true),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true),
                    IsPrimaryLibrary = table.Column<bool> (nullable: false),
                },
                constraints: table =>
                {
                    // CleanupEvery, WatchForFileSystemChanges, ScanForNewFiles and IsSelected are
                    // Int32 while IsPrimaryLibrary is bool. In SQLite both become INTEGER columns.
                    // Nothing in this table limits how many rows have IsPrimaryLibrary set.
                    table.PrimaryKey ("PK_Library", x => x.LibraryId);
                });
            

            // Both Library indexes take explicit names instead of the IX_ pattern used for the
            // other tables.
            migrationBuilder.CreateIndex(name: "XPKLibrary", table: "Library", columns: new[] { "LibraryId" }, unique: true);
            // This non-unique index covers the same LibraryId column as XPKLibrary and the primary
            // key, so it adds no rule of its own.
            migrationBuilder.CreateIndex(name: "XIF26Library", table: "Library", columns: new[] { "LibraryId" }, unique: false);

            // People
            migrationBuilder.CreateTable (
                name: "Person",
                columns: table => new
                {
                    PersonId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    FirstName = table.Column<string> (nullable: true),
                    LastName = table.Column<string> (nullable: true),
                    NickName = table.Column<string> (nullable: true),
                    BirthDate = table.Column<DateTime> (nullable: true),
                    Notes = table.Column<string> (nullable: true),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                {
                    // Every Person column besides the key is nullable, so a row can exist with no
                    // name, nickname or birth date. Face and Suggestion rows refer to it by
                    // PersonId.
                    table.PrimaryKey ("PK_Person", x => x.PersonId);
                });

            // Settings
            migrationBuilder.CreateTable (
                name: "Settings",
                columns: table => new
                {
                    SettingsId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    AppVersion = table.Column<string> (nullable: true),
                    AppStatus = table.Column<Int32> (nullable: false),
                    LastScheduledJobId = table.Column<Int32> (nullable: false),
                },
                constraints: table =>
                {
                    // AppStatus and LastScheduledJobId are required integers, so an entity saved
                    // without them set writes 0 into both.
                    table.PrimaryKey ("PK_Settings", x => x.SettingsId);
                });
            // This index on the key column is not unique, matching the plain HasIndex on
            // SettingsId in BuildTargetModel. Uniqueness still comes from the primary key.
            migrationBuilder.CreateIndex (name: "IX_Settings_SettingsId", table: "Settings", column: "SettingsId", unique: false);

            // ScheduledJob
            migrationBuilder.CreateTable (
                name: "ScheduledJob",
                columns: table => new
                {
                    ScheduledJobId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    JobName = table.Column<string> (nullable: true),
                    StartDate = table.Column<DateTime> (nullable: false),
                    CompleteDate = table.Column<DateTime> (nullable: true),
                    CompleteId = table.Column<Int32> (nullable: false),
                    Notes = table.Column<string> (nullable: true),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                {
                    // StartDate is required while CompleteDate is nullable, so a row can be
                    // written when a job starts and given a completion date later. CompleteId is a
                    // required integer with no link to another table.
                    table.PrimaryKey ("PK_ScheduledJob", x => x.ScheduledJobId);
                });

            // Suggestions
            migrationBuilder.CreateTable (
                name: "Suggestion",
                columns: table => new
                {
                    SuggestionId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    PersonId = table.Column<Int32> (nullable: false),
                    NordetiaImageId = table.Column<Int32> (nullable: false),
                    OriginalX = table.Column<Int32> (nullable: false),
                    OriginalY = table.Column<Int32> (nullable: false),
                    X = table.Column<Int32> (nullable: false),
                    Y = table.Column<Int32> (nullable: false),
                    W = table.Column<Int32> (nullable: false),
                    H = table.Column<Int32> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                        {
                    // Suggestion repeats Face's PersonId, NordetiaImageId and X, Y, W, H columns
                    // and adds OriginalX and OriginalY. There are no original width or height
                    // columns.
                    table.PrimaryKey ("PK_Suggestion", x => x.SuggestionId);
                });
            // Unique index on the primary key column, mirrored by the IsUnique HasIndex on
            // SuggestionId in BuildTargetModel.
            migrationBuilder.CreateIndex (name: "IX_Suggestion_SuggestionId", table: "Suggestion", column: "SuggestionId", unique: true);
            // With unique left out, CreateIndex builds a non-unique index, so one person can have
            // several suggestions on the same image. PersonId leads here, as in the Face composite
            // index.
            migrationBuilder.CreateIndex (name: "IX_Suggestion_PersonId_NordetiaImageId", table: "Suggestion", columns: new [] { "PersonId", "NordetiaImageId" });

            // NordetiaImage
            migrationBuilder.CreateTable (
                name: "NordetiaImage",
                columns: table => new
                {
                    NordetiaImageId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    ImageFileId = table.Column<Int32> (nullable: false),
                    KeywordsFromWindows = table.Column<string> (nullable: true),
                    KeywordsFromMicrosoftCom = table.Column<string> (nullable: true),
                    KeywordsFromGoogleCloudVision = table.Column<string> (nullable: true),
                    People = table.Column<string> (nullable: true),
                    Notes = table.Column<string> (nullable: true),
                    ScheduledJobId = table.Column<int> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                {
                    // ImageFileId and ScheduledJobId are required integers with no index of their
                    // own. The three Keywords columns and People hold text on the image row
                    // itself, separate from the Keyword rows linked through NordetiaImageKeyword.
                    table.PrimaryKey ("PK_NordetiaImage", x => x.NordetiaImageId);
                });

            // NordetiaImageKeyword
            migrationBuilder.CreateTable (
                name: "NordetiaImageKeyword",
                columns: table => new
                {
                    NordetiaImageKeywordId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    NordetiaImageId = table.Column<Int32> (nullable: false),
                    KeywordId = table.Column<Int32> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                {
                    // There is no unique index on the NordetiaImageId and KeywordId pair, so
                    // inserting the same link twice succeeds and yields two rows.
                    table.PrimaryKey ("PK_NordetiaImageKeyword", x => x.NordetiaImageKeywordId);
                    });

            // ArApiConfig
            migrationBuilder.CreateTable (
                name: "ArApiConfig",
                columns: table => new
                {
                    ArApiConfigId = table.Column<Int32> (nullable: false)
                        .Annotation ("Sqlite:Autoincrement", true),
                    Name = table.Column<string> (nullable: true),
                    ApiUrl = table.Column<string> (nullable: true),
                    Key = table.Column<string> (nullable: true),
                    Secret = table.Column<string> (nullable: true),
                    AddRemove = table.Column<Int32> (nullable: false),
                    InsertDate = table.Column<DateTime> (nullable: true),
                    ModifyDate = table.Column<DateTime> (nullable: true)
                },
                constraints: table =>
                        {
                    // Key and Secret are nullable string columns like Name and ApiUrl. AddRemove
                    // is a required integer.
                    table.PrimaryKey ("PK_ArApiConfig", x => x.ArApiConfigId);
                });

            // Unique index on the key column, matched by the IsUnique HasIndex on ArApiConfigId in
            // BuildTargetModel.
            migrationBuilder.CreateIndex (
                name: "IX_ArApiConfig_ArApiConfigId",
                table: "ArApiConfig",
                column: "ArApiConfigId",
                unique: true);
        }

        // Undoes the upgrade to the new database version
        protected override void Down (MigrationBuilder migrationBuilder)
        {
            // Up creates no foreign key constraints, so these tables can be dropped in any order.
            // Dropping a table in SQLite also drops its indexes, which is why Down has no
            // DropIndex calls.
            migrationBuilder.DropTable (
                name: "ArApiConfig");

            migrationBuilder.DropTable (
                name: "Face");

            migrationBuilder.DropTable (
                name: "ImageFile");

            migrationBuilder.DropTable (
                name: "Keyword");

            migrationBuilder.DropTable (
                name: "Library");

            migrationBuilder.DropTable (
                name: "Person");

            migrationBuilder.DropTable (
                name: "ScheduledJob");

            migrationBuilder.DropTable (
                name: "Settings");

            migrationBuilder.DropTable (
                name: "Suggestion");

            // NordetiaImage is dropped before its link table NordetiaImageKeyword. With no foreign
            // key constraint between them, SQLite accepts this order.
            migrationBuilder.DropTable (
                name: "NordetiaImage");

            // After this call every table created by Up is gone, together with any rows it held.
            // Down keeps no data.
            migrationBuilder.DropTable (
                name: "NordetiaImageKeyword");
        }

        // Defines the Sqlite table structure
        protected override void BuildTargetModel (ModelBuilder modelBuilder)
        {
            // This annotation is metadata on the model only and creates nothing in the database.
            modelBuilder
                .HasAnnotation ("ProductVersion", "2.1.3-rtm-32065");

            // Entities are named by string rather than by CLR type, so this model keeps describing
            // this migration's schema even if the model classes change later. Each property's type
            // must agree with its column in Up, for example int with Int32.
            modelBuilder.Entity ("Nordetia.Repository.Models.ArApiConfig", b =>
            {
                // ValueGeneratedOnAdd leaves the key to the database on insert. EF then reads the
                // generated value back into the entity after saving.
                b.Property<int> ("ArApiConfigId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<int> ("AddRemove");

                b.Property<string> ("ApiUrl");

                // InsertDate and ModifyDate are DateTime?, matching their nullable: true columns.
                // Value-type properties without the question mark, such as AddRemove, are
                // required.
                b.Property<DateTime?> ("InsertDate");

                b.Property<string> ("Key");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("Name");

                b.Property<string> ("Secret");

                b.HasKey ("ArApiConfigId");

                b.HasIndex ("ArApiConfigId")
                        .IsUnique ();

                // ToTable names the table explicitly, so the entity maps to ArApiConfig as Up
                // created it.
                b.ToTable ("ArApiConfig");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Face", b =>
            {
                b.Property<int> ("FaceId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<DateTime?> ("InsertDate");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<int> ("PersonId");

                b.Property<int> ("NordetiaImageId");

                b.Property<int> ("W");

                b.Property<int> ("X");

                b.Property<int> ("Y");

                b.Property<int> ("H");

                b.HasKey ("FaceId");

                b.HasIndex ("FaceId")
                    .IsUnique ();

                // Non-unique, like IX_Face_PersonId_NordetiaImageId in Up, so several faces may
                // share the same person and image pair.
                b.HasIndex ("PersonId", "NordetiaImageId");

                b.ToTable ("Face");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.ImageFile", b =>
            {
                b.Property<int> ("ImageFileId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<string> ("FileHash");

                // FileDate is a non-nullable DateTime, so unlike InsertDate and ModifyDate it is
                // required.
                b.Property<DateTime> ("FileDate");

                // String properties are optional unless IsRequired is called. This is the model
                // side of the NOT NULL FileName and FilePath columns.
                b.Property<string> ("FileName")
                    .IsRequired ();

                b.Property<string> ("FilePath")
                    .IsRequired ();

                b.Property<bool> ("IsGif");

                b.Property<DateTime?> ("InsertDate");

                b.Property<int> ("LibraryId");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<int> ("Status");

                b.HasKey ("ImageFileId");

                // Same composite unique index as in Up. Its default name,
                // IX_ImageFile_ImageFileId_FilePath_FileName, matches the name given there.
                b.HasIndex ("ImageFileId", "FilePath", "FileName")
                    .IsUnique ();

                b.ToTable ("ImageFile");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Keyword", b =>
            {
                b.Property<int> ("KeywordId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<DateTime?> ("InsertDate");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("Name");

                b.HasKey ("KeywordId");

                b.ToTable ("Keyword");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Library", b =>
            {
                b.Property<int> ("LibraryId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<int> ("CleanupEvery");

                b.Property<string> ("Exclude");

                b.Property<DateTime?> ("InsertDate");

                b.Property<int> ("IsSelected");

                b.Property<string> ("Notes");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("Name");

                b.Property<string> ("Path");

                b.Property<int> ("ScanForNewFiles");

                b.Property<int> ("WatchForFileSystemChanges");

                // IsPrimaryLibrary is the one bool among the Library flags. The others are int
                // properties, matching their Int32 columns.
                b.Property<bool> ("IsPrimaryLibrary");

                b.HasKey ("LibraryId");

                b.HasIndex ("LibraryId")
                    .IsUnique ()
                    .HasName ("XPKLibrary");

                b.HasIndex ("LibraryId")
                    .HasName ("XIF26Library");

                b.ToTable ("Library");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Person", b =>
            {
                b.Property<int> ("PersonId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<DateTime?> ("BirthDate");

                b.Property<string> ("FirstName");

                b.Property<DateTime?> ("InsertDate");

                b.Property<string> ("LastName");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("NickName");

                b.Property<string> ("Notes");

                b.HasKey ("PersonId");

                b.ToTable ("Person");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.ScheduledJob", b =>
            {
                b.Property<int> ("ScheduledJobId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<int> ("CompleteId");

                // CompleteDate is DateTime? while StartDate is DateTime, matching which
                // ScheduledJob columns Up made nullable.
                b.Property<DateTime?> ("CompleteDate");

                b.Property<DateTime?> ("InsertDate");

                b.Property<string> ("JobName");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("Notes");

                b.Property<DateTime> ("StartDate");

                b.HasKey ("ScheduledJobId");

                b.ToTable ("ScheduledJob");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Settings", b =>
            {
                b.Property<int> ("SettingsId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<int> ("AppStatus");

                b.Property<string> ("AppVersion");

                b.Property<int> ("LastScheduledJobId");

                b.HasKey ("SettingsId");

                // No IsUnique here, matching the non-unique IX_Settings_SettingsId in Up.
                b.HasIndex ("SettingsId");

                b.ToTable ("Settings");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Suggestion", b =>
            {
                b.Property<int> ("SuggestionId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<DateTime?> ("InsertDate");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<int> ("OriginalX");

                b.Property<int> ("OriginalY");

                b.Property<int> ("PersonId");

                b.Property<int> ("NordetiaImageId");

                b.Property<int> ("H");

                b.Property<int> ("W");

                b.Property<int> ("X");

                b.Property<int> ("Y");

                b.HasKey ("SuggestionId");

                b.HasIndex ("SuggestionId")
                    .IsUnique ();

                // Same non-unique PersonId and NordetiaImageId index as Up creates for Suggestion.
                b.HasIndex ("PersonId", "NordetiaImageId");

                b.ToTable ("Suggestion");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.NordetiaImage", b =>
            {
                b.Property<int> ("NordetiaImageId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<DateTime?> ("InsertDate");

                b.Property<int> ("ImageFileId");

                b.Property<string> ("KeywordsFromGoogleCloudVision");

                b.Property<string> ("KeywordsFromMicrosoftCom");

                b.Property<string> ("KeywordsFromWindows");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<string> ("Notes");

                b.Property<string> ("People");

                b.Property<int> ("ScheduledJobId");

                // NordetiaImage declares no HasIndex, so lookups by ImageFileId or ScheduledJobId
                // have no index to seek on. Only the key is indexed.
                b.HasKey ("NordetiaImageId");

                b.ToTable ("NordetiaImage");
            });

            // The two link columns are plain int properties here. Their relationships to Keyword
            // and NordetiaImage are added in the later Entity call for the same name.
            modelBuilder.Entity ("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
            {
                b.Property<int> ("NordetiaImageKeywordId")
                    .ValueGeneratedOnAdd ()
                    .HasAnnotation ("Sqlite:Autoincrement", true);

                b.Property<int> ("KeywordId");

                b.Property<DateTime?> ("InsertDate");

                b.Property<DateTime?> ("ModifyDate");

                b.Property<int> ("NordetiaImageId");

                b.HasKey ("NordetiaImageKeywordId");

                b.ToTable ("NordetiaImageKeyword");
            });

            // Calling Entity again with the same name extends the Face entity configured above
            // rather than adding a new one. Every relationship in this model is declared in these
            // later calls.
            modelBuilder.Entity ("Nordetia.Repository.Models.Face", b =>
            {
                // WithMany with no argument means Person has no collection navigation for faces.
                // PersonId is a non-nullable int, so EF treats the relationship as required.
                b.HasOne ("Nordetia.Repository.Models.Person")
                    .WithMany ()
                    .HasForeignKey ("PersonId");

                // Faces hang off NordetiaImage, not ImageFile. An image file is reached through
                // NordetiaImage.ImageFileId.
                b.HasOne ("Nordetia.Repository.Models.NordetiaImage")
                    .WithMany ()
                    .HasForeignKey ("NordetiaImageId");
            });

            // Each ImageFile belongs to one Library through its required LibraryId. Library gets
            // no navigation back to its files.
            modelBuilder.Entity ("Nordetia.Repository.Models.ImageFile", b =>
            {
                b.HasOne ("Nordetia.Repository.Models.Library")
                    .WithMany ()
                    .HasForeignKey ("LibraryId");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.Suggestion", b =>
            {
                // Suggestion points at Person and NordetiaImage the same way Face does: by
                // non-nullable int keys, with no navigation on either parent.
                b.HasOne ("Nordetia.Repository.Models.Person")
                    .WithMany ()
                    .HasForeignKey ("PersonId");

                b.HasOne ("Nordetia.Repository.Models.NordetiaImage")
                    .WithMany ()
                    .HasForeignKey ("NordetiaImageId");
            });

            modelBuilder.Entity ("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
            {
                // NordetiaImageKeyword is the link row between an image and a keyword. Each row
                // pairs one NordetiaImageId with one KeywordId.
                b.HasOne ("Nordetia.Repository.Models.Keyword")
                    .WithMany ()
                    .HasForeignKey ("KeywordId");

                // Both sides of the link are required, since NordetiaImageId and KeywordId are
                // non-nullable ints.
                b.HasOne ("Nordetia.Repository.Models.NordetiaImage")
                    .WithMany ()
                    .HasForeignKey ("NordetiaImageId");
            });
        }
    }
}
