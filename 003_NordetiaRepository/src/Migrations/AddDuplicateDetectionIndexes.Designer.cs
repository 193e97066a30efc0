using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20260427120826_AddDuplicateDetectionIndexes")]
    partial class AddDuplicateDetectionIndexes
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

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

                    b.HasIndex("Status");

                    b.HasIndex("PixelHash", "ExifOrientation");

                    b.ToTable("NordetiaImage");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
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

                    b.HasIndex("NordetiaImageId");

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

                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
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
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("BuildNumber");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSetting");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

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
