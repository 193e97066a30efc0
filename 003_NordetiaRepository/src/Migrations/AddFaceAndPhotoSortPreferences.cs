/*
 * Adds two integer sort-preference columns to the Settings table and records the model those
 * columns belong to. Up adds the columns as NOT NULL with a database default of 1, so rows that
 * already exist get a value. Down drops the same two columns, and any values stored in them are
 * lost. BuildTargetModel rebuilds the whole model, every entity and then every relationship, as it
 * should look once Up has run. The EF Core tools use that model as this migration's target model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Pairs this migration with NordetiaDataContext so the EF Core tools can locate it; the migration
    /// id in the attribute is what gets recorded in the migrations history table, so renaming it
    /// makes the tools treat the migration as not yet applied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20250916203231_AddFaceAndPhotoSortPreferences")]
    public class AddFaceAndPhotoSortPreferences : Migration
    {
        /// <summary>
        /// Adds both columns to Settings. They are independent of each other, so their order does
        /// not matter. Neither one has an index or a foreign key.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // nullable: false together with defaultValue: 1 puts 1 into every existing Settings
            // row as the column is created. For example, a table with one settings row ends up
            // with FaceDetailsSortPreference = 1 in that row. The default is set only in the
            // database, not in the model below, so inserts made through EF send the property's own
            // CLR value instead.
            migrationBuilder.AddColumn<int>(
                name: "FaceDetailsSortPreference",
                table: "Settings",
                nullable: false,
                defaultValue: 1);

            // Follows the same rule as the column above. Existing rows get 1, and the value has to
            // stay a non-null int.
            migrationBuilder.AddColumn<int>(
                name: "PhotoDetailsSortPreference",
                table: "Settings",
                nullable: false,
                defaultValue: 1);
        }

        /// <summary>
        /// Undoes Up by dropping both columns. Running Up again afterwards fills every row with 1
        /// again, not with the values it held before.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the column along with all data in it. Any code that still maps
            // FaceDetailsSortPreference fails against a database rolled back past this point.
            migrationBuilder.DropColumn(
                name: "FaceDetailsSortPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PhotoDetailsSortPreference",
                table: "Settings");
        }

        /// <summary>
        /// Builds the model with string entity names and property names instead of CLR types. This
        /// keeps the model independent of how the model classes change later. Property blocks come
        /// first and relationship blocks after them, so every entity exists before anything refers
        /// to it.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version that produced this model as an annotation. It does not
            // affect the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // A key declared with ValueGeneratedOnAdd gets its value from the database on insert.
            // IsRequired makes a string column NOT NULL. HasMaxLength bounds the column length;
            // here both strings are at most 255.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // A long key generated on add. The same pattern repeats in most blocks below,
                    // while FileTypeRule, LibraryFolder, NamePatternRule and ScheduledEvent use
                    // int keys.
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

            // PersonId, ThumbnailId and NordetiaImageId are nullable. A face can therefore exist
            // without a person or an image, and the relationships declared later for it are
            // optional.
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

                    // An index on ExternalId makes lookups by that value faster. It is not unique,
                    // so the schema allows two faces with the same ExternalId.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // Each rule belongs to one LibraryFolder through FolderId. FolderId is a non-nullable
            // int, so every rule must reference a folder.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("FolderId");

                    b.Property<bool>("IsIncluded");

                    // A nullable int whose column type is fixed to int, so the column type does
                    // not depend on the provider's default mapping for the property.
                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("FileTypeRule");
                });

            // Links a file on disk to a Library and a NordetiaImage. Both foreign keys are
            // non-nullable longs, so an ImageFile row needs both.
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

                    // A composite unique index: a given Path may appear only once within a
                    // library. For example, LibraryId 1 with Path "a.jpg" and LibraryId 2 with
                    // Path "a.jpg" can both exist, but a second row with LibraryId 1 and "a.jpg"
                    // is rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            // A keyword has only its text and a creation date. Keywords are linked to images
            // through NordetiaImageKeyword, further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // Text has neither IsRequired nor HasMaxLength. It is a nullable string column
                    // with the provider's default unbounded length.
                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            // Library.Path allows up to 8192 characters, while ImageFile.Path above allows up to
            // 4096.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("EnableScheduledLibraryScan");

                    b.Property<bool>("LiveFolderMonitoring");

                    // A required path, so every library row must store one.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            // Folders form a tree through ParentId, which refers back to LibraryFolder. LibraryId
            // attaches a folder to a library. Both keys are nullable, so a folder may have no
            // parent and no library.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsIncluded");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    // ParentId is an int? that matches the folder's own int key. A null value
                    // marks a folder with no parent folder.
                    b.Property<int?>("ParentId");

                    b.Property<bool>("Removed");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            // A name-based rule for a folder. Effect, PatternType, Propagation and TargetType are
            // nullable ints with an explicit int column type.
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

                    // A non-nullable int on every rule. The schema stores it but adds no index and
                    // no uniqueness to it.
                    b.Property<int>("PrecedenceRank");

                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.Property<int?>("TargetType")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("NamePatternRule");
                });

            // Name and ExternalClusterId are optional strings. ThumbnailId is a nullable long with
            // no relationship declared for it here.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // ExternalClusterId is limited to 10 characters, so a longer value is refused
                    // by the column.
                    b.Property<string>("ExternalClusterId")
                        .HasMaxLength(10);

                    b.Property<int>("IdentificationStatus");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // An event row with nullable trigger dates and a free-length EventData string. It has
            // no foreign keys.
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

            // LibraryId is a nullable long, but no relationship is declared for it here. The
            // database therefore does not enforce that it refers to an existing library.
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

            // The entity whose table Up and Down change. The two int properties added in this
            // migration appear in it, so the model matches the schema after Up.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CpuThrottlingFactor");

                    b.Property<string>("ExifKeywordDelimiter");

                    // The bool? export flags are nullable columns and can hold true, false or
                    // null. ExportImageMetadata and ExportNamesAsKeywords are plain bools and must
                    // be true or false.
                    b.Property<bool?>("ExportDateTimeTaken");

                    b.Property<bool?>("ExportDescription");

                    b.Property<bool?>("ExportGeoCoordinates");

                    b.Property<bool>("ExportImageMetadata");

                    b.Property<bool?>("ExportKeywords");

                    b.Property<bool?>("ExportMWGFaceRegions");

                    b.Property<bool?>("ExportMicrosoftFaceRegions");

                    b.Property<bool>("ExportNamesAsKeywords");

                    b.Property<bool?>("ExportTitle");

                    // Declared as a plain required int with no default value. The default of 1
                    // therefore exists only in the column that Up creates.
                    b.Property<int>("FaceDetailsSortPreference");

                    b.Property<int>("FaceLocateSetting");

                    b.Property<int>("FaceTemplateVersion");

                    b.Property<int>("FaceThumbnailWidthSetting");

                    b.Property<int?>("LoggingLevel");

                    b.Property<int>("MinFaceWidthSetting");

                    b.Property<float>("MinimumSubmitFaceQualityScore");

                    b.Property<float>("MinimumSuggestionFaceQualityScore");

                    b.Property<int>("PeopleDetailsSortPreference");

                    // Declared like FaceDetailsSortPreference. PeopleDetailsSortPreference above
                    // is not touched by Up or Down.
                    b.Property<int>("PhotoDetailsSortPreference");

                    b.Property<bool>("RunNordetiaOnSystemStartup");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // A suggestion ties a face to a person and an image. All three foreign keys are
            // non-nullable longs.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // A unique index on FaceId: the database allows at most one suggestion per
                    // face. This matches the one-to-one relationship declared further down.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            // The central image entity. Face, ImageFile, Suggestion and NordetiaImageKeyword all
            // point to it through a NordetiaImageId property.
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

                    // The property is named GpsLatLocation but is stored in the column
                    // GpsLatLocationCreated. LINQ queries use the property name, while raw SQL
                    // must use the column name. GpsLonLocation below is mapped the same way.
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

            // A join entity with its own generated Id. The indexes on KeywordId and
            // NordetiaImageId are separate and not unique, so the schema allows the same keyword
            // and image pair to be stored more than once.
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

            // The key is the string Key, at most 100 characters, instead of a numeric Id. Value is
            // optional and limited to 1024 characters.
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

            // Relationship blocks are listed separately from the property blocks. Face's foreign
            // keys to Person and NordetiaImage are nullable and declare no OnDelete, so deleting a
            // person or an image does not cascade to the face rows here.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // Deleting a LibraryFolder deletes all its FileTypeRules.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // An ImageFile is deleted when either its Library or its NordetiaImage is deleted.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a library deletes the folders whose LibraryId refers to it. Folders with a
            // null LibraryId are not affected.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A cascade on the self-reference. Deleting a folder deletes its child
                    // folders, their children in turn, and through the rule relationships the
                    // rules of each of those folders.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a LibraryFolder also deletes all its NamePatternRules, in the same way as
            // its FileTypeRules.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Relationships for Suggestion. All three cascade, so a suggestion disappears when its
            // face, its person or its image is deleted.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // A one-to-one relationship has no natural dependent side. HasForeignKey
                    // therefore names Suggestion as the entity that holds FaceId, so deleting a
                    // Face deletes its single Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes all its Suggestions. The person's Faces are only
                    // unlinked, because of the nullable, non-cascading key configured for Face
                    // above.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A NordetiaImage deletion cascades to its ImageFiles, Suggestions and
                    // NordetiaImageKeywords, but its Faces only lose their NordetiaImageId link because of
                    // the relationship configured above.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a Keyword or a NordetiaImage removes only the link rows. Neither deletion
            // deletes anything on the other side of the link.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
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
