/*
 * Adds an integer DirtyMetadata column to the Image table and marks every image row that already
 * exists when the migration runs. Up adds the column as non-null with a default of 0, then runs a
 * raw UPDATE that overwrites every existing row with 63. Rows inserted later start at 0 unless the
 * application sets a value. The order matters because the UPDATE needs the column to exist. Down
 * only drops the column. BuildTargetModel describes the whole data model as it stands after this
 * migration; Entity Framework compares against it when the next migration is generated, and it
 * never touches the database itself.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// DbContext ties this migration to NordetiaDataContext, and the Migration attribute supplies
    /// the id that Entity Framework uses to order migrations and to record which ones have been
    /// applied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20240119154214_3976_TrackDirtyMetadataSections")]
    public class _3976_TrackDirtyMetadataSections : Migration
    {
        /// <summary>
        /// Runs the column addition and then the data update, in that order, as part of one
        /// migration.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, the database needs a default to fill rows that
            // already exist. Every current Image row holds 0 at the moment this column is added.
            migrationBuilder.AddColumn<int>(
                name: "DirtyMetadata",
                table: "Image",
                nullable: false,
                defaultValue: 0);

            // string.Format puts the constant 63 into the statement, giving "UPDATE Image SET
            // DirtyMetadata = 63". There is no WHERE clause, so the update reaches every row
            // present when the migration runs.
            string sql = string.Format("UPDATE Image SET DirtyMetadata = {0}", 63);
            // The statement is queued after the AddColumn operation and runs after it. Placed
            // before it, the UPDATE would refer to a column that does not exist yet.
            migrationBuilder.Sql(sql);
        }

        /// <summary>
        /// Undoes only the schema change. The values stored in the column are lost. If Up is
        /// applied again, every row, including rows that held 0, is set back to 63.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DirtyMetadata",
                table: "Image");
        }

        /// <summary>
        /// Entities are named by strings, not by CLR types, so this snapshot still compiles after
        /// the model classes change. Each entity is configured twice: the first pass declares
        /// properties, keys, indexes and tables, and a second pass near the end adds the
        /// relationships between entities that are by then all declared.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.0");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd marks the key as generated by the database when a row is
                    // inserted, so new entities can be added with Id left at 0.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired together with HasMaxLength makes the column non-null with a
                    // length limit. The same pair on ApiSecret gives it the same limits.
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiSecret")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<bool>("HasEmbeddings");

                    b.Property<string>("ImageHash")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    // PersonId is nullable, so a face row can exist without a person. The
                    // relationship declared near the end of this method uses this column as its
                    // foreign key.
                    b.Property<long?>("PersonId");

                    b.Property<float?>("ImageRatio");

                    b.Property<float>("ImageRotation");

                    b.Property<bool>("ImageSelected");

                    b.Property<int>("ImageSize");

                    b.Property<bool>("ImageVectorHasNegatives");

                    b.Property<long?>("ThumbnailFaceId");

                    // ImageId is also nullable, so a face does not have to belong to an image row.
                    b.Property<long?>("ImageId");

                    b.Property<int>("Width");

                    b.Property<int>("ResX");

                    b.Property<int>("ResY");

                    b.HasKey("Id");

                    // These three indexes support lookups by hash, by person and by image. None of
                    // them is unique, so several faces may share a hash.
                    b.HasIndex("ImageHash");

                    b.HasIndex("PersonId");

                    b.HasIndex("ImageId");

                    b.ToTable("Face");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ImageType");

                    b.Property<int>("LibraryFolderId");

                    b.Property<bool>("DesiredShallow");

                    // The nullable Trigger value has its column type set explicitly to INTEGER
                    // rather than left to the provider's default mapping.
                    b.Property<int?>("Trigger")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Indexing LibraryFolderId supports the cascade relationship to LibraryFolder
                    // declared later in this method.
                    b.HasIndex("LibraryFolderId");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("Directory");

                    b.Property<DateTime>("FileModifiedTimestamp");

                    b.Property<DateTime?>("FileCreateTimestamp");

                    b.Property<long>("FolderId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("Timestamp");

                    b.Property<long>("ImageId");

                    b.HasKey("Id");

                    b.HasIndex("ImageId");

                    // This composite unique index allows the same Path under different folders but
                    // only once per FolderId. Inserting a second row with the same FolderId and
                    // Path fails at the database.
                    b.HasIndex("FolderId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<bool>("IncludeSubfolders");

                    b.Property<bool>("IsSmart");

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

                    b.Property<bool>("DesiredShallow");

                    // FolderId and ParentFolderId are both nullable, so a folder can be stored
                    // without a library link or without a parent.
                    b.Property<long?>("FolderId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentFolderId");

                    b.Property<bool>("Tracked");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.HasIndex("ParentFolderId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    // Like Trigger in FileTypeRule, each nullable int here is pinned to the
                    // INTEGER column type, while the non-null Result keeps the default mapping.
                    b.Property<int?>("ResultType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("Pattern");

                    b.Property<int?>("ParentType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Result");

                    b.Property<int?>("Trigger")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TriggerType")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("Description")
                        .HasMaxLength(10);

                    b.Property<int>("FilterMode");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThumbnailFaceId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("ChangeAutoPaused");

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("Describer");

                    b.Property<int>("Duration");

                    b.Property<DateTime?>("EndDate");

                    b.Property<DateTime?>("StartTime");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEvents");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Parameters");

                    // Status is declared as an int with a maximum length.
                    b.Property<int>("Status")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("RunAt");

                    b.Property<DateTime?>("RunCompleted");

                    b.Property<long?>("FolderId");

                    // Name is the only required field of a scheduled job. Every run timestamp and
                    // the folder link may stay null.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("RunStarted");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // Settings mixes nullable and non-null flags. Only the nullable ones can be
                    // stored without a value.
                    b.Property<int>("AutoDeleteJunk");

                    b.Property<string>("AutoDeletePattern");

                    b.Property<bool?>("AutoDeleteRename");

                    b.Property<bool?>("AutoDeleteRenameSmart");

                    b.Property<bool?>("AutoDeleteSmart");

                    b.Property<bool>("BlockAll");

                    b.Property<bool?>("BlockFuture");

                    b.Property<bool?>("BlockRename");

                    b.Property<bool?>("BlockRenameSmart");

                    b.Property<bool>("BlockSmart");

                    b.Property<bool?>("MinimizeToTray");

                    b.Property<int>("BlockCapacity");

                    b.Property<int>("BlockForward");

                    b.Property<int?>("BlockPast");

                    b.Property<int>("BlockScroll");

                    b.Property<float>("BlockSensitivity");

                    b.Property<float>("BlockThreshold");

                    b.Property<bool>("ForceWindowStayOnTop");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<long>("DistinctId");

                    b.Property<long>("PersonId");

                    b.Property<long>("ImageId");

                    b.HasKey("Id");

                    // The unique index on DistinctId allows at most one suggestion per value. That
                    // is what enforces the one-to-one link with Face declared later.
                    b.HasIndex("DistinctId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("ImageId");

                    b.ToTable("Suggestion");
                });

            // The entity named NordetiaImage maps to the table "Image", the table that Up alters.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ArMakesGuess")
                        .HasMaxLength(255);

                    b.Property<string>("ArModelsGuess")
                        .HasMaxLength(255);

                    b.Property<string>("ArStyleName")
                        .HasMaxLength(255);

                    b.Property<string>("ArSubjectHeadline")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    // DirtyMetadata is recorded here so that the snapshot matches the column Up
                    // adds. Without it, the next generated migration would try to add the column
                    // again.
                    b.Property<int>("DirtyMetadata");

                    b.Property<int>("FaceCount");

                    b.Property<long>("Pixels");

                    // HasColumnName repeats the property name, fixing the column name as GpsLat
                    // and GpsLong.
                    b.Property<double?>("GpsLat")
                        .HasColumnName("GpsLat");

                    b.Property<double?>("GpsLong")
                        .HasColumnName("GpsLong");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("ImageCreatedTimestamp");

                    b.Property<DateTime?>("ImageModifiedTimestamp");

                    b.Property<int>("ImageRating");

                    b.Property<int>("Location");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Notes");

                    b.Property<int>("NoFaceCount");

                    b.Property<DateTime?>("ReadError");

                    b.Property<int>("CountReadErrors");

                    b.Property<string>("RedirectName")
                        .HasMaxLength(512);

                    b.Property<int>("RedirectStatus");

                    b.Property<int>("RedirectType");

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("Image");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("ImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("ImageId");

                    b.ToTable("ImageKeywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    // The primary key is a string of up to 100 characters and is also marked
                    // ValueGeneratedOnAdd.
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("State");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSettings");
                });

            // Relationships pass. Face links to Person and Image through nullable keys with no
            // OnDelete set, so neither link is declared to cascade.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Faces")
                        .HasForeignKey("ImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Cascade means that deleting a LibraryFolder also deletes its FileTypeRules
                    // rows.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // An ImageFile depends on both a Library, through FolderId, and an image.
                    // Deleting either parent removes the ImageFile rows that point to it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("ImageFiles")
                        .HasForeignKey("ImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // A LibraryFolder links both to its Library and to a parent LibraryFolder. The
                    // self-reference cascades, so deleting a folder deletes its child rows, and
                    // their children in turn.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Subfolders")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Subfolders")
                        .HasForeignKey("ParentFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Deleting a LibraryFolder removes its NamePatternRules, just as it removes
                    // its FileTypeRules.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // A one-to-one link needs the dependent side named explicitly, so
                    // HasForeignKey takes the Suggestion type name and DistinctId as the key
                    // pointing at Face. Deleting a face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "DistinctId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A suggestion is also removed when its Person or its image is deleted, so a
                    // single suggestion row can be reached by three separate cascade paths.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Suggestions")
                        .HasForeignKey("ImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // NordetiaImageKeyword joins keywords to images. Deleting either side cascades
                    // and removes the joining rows.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("Keywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Keywords")
                        .HasForeignKey("ImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
