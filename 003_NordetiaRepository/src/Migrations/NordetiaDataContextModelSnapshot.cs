/*
 * Records the full Entity Framework Core model of NordetiaDataContext, and EF compares it with the
 * current model to work out what the next migration must change. BuildModel makes two passes over
 * the same entity names. The first pass declares each entity's columns, keys, indexes and table.
 * The second pass reopens entities by name to add their relationships and delete rules. Entities
 * are named by strings, so the snapshot does not need the model classes to load. Editing it by
 * hand changes what the next added migration generates.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this snapshot to NordetiaDataContext, so EF tools use it only
    /// for that context and keep it apart from the ThumbsDataContext migrations.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    class NordetiaDataContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // The annotation records which EF Core build wrote the snapshot. The tooling reads it,
            // so it is left as written.
            modelBuilder.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Both ApiKey and UserId are required, so a row with either one null fails on insert.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign Id when a row is inserted.
                    // Callers leave it at zero for new rows.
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

            // Face rows are soft-deleted through Deleted. PersonId and NordetiaImageId are both
            // nullable, so a face can exist with no person assigned and with no image.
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

                    // Quality is nullable, so a face row can be stored before any quality score is
                    // known.
                    b.Property<float?>("Quality");

                    b.Property<float>("Rotation");

                    b.Property<bool>("SavedForLater");

                    // Source is stored as a plain int column, and the snapshot declares no
                    // conversion for it.
                    b.Property<int>("Source");

                    b.Property<bool>("SuggestionCandidate");

                    // No relationship is declared for ThumbnailId anywhere in this model, so the
                    // database does not check the value against any table.
                    b.Property<long?>("ThumbnailId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // This index is not unique, so several faces may share one ExternalId.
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

                    // Propagation is a nullable int with an explicit column type of int. A rule
                    // may hold no propagation value.
                    b.Property<int?>("Propagation")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // The FolderId index backs the cascading foreign key to LibraryFolder, so
                    // deleting a folder can find its rules quickly.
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

                    // Path allows up to 4096 characters, while Library.Path allows 8192.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("SidecarFileLastWriteTimeUtc");

                    // NordetiaImageId is not nullable, so every file row must point to an image.
                    // The non-unique index lets many files share one image.
                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The unique pair (LibraryId, Path) allows each path once per library. For
                    // example, library 1 and library 2 may each hold "a/b.jpg", but a second
                    // ("a/b.jpg") row in library 1 is rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // Text is nullable and has no index or unique constraint here, so nothing at
                    // the database level stops two keywords with the same text.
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

                    // Both LibraryId and ParentId are nullable, so a folder may have no library
                    // and may have no parent, as a top-level folder does.
                    b.Property<long?>("LibraryId");

                    // The Name limit is 260 characters.
                    b.Property<string>("Name")
                        .HasMaxLength(260);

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

                    // PrecedenceRank is required, unlike the nullable rule fields around it, so
                    // every rule carries a rank.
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

                    // ExternalClusterId is limited to 10 characters. Longer values are rejected by
                    // providers that enforce the length.
                    b.Property<string>("ExternalClusterId")
                        .HasMaxLength(10);

                    b.Property<int>("IdentificationStatus");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.PersonGroup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // ColorIndex has a database default of 0. When a new row's value is still the
                    // CLR default 0, EF leaves the column out of the insert, and the database
                    // fills in 0.
                    b.Property<int>("ColorIndex")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailId");

                    b.HasKey("Id");

                    // Group names are unique, so creating a second group with an existing name
                    // fails on insert.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("PersonGroup");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.PersonGroupMember", b =>
                {
                    b.Property<long>("PersonGroupId");

                    b.Property<long>("PersonId");

                    // The composite key (PersonGroupId, PersonId) lets a person appear only once
                    // in each group. Its leading column already serves lookups by group, so only
                    // PersonId gets a separate index for lookups by person.
                    b.HasKey("PersonGroupId", "PersonId");

                    b.HasIndex("PersonId");

                    b.ToTable("PersonGroupMember");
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

                    // JobType is stored as an int column.
                    b.Property<int>("JobType")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("LastCompletedTime");

                    b.Property<DateTime?>("LastStartTime");

                    // LibraryId has no declared relationship, so deleting a library does not touch
                    // its scheduled jobs.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("NextScheduledExecuteTime");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            // Settings has many nullable flags and sizes, so a row can hold no value for them in
            // addition to true, false or a number.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CpuThrottlingFactor");

                    b.Property<int>("DefaultFaceScanMode");

                    b.Property<string>("ExifKeywordDelimiter");

                    b.Property<bool?>("ExportAuthor");

                    b.Property<bool?>("ExportCopyright");

                    b.Property<bool?>("ExportDateTimeTaken");

                    b.Property<bool?>("ExportDescription");

                    b.Property<bool?>("ExportGeoCoordinates");

                    b.Property<bool?>("ExportIPTCFaceRegions");

                    b.Property<bool>("ExportImageMetadata");

                    b.Property<bool?>("ExportKeywords");

                    b.Property<bool?>("ExportMWGFaceRegions");

                    b.Property<bool?>("ExportMicrosoftFaceRegions");

                    b.Property<bool>("ExportNamesAsKeywords");

                    b.Property<bool?>("ExportTitle");

                    b.Property<int>("FaceDetailsSortPreference");

                    b.Property<int>("FaceLocateSetting");

                    b.Property<int>("FaceTemplateVersion");

                    b.Property<int>("FaceThumbnailWidthSetting");

                    b.Property<string>("Language");

                    b.Property<double?>("LastManualFaceHeight");

                    b.Property<double?>("LastManualFaceWidth");

                    b.Property<int?>("LoggingLevel");

                    b.Property<int>("MinFaceWidthSetting");

                    b.Property<float>("MinimumSubmitFaceQualityScore");

                    b.Property<float>("MinimumSuggestionFaceQualityScore");

                    b.Property<bool?>("NonDestructiveMetadataMode");

                    b.Property<int>("PeopleDetailsSortPreference");

                    b.Property<int>("PhotoDetailsSortPreference");

                    b.Property<double?>("PhotoViewerWindowHeight");

                    b.Property<double?>("PhotoViewerWindowLeft");

                    b.Property<double?>("PhotoViewerWindowTop");

                    b.Property<double?>("PhotoViewerWindowWidth");

                    b.Property<bool>("RunNordetiaOnSystemStartup");

                    b.Property<int?>("SidecarNamingConvention");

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

                    // The unique index on FaceId allows at most one suggestion per face. This
                    // matches the one-to-one relationship declared further down.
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

                    b.Property<DateTime?>("AlternateImageDate");

                    b.Property<string>("Author");

                    b.Property<string>("Copyright");

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("DirtyMetadataSections");

                    b.Property<int>("ExifOrientation");

                    b.Property<long>("FileSize");

                    // The property GpsLatLocation is stored in the column GpsLatLocationCreated,
                    // and GpsLonLocation is mapped the same way. Raw SQL must use the column
                    // names.
                    b.Property<double?>("GpsLatLocation")
                        .HasColumnName("GpsLatLocationCreated");

                    b.Property<double?>("GpsLonLocation")
                        .HasColumnName("GpsLonLocationCreated");

                    b.Property<bool>("HasDateDiscrepancy");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("ImageDate");

                    b.Property<int?>("ImageDatePrecision");

                    b.Property<DateTime?>("ImageMetadataDate");

                    b.Property<string>("LocationTitle")
                        .HasMaxLength(512);

                    b.Property<int>("MetadataProcessed");

                    b.Property<bool>("MetadataSidecarFallback");

                    b.Property<int>("MetadataVersion");

                    b.Property<bool>("MetadataWriteFailed");

                    b.Property<int>("MetadataWriteFailedSections");

                    b.Property<DateTime?>("MetadataWriteFailedOn");

                    b.Property<string>("MetadataWriteFailureCategory")
                        .HasMaxLength(100);

                    b.Property<int>("MetadataWriteFailureCount");

                    b.Property<string>("MetadataWriteFailureMessage")
                        .HasMaxLength(2000);

                    b.Property<DateTime?>("MetadataWriteFailureSourceLastWriteTimeUtc");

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

                    // Separate single-column indexes on MetadataWriteFailed and Status support
                    // filtering images by these values.
                    b.HasIndex("MetadataWriteFailed");

                    b.HasIndex("Status");

                    // The composite index is not unique, so images may share a hash and
                    // orientation. Because PixelHash is its leading column, queries that filter on
                    // PixelHash alone can also use it.
                    b.HasIndex("PixelHash", "ExifOrientation");

                    b.ToTable("NordetiaImage");
                });

            // This link table has its own Id and no unique index on (KeywordId, NordetiaImageId),
            // so the same keyword can be linked to an image more than once. PersonGroupMember
            // differs: its key is the pair itself.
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
                    // The primary key is this string Key, up to 100 characters, instead of a
                    // numeric Id.
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("BuildNumber");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSetting");
                });

            // This second pass over Face adds only relationships. Its columns and indexes come
            // from the first block.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // No OnDelete is given for this optional link. EF's default for optional
                    // relationships therefore applies: the database does not cascade, and EF sets
                    // PersonId to null only on faces it is tracking when the person is deleted.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    // The foreign key is optional because NordetiaImageId is nullable. Faces can
                    // outlive their image row with a null link.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Deleting a LibraryFolder also deletes its file-type rules in the database.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // An ImageFile is deleted when either its library or its image is deleted.
                    // Removing a library therefore clears its files but leaves the NordetiaImage
                    // rows.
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

                    // The self-reference cascades down the tree. If root contains A and A contains
                    // B, deleting root removes A and B, and with them every FileTypeRule and
                    // NamePatternRule on those folders. Deleting a Library removes its folders
                    // through the link above.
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

            modelBuilder.Entity("Nordetia.Repository.Models.PersonGroupMember", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.PersonGroup", "PersonGroup")
                        .WithMany("Members")
                        .HasForeignKey("PersonGroupId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("GroupMembers")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // The foreign key is on Suggestion, so HasForeignKey must name the dependent
                    // type. WithOne alone does not say which side holds the key. The cascade fires
                    // only when a face row is deleted. Setting Face.Deleted leaves the suggestion
                    // in place.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A suggestion is also deleted when its person or its image is deleted. Any
                    // one of the three parents removes it.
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
                    // Deleting a keyword or an image removes only the link rows. A Keyword row
                    // stays after its last linked image is deleted.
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
