/*
 * Adds a required boolean column, SavedForLater, to the Face table, with false as the default, and
 * removes it again when rolled back. Up and Down are the two halves EF Core runs when it moves the
 * database forward or back across this migration. BuildTargetModel changes nothing in the
 * database. It rebuilds the whole entity model as it stands once this migration has been applied:
 * each entity's properties, keys and indexes first, then the relationships and their delete rules.
 * That model has to agree with the Face entity class, which now carries SavedForLater.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// EF Core finds this migration through these attributes: it belongs to NordetiaDataContext,
    /// and its id string sets its place in the sequence of migrations. That id is what the history
    /// table records once the migration has been applied, so it must not change.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20211022200327_SavedForLater")]
    public class SavedForLater : Migration
    {
        /// <summary>
        /// Applies one schema change only; every other table in the model below is untouched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, rows already in Face need a value when it is
            // added; defaultValue false fills each of them, so no existing face starts out marked.
            migrationBuilder.AddColumn<bool>(
                name: "SavedForLater",
                table: "Face",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Undoes Up; whatever SavedForLater values were stored are lost, and applying Up again
        /// resets every face to false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SavedForLater",
                table: "Face");
        }

        /// <summary>
        /// Rebuilds the entity model as it stands once this migration is applied, using entity
        /// names as strings rather than CLR types.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Both ApiKey and UserId are required strings of at most 255 characters, so a row
            // cannot be saved with either missing.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // The database generates the key on insert; a new entity leaves Id at the
                    // default 0 and EF reads the assigned value back after saving.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // Face gains the SavedForLater property here, in line with the column that Up adds.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("Deleted");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    // PersonId and NordetiaImageId are nullable, so a face may exist with no person
                    // assigned and with no image.
                    b.Property<long?>("PersonId");

                    b.Property<float?>("Quality");

                    b.Property<float>("Rotation");

                    // Non-nullable, matching the column definition in Up; changing one without the
                    // other would put the model and the schema out of step.
                    b.Property<bool>("SavedForLater");

                    b.Property<int>("Source");

                    // ThumbnailId is a plain nullable column; no relationship is declared for it
                    // in this model, so the schema does not link it to another table.
                    b.Property<long?>("ThumbnailId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // Non-unique index: several faces may share one ExternalId, or have none at
                    // all.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // Each rule belongs to exactly one folder, because FolderId is a required int;
            // Propagation may be null and is stored with an explicit int column type.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("FolderId");

                    b.Property<bool>("IsIncluded");

                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("FileTypeRule");
                });

            // Each ImageFile row requires a library and an image, as both LibraryId and
            // NordetiaImageId are non-nullable.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("FileCreationTimeUtc");

                    b.Property<DateTime>("FileLastWriteTimeUtc");

                    b.Property<DateTime?>("LastScannedDate");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("SidecarFileLastWriteTimeUtc");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The composite unique index forbids two rows with the same Path inside one
                    // library, yet lets the same Path appear once in each of two different
                    // libraries; a second insert of library 3 with an identical path is rejected
                    // by the database.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            // Text is optional and not indexed, so the schema itself allows two keywords with the
            // same text.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            // Path is required; CreatedOn and LiveFolderMonitoring are non-nullable, so each row
            // stores a value for both.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("LiveFolderMonitoring");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            // LibraryId and ParentId are both nullable, so a folder can exist with no library,
            // with no parent, or with neither.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsIncluded");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("Removed");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            // Effect, PatternType, Propagation and TargetType are nullable ints stored with an
            // explicit int column type; FolderId and PrecedenceRank are required.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<int?>("Effect")
                        .HasColumnType("int");

                    b.Property<int>("FolderId");

                    b.Property<string>("Pattern");

                    b.Property<int?>("PatternType")
                        .HasColumnType("int");

                    b.Property<int>("PrecedenceRank");

                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.Property<int?>("TargetType")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("NamePatternRule");
                });

            // ExternalClusterId may be null but is capped at 10 characters; ThumbnailId is a plain
            // nullable column with no relationship declared for it here.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("ExternalClusterId")
                        .HasMaxLength(10);

                    b.Property<int>("IdentificationStatus");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // TriggerOnDate and LastTriggeredOnDate may be null, while Active, CreatedOn and
            // EventType are required.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Active");

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("EventData");

                    b.Property<int>("EventType");

                    b.Property<DateTime?>("LastTriggeredOnDate");

                    b.Property<DateTime?>("TriggerOnDate");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEvent");
                });

            // LibraryId is a plain nullable column; no relationship to Library is declared, so
            // deleting a library does not cascade to or block its scheduled jobs at the database
            // level.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("JobData");

                    b.Property<int>("JobType")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("LastCompletedTime");

                    b.Property<DateTime?>("LastStartTime");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("NextScheduledExecuteTime");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            // Several export flags are nullable bools, so they can hold null besides true and
            // false, whereas ExportImageMetadata and ExportNamesAsKeywords always hold a value.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CpuThrottlingFactor");

                    b.Property<string>("ExifKeywordDelimiter");

                    b.Property<bool?>("ExportDateTimeTaken");

                    b.Property<bool?>("ExportDescription");

                    b.Property<bool?>("ExportGeoCoordinates");

                    b.Property<bool>("ExportImageMetadata");

                    b.Property<bool?>("ExportKeywords");

                    b.Property<bool?>("ExportMWGFaceRegions");

                    b.Property<bool?>("ExportMicrosoftFaceRegions");

                    b.Property<bool>("ExportNamesAsKeywords");

                    b.Property<bool?>("ExportTitle");

                    b.Property<int>("FaceThumbnailWidthSetting");

                    b.Property<int>("FaceLocateSetting");

                    b.Property<int?>("LoggingLevel");

                    b.Property<float>("MinimumSuggestionFaceQualityScore");

                    b.Property<bool>("RunNordetiaOnSystemStartup");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // A suggestion requires a face, a person and an image, because all three foreign keys
            // are non-nullable.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId allows at most one suggestion per face; inserting
                    // a second suggestion for the same face fails.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            // Name is the only required string; the address, description and title columns are
            // optional but length-capped.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AddressCity")
                        .HasMaxLength(255);

                    b.Property<string>("AddressCountry")
                        .HasMaxLength(255);

                    b.Property<string>("AddressLine")
                        .HasMaxLength(255);

                    b.Property<string>("AddressRegion")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("ExifOrientation");

                    b.Property<long>("FileSize");

                    // The property name and the column name differ here: code uses GpsLatLocation,
                    // while the table column is GpsLatLocationCreated, so raw SQL has to use the
                    // column name.
                    b.Property<double?>("GpsLatLocation")
                        .HasColumnName("GpsLatLocationCreated");

                    b.Property<double?>("GpsLonLocation")
                        .HasColumnName("GpsLonLocationCreated");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("ImageDate");

                    b.Property<DateTime?>("ImageMetadataDate");

                    b.Property<int>("MetadataProcessed");

                    b.Property<int>("MetadataVersion");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("PixelHash");

                    b.Property<int>("Processed");

                    b.Property<DateTime?>("ProcessedDate");

                    b.Property<int>("Status");

                    b.Property<string>("Title")
                        .HasMaxLength(512);

                    b.Property<int>("Type");

                    b.Property<int>("Version");

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            // A join table with its own generated Id rather than a composite key; there is no
            // unique index on the KeywordId and NordetiaImageId pair.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("NordetiaImageKeyword");
                });

            // The key is the Key string itself, up to 100 characters, rather than a numeric Id.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("BuildNumber");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSetting");
                });

            // Face links to Person and NordetiaImage without a delete behaviour set; because both keys
            // are nullable, the default does not cascade, so deleting a person or image leaves its
            // faces behind unless the database clears or blocks the reference.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // Deleting a LibraryFolder deletes all of its FileTypeRule rows.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting a Library removes its ImageFile rows, and deleting a NordetiaImage
                    // removes its ImageFile rows too.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both relationships cascade. Deleting a library removes its folders, and deleting a
            // folder removes its child folders, their children and so on down the tree, along with
            // their rules.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A self-reference. For example, if folder 5 has ParentId 2 and folder 9 has
                    // ParentId 5, deleting folder 2 removes both 5 and 9.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a LibraryFolder deletes all of its NamePatternRule rows.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A suggestion disappears when any one of its face, person or image is deleted.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // With a one-to-one link, the entity name passed to HasForeignKey marks
                    // Suggestion as the side that holds FaceId; together with the unique index,
                    // this makes Face the principal.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Deleting a Keyword or a NordetiaImage removes the join rows that link them; the
                    // rows on the other side stay.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
