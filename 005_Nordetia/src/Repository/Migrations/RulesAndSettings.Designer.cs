using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20191216151213_RulesAndSettings")]
    partial class RulesAndSettings
    {
        /// <summary>
        /// This is the full model as it stands once this migration has run. The next added
        /// migration is computed as the difference from this model, so it must match the entity
        /// classes and the Up method above.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "3.1.0");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiUrl")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            // Face links to Person and to NordetiaImage through nullable keys with no OnDelete
            // configured. Deleting a person or image therefore does not cascade to its faces the
            // way the other relationships here do.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("FaceHash")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("MatchQuality");

                    b.Property<int>("PersonFaceId");

                    b.Property<long?>("PreviousImageId");

                    b.Property<long?>("ImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    b.HasIndex("FaceHash");

                    b.HasIndex("PersonId");

                    b.HasIndex("ImageId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("FolderId");

                    b.Property<bool>("ApplyToSubfolders");

                    // The nullable int columns carry an explicit INTEGER type to match the type
                    // given in the migration's CreateTable, so the two stay in step.
                    b.Property<int?>("AutoTag")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<DateTime>("DateFileCreated");

                    b.Property<long>("LibraryId");

                    b.Property<string>("FullPath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("RelativePath")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The unique index allows a relative path only once per library. The same
                    // relative path may still appear in different libraries.
                    b.HasIndex("LibraryId", "RelativePath")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Keywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    // FaceQueryContext is required, so every library row must carry a non-null
                    // value, even an empty one.
                    b.Property<string>("FaceQueryContext")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Libraries");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("ApplyToSubfolders");

                    // Nullable here and in the migration. A folder reached only through its parent
                    // can leave LibraryId null.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("FolderPath")
                        .HasMaxLength(260);

                    // ParentId is null for a top-level folder, while children point at their
                    // parent's Id. The Parent relationship below is declared against this key.
                    b.Property<int?>("ParentId");

                    b.Property<bool>("IncludeSubFolders");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("NamePattern");

                    b.Property<int?>("NamePatternFilterType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FolderId");

                    b.Property<string>("TagPattern");

                    b.Property<int?>("ShowTagDialog")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Include");

                    b.Property<int?>("AutoTag")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MatchMode")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Name")
                        .HasMaxLength(10);

                    b.Property<int>("NextFaceId");

                    b.Property<string>("PersonGuid")
                        .HasMaxLength(255);

                    b.Property<long?>("QualityThumbnailNordetiaImageId");

                    b.HasKey("Id");

                    b.ToTable("Persons");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CommandLine");

                    b.Property<int>("DaysOfWeekFlags")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("LastError");

                    b.Property<DateTime?>("LastSuccess");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("NextRun");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CheckDirectoriesFileCount");

                    // These Settings flags are nullable bools, and rows that existed before this
                    // migration hold NULL in them. Readers must handle null as well as true and
                    // false.
                    b.Property<bool?>("HideFaceBox");

                    b.Property<bool?>("ShowTagDialog");

                    b.Property<bool?>("SimilarityUpdatedForLibraryId");

                    b.Property<bool>("HideKeywords");

                    b.Property<bool?>("AutoCreateRulesFolders");

                    b.Property<bool?>("SearchFromStart");

                    b.Property<bool?>("DateCreated");

                    b.Property<bool>("SkipFolder");

                    b.Property<int>("UpArrowGesture");

                    b.Property<int?>("UpDownArrowGesture");

                    b.Property<bool>("UseHighConfidenceOnly");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("QualityThumbnailNordetiaImageId");

                    b.HasKey("Id");

                    // FaceId is unique, which makes Suggestion one-to-one with Face, matching the
                    // WithOne mapping below. A second suggestion for the same face is rejected by
                    // the database.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("QualityThumbnailNordetiaImageId");

                    b.ToTable("Suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiJson")
                        .HasMaxLength(255);

                    b.Property<string>("CameraMake")
                        .HasMaxLength(255);

                    b.Property<string>("CameraModel")
                        .HasMaxLength(255);

                    b.Property<string>("FileName")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("FaceCount");

                    b.Property<long>("FileSizeInBytes");

                    // The column names are given explicitly even though they equal the property
                    // names, so renaming the property does not rename the column.
                    b.Property<double?>("DetectedQuality")
                        .HasColumnName("DetectedQuality");

                    b.Property<double?>("DetectedSharpness")
                        .HasColumnName("DetectedSharpness");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("FaceDetectedOn");

                    b.Property<DateTime?>("FaceNotLookingOn");

                    b.Property<int>("FileSizeInKb");

                    b.Property<int>("Orientation");

                    b.Property<string>("FullPath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Title");

                    b.Property<int>("RelativeFolderId");

                    b.Property<DateTime?>("SimilarityCheckedOn");

                    b.Property<int>("Rotation");

                    b.Property<int>("ThumbnailHeight");

                    b.Property<int>("ThumbnailWidth");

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

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Faces")
                        .HasForeignKey("ImageId");
                });

            // Rules cascade from their folder. A library delete removes its folders, their
            // subfolders and all of their rules in one chain.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting either a library or a NordetiaImage removes the ImageFile rows that point to it.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Files")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Files")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The Parent relationship uses the "Folders" collection on LibraryFolder for
                    // child folders. It is a different collection from Library.Folders above,
                    // although the two share a name.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a face, a person or the thumbnail image removes the suggestion. All three
            // keys are required and cascade.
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

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "QualityThumbnailNordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("QualityThumbnailNordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // NordetiaImageKeyword is the join row between images and keywords, and it is removed when
            // either side is deleted.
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
