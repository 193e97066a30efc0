/*
 * Adds a non-nullable float column, MinimumSubmitFaceQualityScore, to the Settings table, and
 * removes it again on rollback. The two attributes bind the migration to NordetiaDataContext and
 * give it the id that EF Core records once it has been applied. Up and Down mirror each other: one
 * adds the column and the other drops it. BuildTargetModel does not touch the database. It records
 * the whole entity model as it stands once this migration is in place, and EF Core compares
 * against that model when the next model change is turned into a migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The id in the Migration attribute is what EF Core stores in its history table and sorts
    /// migrations by, so it has to stay unique and unchanged once any database has applied it.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20211221223752_MinimumSubmitFaceQualityScore")]
    public class MinimumSubmitFaceQualityScore : Migration
    {
        /// <summary>
        /// Settings rows that already exist get 0 in the new column because the column is NOT NULL.
        /// The default value is what lets a non-nullable column be added to a table that already
        /// holds rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<float>(
                name: "MinimumSubmitFaceQualityScore",
                table: "Settings",
                nullable: false,
                defaultValue: 0f);
        }

        /// <summary>
        /// Dropping the column throws away every stored threshold. Running Down and then Up again
        /// leaves each Settings row at 0, not at its earlier value.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MinimumSubmitFaceQualityScore",
                table: "Settings");
        }

        /// <summary>
        /// The snapshot has to match the Settings entity, including the float added by Up. If this
        /// model and the entity classes drift apart, the next migration will include changes that
        /// no entity class asked for.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Both strings are required and capped at 255 characters, so an insert with a null
            // ApiKey or UserId fails.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // The database supplies this key on insert. A new entity should leave Id at
                    // its default value rather than set one.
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

            // PersonId, Quality, ThumbnailId and NordetiaImageId are all nullable. A face row can
            // therefore exist with no person, no image and no quality score.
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

                    b.Property<bool>("SuggestionCandidate");

                    b.Property<long?>("ThumbnailId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // This index on ExternalId is not unique, so two faces may carry the same
                    // external id.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // FolderId is an int here because LibraryFolder uses an int key, unlike the long keys
            // of most other entities.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("FolderId");

                    b.Property<bool>("IsIncluded");

                    // The enum-like Propagation value is nullable and stored with an explicit int
                    // column type, so null means no value was set.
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

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("SidecarFileLastWriteTimeUtc");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // Several ImageFile rows may point at one NordetiaImage; this index serves
                    // that lookup.
                    b.HasIndex("NordetiaImageId");

                    // The unique index covers the pair (LibraryId, Path). For example, a path
                    // "a/b.jpg" may occur once in library 1 and once in library 2, but a second
                    // row with library 1 and "a/b.jpg" is rejected by the database.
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

            // Library paths may be up to 8192 characters, twice the 4096 allowed for an ImageFile
            // path.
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

            // LibraryFolder refers to itself through ParentId, which forms a folder tree. Both
            // LibraryId and ParentId are nullable, so a folder may have no parent and no library.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsIncluded");

                    b.Property<long?>("LibraryId");

                    // Name is capped at 260 characters and may be null.
                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("Removed");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            // Each rule belongs to exactly one LibraryFolder through the required FolderId. Its
            // enum-like fields are nullable ints stored as int columns.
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

            // ExternalClusterId allows only 10 characters, so a longer value fails on save.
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
                    // Unlike ScheduledEvent, which has an int key, ScheduledJob uses a long key,
                    // and its optional LibraryId has no relationship configured below.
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

            // Settings is the one table that Up changes. All other entities in this model appear
            // only so that the snapshot describes the full model.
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

                    // This matches the column Up adds: a non-nullable float whose rows start at 0.
                    b.Property<float>("MinimumSubmitFaceQualityScore");

                    // Up does not create this neighbouring Suggestion threshold. Only the Submit
                    // column is added by this migration.
                    b.Property<float>("MinimumSuggestionFaceQualityScore");

                    b.Property<bool>("RunNordetiaOnSystemStartup");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // The unique index on FaceId allows at most one Suggestion per Face, which matches the
            // one-to-one relationship configured below.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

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

                    // The property is named GpsLatLocation but is stored in a column named
                    // GpsLatLocationCreated. LINQ queries use the property name, while raw SQL
                    // must use the column name, and the same holds for the longitude property
                    // below.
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

            // This entity's key is the string Key, limited to 100 characters, rather than a
            // numeric Id. Two settings with the same Key therefore cannot coexist.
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

            // Calling Entity again for a type already declared above adds its relationships to
            // that same entity. It does not create a second entity.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // Both foreign keys are nullable and no OnDelete is set, so EF Core's default
                    // for optional relationships applies and the delete does not cascade. Deleting
                    // a Person or an image does not delete its Face rows.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Deleting a LibraryFolder deletes its FileTypeRules.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting a Library deletes every ImageFile row that belongs to it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage also deletes every ImageFile that points to it.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Deleting a Library also deletes its folders, and through the cascades on
                    // FileTypeRule and NamePatternRule it deletes their rules as well.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // This self-reference also cascades. If folder A has child B and B has a
                    // FileTypeRule R, deleting A deletes B, and deleting B deletes R.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Deleting a folder deletes its NamePatternRules, just as it does its
                    // FileTypeRules.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne needs the dependent type named in HasForeignKey, which here places
                    // FaceId on Suggestion. Deleting a Face deletes its single Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes the Suggestions that point to it. Face rows only
                    // lose the relationship under the default rule described above.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage deletes its Suggestions too, on top of the
                    // ImageFile cascade configured earlier.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // NordetiaImageKeyword links images and keywords. Deleting either side removes
                    // only the link rows, never the row on the other side.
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
