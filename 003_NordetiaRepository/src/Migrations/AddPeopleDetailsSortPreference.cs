/*
 * Adds a non-nullable integer PeopleDetailsSortPreference column to the Settings table and records
 * the full entity model that results from that change. Up and Down are inverse schema steps that
 * EF Core runs when it applies or reverts this migration. BuildTargetModel lays out the model in
 * two passes. The first declares every entity's columns, keys and indexes. The second, after all
 * entities exist, wires up the foreign-key relationships and their delete behavior. Entities are
 * named by string rather than by CLR type, so this snapshot keeps describing the model as it was
 * here even if the model classes later change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Migration for NordetiaDataContext. The id string orders it among the other migrations, so it must
    /// stay unique and sort after every earlier step. BuildTargetModel must describe the whole
    /// model as it stands once Up has run.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20250908022109_AddPeopleDetailsSortPreference")]
    public class AddPeopleDetailsSortPreference : Migration
    {
        /// <summary>
        /// Applies the schema change; the only effect is one new column on Settings, and no
        /// existing rows or tables are otherwise touched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, existing Settings rows need a value when it is
            // added; defaultValue 0 fills them, so every row holds 0 until the application writes
            // a different preference. The int type here must agree with the int property declared
            // for Settings further down in BuildTargetModel.
            migrationBuilder.AddColumn<int>(
                name: "PeopleDetailsSortPreference",
                table: "Settings",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Reverts Up by removing the column; any stored sort preferences are discarded and are not
        /// restored if Up runs again, which brings them back as 0.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PeopleDetailsSortPreference",
                table: "Settings");
        }

        /// <summary>
        /// Rebuilds the whole model rather than just the change, so the migrations tooling can
        /// compare it with the current model when scaffolding the next migration.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Annotation recorded with the snapshot; it carries no schema of its own.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
            {
                // ValueGeneratedOnAdd lets the store assign the key on insert, so new entities are
                // saved with Id left unset; most entities use long keys, while FileTypeRule,
                // LibraryFolder, NamePatternRule and ScheduledEvent use int.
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

            // PersonId and NordetiaImageId are nullable, so a face can exist with no person assigned or
            // with no image link. Queries must allow for both.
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

                // No relationship is configured for ThumbnailId anywhere in this model, so the
                // database does not check that it points at an existing row.
                b.Property<long?>("ThumbnailId");

                b.Property<long?>("NordetiaImageId");

                b.Property<int>("Width");

                b.Property<int>("X");

                b.Property<int>("Y");

                b.HasKey("Id");

                // ExternalId is indexed for lookups but not unique, and it is nullable, so several
                // faces may share a value or have none.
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

                // HasColumnType("int") fixes the store type explicitly for this nullable int; null
                // means no propagation value has been set.
                b.Property<int?>("Propagation")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.HasIndex("FolderId");

                b.ToTable("FileTypeRule");
            });

            // Each ImageFile row ties one path within a library to a NordetiaImage; several files
            // may point at the same image, since NordetiaImageId is not unique.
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

                // The composite unique index forbids the same Path twice within one library, while
                // the same Path under two different LibraryId values is allowed. For example, (1,
                // "a.jpg") and (2, "a.jpg") can coexist, but a second (1, "a.jpg") insert fails.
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

                // Library paths allow up to 8192 characters, longer than the 4096 allowed for
                // ImageFile.Path, so maximum lengths differ between the two tables.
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

                // LibraryId is nullable here, unlike ImageFile.LibraryId, so a folder row may
                // exist without a library.
                b.Property<long?>("LibraryId");

                b.Property<string>("Name")
                    .HasMaxLength(260);

                // ParentId links a folder to another LibraryFolder row, forming a tree; a null
                // ParentId marks a folder with no parent.
                b.Property<int?>("ParentId");

                b.Property<bool>("Removed");

                b.HasKey("Id");

                b.HasIndex("LibraryId");

                b.HasIndex("ParentId");

                b.ToTable("LibraryFolder");
            });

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

                // PrecedenceRank is a required int, so every rule carries a rank even when the
                // nullable fields around it are empty.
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

                // ExternalClusterId is limited to 10 characters, much shorter than the 255 used
                // for Name.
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

                // JobType is stored as an int.
                b.Property<int>("JobType")
                    .HasMaxLength(100);

                b.Property<DateTime?>("LastCompletedTime");

                b.Property<DateTime?>("LastStartTime");

                // Like the ThumbnailId columns, LibraryId here has no configured relationship, so
                // it is not tied to Library by a foreign key in this model.
                b.Property<long?>("LibraryId");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<DateTime?>("NextScheduledExecuteTime");

                b.HasKey("Id");

                b.ToTable("ScheduledJob");
            });

            // Settings is the table Up alters; this block must keep listing every column it holds
            // after Up, including the new sort preference.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<int>("CpuThrottlingFactor");

                b.Property<string>("ExifKeywordDelimiter");

                // The nullable export flags can be null as well as true or false, so code reading
                // them has to treat null as a separate state; ExportImageMetadata and
                // ExportNamesAsKeywords are plain bools and cannot be null.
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

                b.Property<int>("FaceTemplateVersion");

                b.Property<int>("FaceThumbnailWidthSetting");

                b.Property<int?>("LoggingLevel");

                b.Property<int>("MinFaceWidthSetting");

                b.Property<float>("MinimumSubmitFaceQualityScore");

                b.Property<float>("MinimumSuggestionFaceQualityScore");

                // The column added by Up, declared as a non-nullable int so the snapshot matches
                // the AddColumn call.
                b.Property<int>("PeopleDetailsSortPreference");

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

                // The unique index on FaceId backs the one-to-one link configured below: a face
                // can have at most one Suggestion row.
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

                b.Property<int>("DirtyMetadataSections");

                b.Property<int>("ExifOrientation");

                b.Property<long>("FileSize");

                // The property name and the column name differ here, as HasColumnName maps
                // GpsLatLocation to GpsLatLocationCreated; raw SQL must use the column name.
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

            // Links keywords to images through a row with its own Id key rather than a composite
            // key; the KeywordId and NordetiaImageId indexes below speed lookups but are not
            // unique.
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
                // UpgradeSetting is keyed by a string of up to 100 characters instead of a numeric
                // Id.
                b.Property<string>("Key")
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(100);

                b.Property<int>("BuildNumber");

                b.Property<string>("Value")
                    .HasMaxLength(1024);

                b.HasKey("Key");

                b.ToTable("UpgradeSetting");
            });

            // Relationship pass: these blocks reopen entities declared above and only add foreign
            // keys, so they must come after every entity they reference.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
            {
                // No OnDelete is given for either face relationship, unlike the relationships
                // below, so deleting a Person or NordetiaImage uses the convention for optional
                // relationships rather than a cascade.
                b.HasOne("Nordetia.Repository.Models.Person", "Person")
                    .WithMany("Faces")
                    .HasForeignKey("PersonId");

                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("Faces")
                    .HasForeignKey("NordetiaImageId");
            });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
            {
                // Cascade delete means removing a LibraryFolder also removes its FileTypeRule
                // rows.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                    .WithMany("FileTypeRules")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
            {
                // Deleting a Library removes all its ImageFile rows; deleting a NordetiaImage
                // below does the same for the files pointing at it.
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
                b.HasOne("Nordetia.Repository.Models.Library", "Library")
                    .WithMany("Folders")
                    .HasForeignKey("LibraryId")
                    .OnDelete(DeleteBehavior.Cascade);

                // The self-reference cascades, so deleting a folder removes its child folders,
                // their children in turn, and their rules. Both this and the Library link expose a
                // collection named Folders, one on Library and one on LibraryFolder.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                    .WithMany("Folders")
                    .HasForeignKey("ParentId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
            {
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                    .WithMany("NamePatternRules")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
            {
                // WithOne together with the unique FaceId index makes Face to Suggestion
                // one-to-one, with the foreign key held by Suggestion; deleting the face deletes
                // its suggestion.
                b.HasOne("Nordetia.Repository.Models.Face", "Face")
                    .WithOne("Suggestion")
                    .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                    .OnDelete(DeleteBehavior.Cascade);

                // A suggestion is also removed when its Person or its NordetiaImage is deleted, so
                // three different deletes can remove the same row.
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
                // Deleting either a Keyword or a NordetiaImage removes the link rows that
                // reference it, but never the entity on the other side of the link.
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
