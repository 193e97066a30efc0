using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata.Internal;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20210422175014_DeletedFaces")]
    partial class DeletedFaces
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "5.0.3");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<bool>("Deleted");

                    b.Property<string>("Hash")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("ImageFileId");

                    b.Property<float?>("LikelihoodThreshold");

                    b.Property<float>("PositionX");

                    b.Property<int>("PositionY");

                    b.Property<long?>("PredictedPersonId");

                    b.Property<long?>("SelectedPersonId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    b.HasIndex("Hash");

                    b.HasIndex("ImageFileId");

                    b.HasIndex("SelectedPersonId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Extension");

                    b.Property<int>("LibraryId");

                    b.Property<bool>("Whitelist");

                    b.Property<int?>(global::StringTable.StringTable.GetResourceString(199406))
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<DateTime>("DateModified");

                    b.Property<DateTime?>("DateTaken");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("ScanDate");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<string>("Word");

                    b.HasKey("Id");

                    b.ToTable("Keywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Libraries");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Deleted");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("Root");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Pattern");

                    b.Property<int?>(global::StringTable.StringTable.GetResourceString(199450))
                        .HasColumnType("INTEGER");

                    b.Property<int>("PersonId");

                    b.Property<string>("Source");

                    b.Property<int?>("SourceId")
                        .HasColumnType("INTEGER");

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(199510));

                    b.Property<int?>(global::StringTable.StringTable.GetResourceString(199406))
                        .HasColumnType("INTEGER");

                    b.Property<int?>(global::StringTable.StringTable.GetResourceString(199542))
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PersonId");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<string>("Gender")
                        .HasMaxLength(10);

                    b.Property<int>("HighLightId");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("PumpedFromId");

                    b.HasKey("Id");

                    b.ToTable("People");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Active");

                    b.Property<DateTime>("Added");

                    b.Property<string>("DaysEnabled");

                    b.Property<int>("EventType");

                    b.Property<DateTime?>("ExecutedAt");

                    b.Property<DateTime?>("ExpiresOn");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEvents");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CorrelationId");

                    b.Property<int>("Result")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("ExpiresOn");

                    b.Property<DateTime?>("FinishedAt");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("ScheduledAt");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CullFacesTimeout");

                    b.Property<string>("DelimitedPreferredFileProperties");

                    b.Property<bool?>("EnableInternalRepository");

                    b.Property<bool?>("EnableMicrosoftCloudApiRepository");

                    b.Property<bool?>("EnablePowerShellService");

                    b.Property<bool>(global::StringTable.StringTable.GetResourceString(198244));

                    b.Property<bool?>("PopulateFaceProperties");

                    b.Property<bool?>(global::StringTable.StringTable.GetResourceString(195392));

                    b.Property<bool?>(global::StringTable.StringTable.GetResourceString(195436));

                    b.Property<bool>(global::StringTable.StringTable.GetResourceString(195116));

                    b.Property<bool?>(global::StringTable.StringTable.GetResourceString(195902));

                    b.Property<int>("ScanDelayInMinutes");

                    b.Property<int?>("ProcessingTimeOut");

                    b.Property<float>("Thumbnail_Maximum_Quality");

                    b.Property<bool>(global::StringTable.StringTable.GetResourceString(198324));

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Created");

                    b.Property<long>("FaceId");

                    b.Property<long>("ImageFileId");

                    b.Property<long>("PersonId");

                    b.HasKey("Id");

                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("ImageFileId");

                    b.HasIndex("PersonId");

                    b.ToTable("Suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198370))
                        .HasMaxLength(255);

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198396))
                        .HasMaxLength(255);

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198428))
                        .HasMaxLength(255);

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198454))
                        .HasMaxLength(255);

                    b.Property<DateTime>("Created");

                    b.Property<string>("Pattern")
                        .HasMaxLength(2000);

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198484));

                    b.Property<long>("Hash");

                    b.Property<double?>(global::StringTable.StringTable.GetResourceString(198888))
                        .HasColumnName(global::StringTable.StringTable.GetResourceString(198538));

                    b.Property<double?>(global::StringTable.StringTable.GetResourceString(198920))
                        .HasColumnName(global::StringTable.StringTable.GetResourceString(198584));

                    b.Property<int>("Height");

                    b.Property<DateTime?>(global::StringTable.StringTable.GetResourceString(198630));

                    b.Property<DateTime?>(global::StringTable.StringTable.GetResourceString(195008));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198652));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198690));

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198746));

                    b.Property<DateTime?>(global::StringTable.StringTable.GetResourceString(198768));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198798));

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(195888))
                        .HasMaxLength(512);

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImages");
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

                    b.Property<int>("Stage");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSettings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "SelectedPerson")
                        .WithMany("FacesAssigned")
                        .HasForeignKey("SelectedPersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "ImageFile")
                        .WithMany("FacesAssigned")
                        .HasForeignKey("ImageFileId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Library")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryId")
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
                        .WithMany("Children")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Person")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("PersonPredictions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Suggestions")
                        .HasForeignKey("ImageFileId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("KeywordImages")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
