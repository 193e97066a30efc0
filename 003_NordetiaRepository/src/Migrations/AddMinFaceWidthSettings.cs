/*
 * Adds an integer MinFaceWidthSetting column to the Settings table when the migration is applied,
 * and drops it when the migration is reverted. EF Core calls Up to apply the migration and Down to
 * revert it. Down is the exact inverse of Up's schema change, but it does not keep the data that
 * was in the column. BuildTargetModel fills the model that EF Core exposes as this migration's
 * TargetModel. That model records every entity, key, index and relationship as they stand once Up
 * has run, and it includes the new Settings column. The methods share no state and depend on no
 * call order among themselves.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The attribute ties this migration to NordetiaDataContext, and the timestamp prefix in the id
    /// fixes where it runs in the migration order. Keep the id unchanged once a database has
    /// applied it, because applied migrations are recorded by this id.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20230327143649_AddMinFaceWidthSettings")]
    public class AddMinFaceWidthSettings : Migration
    {
        /// <summary>
        /// Runs when the migration is applied and changes only the Settings table; it leaves every
        /// other table listed in the target model untouched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of 0, so every row already in Settings
            // receives 0 and the column can be added to a table that already holds data. New rows
            // that give no value also get 0.
            migrationBuilder.AddColumn<int>(
                name: "MinFaceWidthSetting",
                table: "Settings",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Reverses Up by removing the column. Any widths stored in it are lost, and applying Up
        /// again brings every row back with 0, not with its earlier value.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match Up exactly, or reverting would target a column that
            // does not exist.
            migrationBuilder.DropColumn(
                name: "MinFaceWidthSetting",
                table: "Settings");
        }
        
        /// <summary>
        /// Describes the full model after this migration, including entities this migration does
        /// not touch. It does no database work itself; it only builds metadata.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records which EF Core version the model was described with; it has no effect on the
            // schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Entities are named by string rather than by CLR type. This model therefore stays
            // fixed even if the model classes are later renamed or changed.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // The database assigns Id when a row is inserted, so new entities leave it
                    // unset.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired makes the column non-null, and HasMaxLength caps it at 255
                    // characters. Both ApiKey and UserId follow this rule.
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // PersonId, ThumbnailId and NordetiaImageId are nullable, so a face row can exist
            // without a person or image attached. ThumbnailId gets no index or relationship in
            // this model.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("Deleted");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float?>("Quality");

                    b.Property<float>("Rotation");

                    b.Property<bool>("SavedForLater");

                    b.Property<int>("Source");

                    b.Property<bool>("SuggestionCandidate");

                    b.Property<long?>("ThumbnailId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // This index is not unique, so several faces may share the same ExternalId.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("FolderId");

                    b.Property<bool>("IsIncluded");

                    // The nullable int is mapped to an explicit int column type, and null is
                    // stored as NULL.
                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("FileTypeRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("FileCreationTimeUtc");

                    b.Property<DateTime>("FileLastWriteTimeUtc");

                    b.Property<DateTime?>("LastScannedDate");

                    b.Property<long>("LibraryId");

                    // A file name is required and limited to 255 characters, while the full Path
                    // below may reach 4096.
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

                    // Path must be unique within a library. For example, libraries 1 and 2 may
                    // each hold "a/b.jpg", but a second row with library 1 and "a/b.jpg" is
                    // rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("EnableScheduledLibraryScan");

                    b.Property<bool>("LiveFolderMonitoring");

                    // A library's root path is required and may be up to 8192 characters, longer
                    // than an ImageFile Path.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsIncluded");

                    b.Property<long?>("LibraryId");

                    // Folder names are optional and capped at 260 characters.
                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    // ParentId points back into LibraryFolder, forming a tree. A folder whose
                    // ParentId is null has no parent folder.
                    b.Property<int?>("ParentId");

                    b.Property<bool>("Removed");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            // Effect, PatternType, Propagation and TargetType are nullable ints stored in explicit
            // int columns. PrecedenceRank is the only required integer besides the keys.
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

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // ExternalClusterId is limited to 10 characters, much shorter than the other
                    // string columns.
                    b.Property<string>("ExternalClusterId")
                        .HasMaxLength(10);

                    b.Property<int>("IdentificationStatus");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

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

                    b.Property<int>("FaceLocateSetting");

                    b.Property<int>("FaceThumbnailWidthSetting");

                    b.Property<int?>("LoggingLevel");

                    // This is the column Up adds. It is declared as a non-nullable int here,
                    // matching the AddColumn call, so the model and the schema agree.
                    b.Property<int>("MinFaceWidthSetting");

                    b.Property<float>("MinimumSubmitFaceQualityScore");

                    b.Property<float>("MinimumSuggestionFaceQualityScore");

                    b.Property<bool>("RunNordetiaOnSystemStartup");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId allows at most one Suggestion per Face, and it
                    // backs the one-to-one relationship configured further down.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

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

                    // The property is named GpsLatLocation, but its column is
                    // GpsLatLocationCreated. Code uses the property name, while raw SQL must use
                    // the column name. The longitude property below follows the same pattern.
                    b.Property<double?>("GpsLatLocation")
                        .HasColumnName("GpsLatLocationCreated");

                    b.Property<double?>("GpsLonLocation")
                        .HasColumnName("GpsLonLocationCreated");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("ImageDate");

                    b.Property<DateTime?>("ImageMetadataDate");

                    b.Property<int>("MetadataProcessed");

                    b.Property<int>("MetadataVersion");

                    // Name is the only required string on NordetiaImage. Title, Description and
                    // the address parts may all be null.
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

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    // This table is keyed by the string Key of up to 100 characters rather than by
                    // a numeric Id.
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("BuildNumber");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSetting");
                });

            // Calling Entity again with the same name configures the Face entity declared above,
            // not a new one. It adds only relationships, whose navigation names must match those
            // on the model classes.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // No OnDelete is given for either Face relationship, unlike every relationship
                    // below. EF Core's default for an optional relationship therefore applies, and
                    // deleting a Person or image does not cascade to its faces in this model.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Deleting a LibraryFolder deletes its FileTypeRules, because FolderId is
                    // required and cascades.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // An ImageFile is removed when its Library is deleted.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // It is also removed when its NordetiaImage is deleted, so either parent's
                    // deletion takes the file row with it.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Deleting a Library removes its folders, even though LibraryId is nullable
                    // here.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a folder cascades to its child folders, and from them to their
                    // children and their rules. Removing one folder therefore removes its whole
                    // subtree.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Name pattern rules follow the same cascade as FileTypeRules, so both kinds
                    // of rule go with their folder.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // In a one-to-one relationship EF Core cannot tell which side holds the key.
                    // HasForeignKey therefore names Suggestion as the dependent, and deleting a
                    // Face deletes its Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes the suggestions pointing at it, although the Face
                    // rows that carried them stay.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage also deletes its suggestions, so a suggestion goes
                    // when its face, person or image is removed.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Removing a keyword removes its links to images, and removing an image
                    // removes its links to keywords. The Keyword and NordetiaImage rows themselves
                    // are never removed through this join.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
