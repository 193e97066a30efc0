/*
 * Adds the LiveFolderMonitoring flag to the Library table and records the full data model as it
 * stands once that column exists. EF Core runs Up when migrating forward and Down when rolling
 * this migration back. BuildTargetModel only builds metadata and changes no schema. It works in
 * two passes: first each entity's columns, keys, indexes and table, then a second pass that wires
 * up the foreign keys and their delete behavior between those entities.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;


namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The Migration id sets the order in which migrations are applied, so it must stay unique and
    /// sort after every migration this one depends on. DbContext ties the migration to
    /// NordetiaDataContext, so only that context picks it up.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20210624193346_AddedLiveFolderMonitoring")]
    public class AddedLiveFolderMonitoring : Migration
    {
        /// <summary>
        /// The column is non-nullable, so each Library row that already exists needs a value when
        /// it is added. The default of true is that value, so libraries present before this
        /// migration start with monitoring switched on.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column name and table must match the LiveFolderMonitoring property declared on
            // the Library entity in BuildTargetModel, or the model and schema will disagree.
            migrationBuilder.AddColumn<bool>(
                name: "LiveFolderMonitoring",
                table: "Library",
                nullable: false,
                defaultValue: true);
        }

        /// <summary>
        /// Reverses Up by dropping the column, which discards each library's stored flag. Applying
        /// Up again afterwards sets every library back to true, whatever it held before.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LiveFolderMonitoring",
                table: "Library");
        }

        /// <summary>
        /// Describes the model as it is after Up has run, and EF uses it as the target state for
        /// this migration. Editing it does not alter the database; only Up and Down do that.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Model-level annotation only; it creates no table or column.
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Entities are named by full type-name strings, so this snapshot does not follow later
            // renames of the model classes.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
            {
                // ValueGeneratedOnAdd lets the database assign the key on insert, so new rows can
                // be saved without setting Id.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                // IsRequired makes the column non-nullable, and HasMaxLength caps it at 255
                // characters.
                b.Property<string>("ApiKey")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>("UserId")
                    .IsRequired()
                    .HasMaxLength(255);

                b.HasKey("Id");

                b.ToTable("ArApiConfig");
            });

            // Person and image links are nullable on a face, so a face row can exist without a
            // person, without an image, or without both.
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

                b.Property<int>("Source");

                // ThumbnailId has no relationship configured anywhere in this model, so it is a
                // plain column with no foreign key behind it.
                b.Property<long?>("ThumbnailId");

                b.Property<long?>("NordetiaImageId");

                b.Property<int>("Width");

                b.Property<int>("X");

                b.Property<int>("Y");

                b.HasKey("Id");

                // These indexes are not unique, so several faces may share the same ExternalId or
                // PersonId.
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

                // Nullable with an explicit int column type, so a rule can store no propagation
                // value at all.
                b.Property<int?>("Propagation")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.HasIndex("FolderId");

                b.ToTable("FileTypeRule");
            });

            // Tracks one file on disk for an image. LibraryId and NordetiaImageId are both
            // non-nullable, so each file row belongs to exactly one library and one image.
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

                // File paths can be up to 4096 characters, while Name is limited to 255.
                b.Property<string>("Path")
                    .IsRequired()
                    .HasMaxLength(4096);

                b.Property<DateTime?>("SidecarFileLastWriteTimeUtc");

                b.Property<long>("NordetiaImageId");

                b.HasKey("Id");

                b.HasIndex("NordetiaImageId");

                // The unique pair allows one Path per library. For example, the same path may
                // appear once in library 1 and once in library 2, but a second row with library 1
                // and that path is rejected.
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

            // Library is the table that Up alters. Its model here includes the new flag, so it
            // matches the schema after Up.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreatedOn");

                // Non-nullable bool, matching the nullable: false column added in Up.
                b.Property<bool>("LiveFolderMonitoring");

                // Library paths allow up to 8192 characters, double the ImageFile path limit.
                b.Property<string>("Path")
                    .IsRequired()
                    .HasMaxLength(8192);

                b.HasKey("Id");

                b.ToTable("Library");
            });

            // Folders form a tree through ParentId, and each folder may also point straight at its
            // library.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("IsIncluded");

                b.Property<long?>("LibraryId");

                // Folder names are limited to 260 characters.
                b.Property<string>("Name")
                    .HasMaxLength(260);

                b.Property<int?>("ParentId");

                b.Property<bool>("Removed");

                b.HasKey("Id");

                b.HasIndex("LibraryId");

                b.HasIndex("ParentId");

                b.ToTable("LibraryFolder");
            });

            // Name-pattern rules hang off a folder through a non-nullable FolderId. Each also
            // carries a required PrecedenceRank integer, while its type, effect, target and
            // propagation may be null.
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

            // Person's ThumbnailId, like Face's, has no relationship configured, so it is stored
            // as a bare value.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreateDate");

                // External cluster ids are capped at 10 characters.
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

            // ScheduledJob stores LibraryId without a relationship, so deleting a library does not
            // remove its jobs through a foreign key.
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

            // Several export flags are nullable bools, so null is a third state stored apart from
            // false. ExportImageMetadata and ExportNamesAsKeywords are non-nullable and always
            // hold true or false.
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

                b.Property<int?>("LoggingLevel");

                b.Property<float>("MinimumSuggestionFaceQualityScore");

                b.Property<bool>("RunNordetiaOnSystemStartup");

                b.HasKey("Id");

                b.ToTable("Settings");
            });

            // A suggestion ties a face to a person and an image. All three keys are non-nullable,
            // so a suggestion cannot exist without each of them.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreateDate");

                b.Property<long>("FaceId");

                b.Property<long>("PersonId");

                b.Property<long>("NordetiaImageId");

                b.HasKey("Id");

                // The unique index allows at most one suggestion per face, matching the one-to-one
                // relationship configured below.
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

                // HasColumnName maps the property to a column with a different name. Queries use
                // GpsLatLocation, but the SQL reads and writes GpsLatLocationCreated, and the
                // longitude property below works the same way.
                b.Property<double?>("GpsLatLocation")
                    .HasColumnName("GpsLatLocationCreated");

                b.Property<double?>("GpsLonLocation")
                    .HasColumnName("GpsLonLocationCreated");

                b.Property<int>("Height");

                b.Property<DateTime?>("ImageDate");

                b.Property<DateTime?>("ImageMetadataDate");

                b.Property<int>("MetadataProcessed");

                b.Property<int>("MetadataVersion");

                // Name is the only required string on the image, capped at 255 characters.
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

            // Link table between images and keywords, with its own Id key, so nothing in the model
            // stops the same keyword-image pair from being stored twice.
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

            // The primary key is the string Key, capped at 100 characters, rather than a numeric
            // id.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
            {
                b.Property<string>("Key")
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(100);

                b.Property<int>("BuildNumber");

                b.Property<string>("Value")
                    .HasMaxLength(1024);

                // Keying on Key means each setting name can appear only once in the table.
                b.HasKey("Key");

                b.ToTable("UpgradeSetting");
            });

            // Relationships are declared here, after every entity has been defined, so each
            // navigation can refer to entities configured above.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
            {
                // PersonId and NordetiaImageId are nullable and no delete behavior is set here.
                // Deleting a person or an image therefore does not delete its faces through this
                // relationship; EF only clears the keys of faces it has loaded.
                b.HasOne("Nordetia.Repository.Models.Person", "Person")
                    .WithMany("Faces")
                    .HasForeignKey("PersonId");

                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("Faces")
                    .HasForeignKey("NordetiaImageId");
            });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
            {
                // FolderId is non-nullable, so every file-type rule belongs to a folder, and
                // deleting that folder removes its rules.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                    .WithMany("FileTypeRules")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
            {
                // Deleting a library removes its ImageFile rows. Deleting a NordetiaImage does the same
                // through the second relationship below.
                b.HasOne("Nordetia.Repository.Models.Library", "Library")
                    .WithMany("ImageFiles")
                    .HasForeignKey("LibraryId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("ImageFiles")
                    .HasForeignKey("NordetiaImageId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
            {
                // Deleting a library removes its folders. Those deletions then remove their
                // file-type and name-pattern rules, so one library delete can clear folders, rules
                // and ImageFile rows together.
                b.HasOne("Nordetia.Repository.Models.Library", "Library")
                    .WithMany("Folders")
                    .HasForeignKey("LibraryId")
                    .OnDelete(DeleteBehavior.Cascade);

                // Self-referencing cascade: deleting a folder removes its child folders, and so on
                // down the tree, taking each removed folder's rules with it.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                    .WithMany("Folders")
                    .HasForeignKey("ParentId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
            {
                // Same cascade as FileTypeRule: removing a folder removes its name-pattern rules.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                    .WithMany("NamePatternRules")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
            {
                // WithOne needs the dependent type given explicitly, since either side of a
                // one-to-one could hold the key. Here Suggestion holds FaceId, so deleting a face
                // removes its single suggestion.
                b.HasOne("Nordetia.Repository.Models.Face", "Face")
                    .WithOne("Suggestion")
                    .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                    .OnDelete(DeleteBehavior.Cascade);

                // Deleting a person removes every suggestion that points at them, while faces are
                // only unlinked through the nullable PersonId.
                b.HasOne("Nordetia.Repository.Models.Person", "Person")
                    .WithMany("Suggestions")
                    .HasForeignKey("PersonId")
                    .OnDelete(DeleteBehavior.Cascade);

                // Deleting an image removes its suggestions outright, even though its faces are
                // not removed by cascade.
                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("Suggestions")
                    .HasForeignKey("NordetiaImageId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
            {
                // Deleting a keyword or an image removes only the link rows in NordetiaImageKeyword.
                // The entity on the other side of each link is kept.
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
