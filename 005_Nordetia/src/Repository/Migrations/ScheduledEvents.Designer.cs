using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository;
using Strings = StringTable.StringTable;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20201002141628_ScheduledEvents")]
    public class ScheduledEvents : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ScheduledEvent",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation(Strings.GetResourceString(196856), true),
                    FileTypeRuleId = table.Column<int>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    LastRun = table.Column<DateTime>(nullable: true),
                    NextRun = table.Column<DateTime>(nullable: true),
                    Active = table.Column<bool>(nullable: false),
                    CreateDate = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledJob", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ScheduledEvent");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.8");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Hash")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float?>("Left");

                    b.Property<float>("LeftEye");

                    b.Property<int>("Score");

                    b.Property<long?>("SuggestionId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("FaceBytes");

                    b.Property<int>("FaceBytes256");

                    b.HasKey("Id");

                    b.HasIndex("Hash");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Mode");

                    b.Property<int>("MyFileType");

                    b.Property<bool>("ConfirmDeleted");

                    b.Property<int?>("ScanDepthInDays")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("MyFileType");

                    b.ToTable("FileTypeRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<DateTime>(Strings.GetResourceString(195046));

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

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

                    b.Property<string>("Word");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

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

                    b.Property<bool>("ConfirmDeleted");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("THumbnailIndexed");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ExifDate");

                    b.Property<int?>("FileTypeRuleId")
                        .HasColumnType("int");

                    b.Property<int>("MyFileType");

                    b.Property<string>("RegexPattern");

                    b.Property<int?>(Strings.GetResourceString(199484))
                        .HasColumnType("int");

                    b.Property<int>(Strings.GetResourceString(199510));

                    b.Property<int?>("ScanDepthInDays")
                        .HasColumnType("int");

                    b.Property<int?>(Strings.GetResourceString(199542))
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("MyFileType");

                    b.ToTable("NamePatternRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Hash")
                        .HasMaxLength(10);

                    b.Property<int>("Lat");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("SuggestionId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Active");

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Description");

                    b.Property<int>("FileTypeRuleId");

                    b.Property<DateTime?>("LastRun");

                    b.Property<DateTime?>("NextRun");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEvent");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>(Strings.GetResourceString(198088));

                    b.Property<int>(Strings.GetResourceString(198106))
                        .HasMaxLength(100);

                    b.Property<DateTime?>("ActualEnd");

                    b.Property<DateTime?>("ActualStart");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>(Strings.GetResourceString(198192));

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Counter");

                    b.Property<string>("Description");

                    b.Property<bool?>(Strings.GetResourceString(195236));

                    b.Property<bool?>(Strings.GetResourceString(195278));

                    b.Property<bool?>(Strings.GetResourceString(195316));

                    b.Property<bool>(Strings.GetResourceString(198244));

                    b.Property<bool?>(Strings.GetResourceString(195360));

                    b.Property<bool?>(Strings.GetResourceString(195392));

                    b.Property<bool?>(Strings.GetResourceString(195436));

                    b.Property<bool>(Strings.GetResourceString(195116));

                    b.Property<bool?>(Strings.GetResourceString(195902));

                    b.Property<int>(Strings.GetResourceString(198286));

                    b.Property<int?>(Strings.GetResourceString(195162));

                    b.Property<float>(Strings.GetResourceString(195978));

                    b.Property<bool>(Strings.GetResourceString(198324));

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

                    b.Property<string>("CameraFNumber")
                        .HasMaxLength(255);

                    b.Property<string>("CameraFocalLength")
                        .HasMaxLength(255);

                    b.Property<string>("CameraMake")
                        .HasMaxLength(255);

                    b.Property<string>("CameraModel")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("ExifDate")
                        .HasMaxLength(2000);

                    b.Property<int>("ExifDeviceOrientation");

                    b.Property<long>(Strings.GetResourceString(198518));

                    b.Property<double?>("ExifLatitude")
                        .HasColumnName("ExifLattitude");

                    b.Property<double?>("ExifLongitude")
                        .HasColumnName("ExifLotitude");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("FileModificationDate");

                    b.Property<DateTime?>("ImportedDate");

                    b.Property<int>("ImportedFileSize");

                    b.Property<int>("ImportedHeight");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ImportedOriginalPath");

                    b.Property<int>("ImportedWidth");

                    b.Property<DateTime?>(Strings.GetResourceString(198768));

                    b.Property<int>("ItemCount");

                    b.Property<string>("ImportedProcessedPath")
                        .HasMaxLength(512);

                    b.Property<int>(Strings.GetResourceString(55696));

                    b.Property<int>(Strings.GetResourceString(46130));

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
                    b.Property<string>("SettingKey")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("Counter");

                    b.Property<string>("SettingDescription")
                        .HasMaxLength(1024);

                    b.HasKey("SettingKey");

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
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", Strings.GetResourceString(199566))
                        .WithMany(Strings.GetResourceString(199582))
                        .HasForeignKey("MyFileType")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Images")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Images")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("LibraryFolders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", Strings.GetResourceString(199630))
                        .WithMany("LibraryFolders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", Strings.GetResourceString(199566))
                        .WithMany("NamePatterns")
                        .HasForeignKey("MyFileType")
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
                        .WithMany("Keywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Keywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
