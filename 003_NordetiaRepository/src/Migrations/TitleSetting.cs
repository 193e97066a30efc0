/*
 * Adds a nullable boolean ExportTitle column to the Settings table, and can remove it again, as
 * one step in Entity Framework Core's ordered chain of migrations. Up applies the change and Down
 * reverses it by dropping the same column, so Up followed by Down leaves the Settings schema as it
 * was, though any stored ExportTitle values are lost. BuildTargetModel records the whole entity
 * model as it stands after this step: every table, column, index and relationship. EF Core
 * compares against this snapshot when it works out later schema changes. The snapshot's Settings
 * entity already lists ExportTitle as bool?, matching the nullable column that Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to NordetiaDataContext, and the Migration id orders
    /// it among the other migrations by its timestamp prefix.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200204155522_TitleSetting")]
    public class TitleSetting : Migration
    {
        /// <summary>
        /// Run this migration
        /// </summary>
        /// <param name="migrationBuilder"></param>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing Settings rows need no default value and
            // read back as null, which the model's bool? ExportTitle can hold.
            migrationBuilder.AddColumn<bool>(
                name: "ExportTitle",
                table: "Settings",
                nullable: true);
        }

        /// <summary>
        /// Undo this migration
        /// </summary>
        /// <param name="migrationBuilder"></param>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down is only the structural inverse of Up; the values held in ExportTitle are
            // discarded and nothing restores them if Up runs again.
            migrationBuilder.DropColumn("ExportTitle", "Settings");
        }

        /// <summary>
        /// Model snapshot that existed for migration
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The annotation only records which tooling produced the snapshot; it adds nothing to
            // the database schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // ArApiConfig requires both ApiKey and UserId, each up to 255 characters, so a row
            // cannot be saved with either one left null.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
            {
                // ValueGeneratedOnAdd, used on every entity's Id here, lets the store assign the
                // key on insert, so new entities are saved with Id at its default and get the real
                // value back after saving.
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

            // Face stores its region as integer X, Y, Width and Height plus a float Rotation, and
            // an int Source, all of which are required columns.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreatedOn");

                b.Property<string>("ExternalId")
                    .HasMaxLength(255);

                b.Property<int>("Height");

                b.Property<long?>("PersonId");

                b.Property<float>("Rotation");

                b.Property<int>("Source");

                b.Property<long?>("ThumbnailId");

                // Face.NordetiaImageId and Face.PersonId are nullable, so a face can exist with no
                // image or person; their relationships set no delete behavior, unlike the
                // cascading ones, so removing an image or person does not remove its faces through
                // this model.
                b.Property<long?>("NordetiaImageId");

                b.Property<int>("Width");

                b.Property<int>("X");

                b.Property<int>("Y");

                b.HasKey("Id");

                // The ExternalId index is not unique, so several faces may share one value or
                // leave it null.
                b.HasIndex("ExternalId");

                b.HasIndex("PersonId");

                b.HasIndex("NordetiaImageId");

                b.ToTable("Face");
            });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
            {
                // FileTypeRule, LibraryFolder and NamePatternRule use int keys while the other
                // entities use long, so the FolderId foreign keys that point at LibraryFolder are
                // int as well.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<int>("FileType");

                b.Property<int>("FolderId");

                b.Property<bool>("IsIncluded");

                // HasColumnType fixes the store type of this nullable int explicitly rather than
                // leaving it to the provider's default mapping.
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

                // The unique pair lets one Path appear once per library but in any number of
                // libraries; for example, LibraryId 1 and LibraryId 2 may each hold the same path,
                // while a second row with LibraryId 1 and that path is rejected by the database.
                b.HasIndex("LibraryId", "Path")
                    .IsUnique();

                b.ToTable("ImageFile");
            });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreateDate");

                // Text has no required flag, no length limit and no index, so the schema itself
                // allows null and duplicate keyword texts.
                b.Property<string>("Text");

                b.HasKey("Id");

                b.ToTable("Keyword");
            });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreatedOn");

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

                // LibraryId and ParentId are both nullable, so a folder may exist without a
                // library or without a parent; ParentId points back into this same table and forms
                // the folder tree.
                b.Property<long?>("LibraryId");

                // Name is limited to 260 characters, while Library.Path allows 8192 and
                // ImageFile.Path 4096.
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

                // PrecedenceRank is a required int, unlike Effect, PatternType, Propagation and
                // TargetType, which may be null.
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

                // ExternalClusterId holds at most 10 characters; longer values fail when saved.
                b.Property<string>("ExternalClusterId")
                    .HasMaxLength(10);

                b.Property<int>("IdentificationStatus");

                b.Property<string>("Name")
                    .HasMaxLength(255);

                // Person.ThumbnailId, like Face.ThumbnailId, is a plain nullable long with no
                // relationship declared in this model, so no foreign key constraint checks it.
                b.Property<long?>("ThumbnailId");

                b.HasKey("Id");

                b.ToTable("Person");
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

                // ScheduledJob.LibraryId is declared without an index or relationship here, so the
                // database does not check that it names an existing Library.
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

                b.Property<string>("ExifKeywordDelimiter");

                // Settings mixes required bool columns with nullable bool? ones; a nullable export
                // flag may be null in a row, while ExportImageMetadata and ExportNamesAsKeywords
                // must always hold a value.
                b.Property<bool?>("ExportDateTimeTaken");

                b.Property<bool?>("ExportDescription");

                b.Property<bool?>("ExportGeoCoordinates");

                b.Property<bool>("ExportImageMetadata");

                b.Property<bool?>("ExportKeywords");

                b.Property<bool?>("ExportMWGFaceRegions");

                b.Property<bool?>("ExportMicrosoftFaceRegions");

                b.Property<bool>("ExportNamesAsKeywords");

                // This property mirrors the column added in Up; keeping the snapshot and Up
                // consistent is what keeps the next generated migration from adding or dropping it
                // again.
                b.Property<bool?>("ExportTitle");

                b.Property<int>("FaceLocateSetting");

                b.Property<int?>("LoggingLevel");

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

                // A unique index on FaceId, together with the WithOne relationship below, allows
                // at most one Suggestion for any Face.
                b.HasIndex("FaceId")
                    .IsUnique();

                b.HasIndex("PersonId");

                b.HasIndex("NordetiaImageId");

                b.ToTable("Suggestion");
            });

            // NordetiaImage requires Name, up to 255 characters, and caps Title at 512 and
            // Description at 2000.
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

                // HasColumnName maps GpsLatLocation to the column GpsLatLocationCreated, and
                // GpsLonLocation likewise, so queries use the property names while the SQL uses
                // the column names; renaming either side has to keep this mapping in step.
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

                // PixelHash has no length limit and no index, so lookups by it scan the table.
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

            // Relationships are declared in a separate block per entity after all entity types and
            // their properties, so each HasOne names an entity already added to the model.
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
                // FolderId is a required int with cascade delete, so every rule belongs to a
                // folder and deleting a LibraryFolder deletes its FileTypeRules too.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                    .WithMany("FileTypeRules")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
            {
                // An ImageFile cascades from both its Library and its NordetiaImage, so deleting
                // either parent removes the file row.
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

                // The self-reference cascades down the tree: deleting a folder deletes its child
                // folders, then theirs, along with each deleted folder's FileTypeRules and
                // NamePatternRules.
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
                // With the unique FaceId index this is one-to-one; deleting a Face deletes its
                // Suggestion, and deleting a Person or NordetiaImage deletes every Suggestion that
                // references it, so an image with three suggested faces loses all three
                // suggestions.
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
                // NordetiaImageKeyword links keywords to images; deleting a Keyword or an image
                // removes only the link rows, and with no unique index on the pair, the same
                // keyword can be linked to the same image more than once.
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
