using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20210624193346_AddedLiveFolderMonitoring")]
    public class AddedLiveFolderMonitoring : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "ProcessImportSubFolder",
                table: "Library",
                nullable: false,
                defaultValue: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ProcessImportSubFolder",
                table: "Library");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "5.0.1");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiName")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiPassword")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArDomainConfig");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("LastModifiedUtcDate");

                    b.Property<bool>("IsSuggested");

                    b.Property<string>("RecognizeName")
                        .HasMaxLength(255);

                    b.Property<int>("Shape_Height");

                    b.Property<long?>("PersonId");

                    b.Property<float?>("SuggestionRatio");

                    b.Property<float>("Shape_Left");

                    b.Property<int>("Shape_Top");

                    b.Property<long?>("Parentid");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Shape_Width");

                    b.Property<int>("X33Ratio");

                    b.Property<int>("X66Ratio");

                    b.HasKey("Id");

                    b.HasIndex("RecognizeName");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<int>("LibraryFolderId");

                    b.Property<bool>("UserEnabled");

                    b.Property<int?>("UserOrder")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationUtcDate");

                    b.Property<DateTime>("ModifiedUtcDate");

                    b.Property<DateTime?>("LastWriteTimeUtc");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("ProcessingCompletedUtcDate");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("KeywordName");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("LastModifiedUtcDate");

                    b.Property<bool>("ProcessImportSubFolder");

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

                    b.Property<bool>("UserEnabled");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentLibraryFolderId");

                    b.Property<bool>("IncludeChildren");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentLibraryFolderId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<int?>("SystemOrder")
                        .HasColumnType("int");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("Pattern");

                    b.Property<int?>("GroupOrder")
                        .HasColumnType("int");

                    b.Property<int>("PatternType");

                    b.Property<int?>("UserOrder")
                        .HasColumnType("int");

                    b.Property<int?>("DefaultOrder")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("PersonSuffix")
                        .HasMaxLength(10);

                    b.Property<int>("PersonType");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("Parentid");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Enabled");

                    b.Property<DateTime>("LastModifiedUtcDate");

                    b.Property<string>("ScheduleCode");

                    b.Property<int>("ScheduleType");

                    b.Property<DateTime?>("TriggerDate");

                    b.Property<DateTime?>("TriggerUtcDate");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEvents");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Command");

                    b.Property<int>("ErrorCount")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("ExecutionDate");

                    b.Property<DateTime?>("ExecutionUTCDate");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("NextExecutionUTCDate");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AppLogLevel");

                    b.Property<string>("ApplicationTempFolder");

                    b.Property<bool?>("CopyFilesToLibraryFolder");

                    b.Property<bool?>("ExactSearch");

                    b.Property<bool?>("IncludeDescendants");

                    b.Property<bool>("IsFaceRegionsEnabled");

                    b.Property<bool?>("IsShowSiblings");

                    b.Property<bool?>("MatchOneInGroup");

                    b.Property<bool?>("IncludeUntagged");

                    b.Property<bool>("ProcessingFacialRecognitionEnabled");

                    b.Property<bool?>("SearchByRange");

                    b.Property<int>("MaxPhotoPerSearch");

                    b.Property<int?>("SortFilterId");

                    b.Property<float>("MinSuggestionRatio");

                    b.Property<bool>("WindowsLogonEnable");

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

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Camera")
                        .HasMaxLength(255);

                    b.Property<string>("CameraMaker")
                        .HasMaxLength(255);

                    b.Property<string>("Country")
                        .HasMaxLength(255);

                    b.Property<string>("DigicamType")
                        .HasMaxLength(255);

                    b.Property<DateTime>("LastModifiedUtcDate");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("Jpeg_Version");

                    b.Property<long>("NordetiaFileSize");

                    b.Property<double?>("Latitude")
                        .HasColumnName("Gps_Latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnName("Gps_Longitude");

                    b.Property<int>("Shape_Height");

                    b.Property<DateTime?>("Jpeg_LastWriteTimeUtc");

                    b.Property<DateTime?>("Jpeg_Replaced_UTCDate");

                    b.Property<int>("Jpeg_NumberOfPeople");

                    b.Property<int>("Nordetia_Page_Orientation");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Jpeg_CameraModel");

                    b.Property<int>("Nordetia_Page_Height");

                    b.Property<DateTime?>("TakenDate");

                    b.Property<int>("Nordetia_Page_Width");

                    b.Property<string>("Region")
                        .HasMaxLength(512);

                    b.Property<int>("Jpeg_ThumbnailOffset");

                    b.Property<int>("Jpeg_ThumbnailSize");

                    b.Property<int>("Shape_Width");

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

                    b.ToTable("NordetiaImageKeywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("TableCode");

                    b.Property<string>("Version")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSettings");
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
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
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
                        .WithMany("FolderCollection")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "ParentLibraryFolder")
                        .WithMany("FolderCollection")
                        .HasForeignKey("ParentLibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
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
        }
    }
}
