/*
 * Adds a required integer column, DirtyMetadataSections, to the NordetiaImage table and then fills
 * it for images whose metadata is still waiting to be processed. Up must add the column before the
 * UPDATE runs, because the raw SQL names that column and would fail without it. Down removes only
 * the column, so any values the backfill wrote are lost on rollback. BuildTargetModel describes
 * the whole entity model as it stands once this migration is applied, which EF Core uses as the
 * model state this migration produces.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to NordetiaDataContext, and EF Core orders
    /// migrations by the id string in the Migration attribute, so the timestamp prefix fixes where
    /// this one runs in the sequence.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20240119154214_3976_TrackDirtyMetadataSections")]
    public class _3976_TrackDirtyMetadataSections : Migration
    {
        /// <summary>
        /// The {0} placeholder is filled by string.Format in Up. The WHERE clause picks rows whose
        /// MetadataVersion is ahead of MetadataProcessed. For example, a row with MetadataVersion 3
        /// and MetadataProcessed 2 is updated, while a row with 2 and 2 keeps the default 0.
        /// </summary>
        const string AddDirtyMetadataSectionsSqlTemplate = @"UPDATE NordetiaImage
                SET DirtyMetadataSections = {0}
                WHERE MetadataVersion > MetadataProcessed";

		/// <summary>
		/// The two operations are queued in order, AddColumn first and then Sql, so the column
		/// exists before the UPDATE touches it.
		/// </summary>
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The column is non-nullable, so it needs a default. With a default of 0, rows already
			// in a populated table get a value and satisfy the NOT NULL constraint.
			migrationBuilder.AddColumn<int>(
				name: "DirtyMetadataSections",
				table: "NordetiaImage",
				nullable: false,
				defaultValue: 0);

            // The value is a fixed integer formatted into the SQL text, so the same statement runs
            // on every database this migration is applied to.
            var sql = string.Format(AddDirtyMetadataSectionsSqlTemplate, 447);
            // Sql adds the statement as a raw operation that runs after the AddColumn queued
            // above. Rows outside the WHERE condition keep 0.
            migrationBuilder.Sql(sql);
        }

		/// <summary>
		/// The UPDATE in Up only wrote to the new column, so dropping that column is the whole
		/// reversal.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.DropColumn(
				name: "DirtyMetadataSections",
				table: "NordetiaImage");
		}

		/// <summary>
		/// The snapshot names entities by string rather than by CLR type, so it keeps describing
		/// this schema even if the model classes change later.
		/// </summary>
		protected override void BuildTargetModel(ModelBuilder modelBuilder)
		{
			// Records the EF Core tooling version this snapshot was generated with.
			modelBuilder
				.HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

			modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
				{
					// ValueGeneratedOnAdd lets the database assign the key when a row is inserted.
					// The other long and int Id properties below follow the same pattern.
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

					// A plain, non-unique index, so several faces may share an ExternalId,
					// including null.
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

					// Nullable enum-like values are mapped explicitly to an int column. The same
					// mapping is used for the rule fields on NamePatternRule.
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

					// The unique composite index allows only one ImageFile per Path within a
					// library. Inserting a second row with the same LibraryId and Path fails at
					// the database, while the same Path under a different library is allowed.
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

					// Library paths allow up to 8192 characters, which is longer than the 4096
					// allowed for ImageFile.Path.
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

					// LibraryFolder names are capped at 260 characters. ParentId is nullable, so a
					// folder with no parent is a top-level folder.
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

					b.Property<int>("FaceThumbnailWidthSetting");

					b.Property<int?>("LoggingLevel");

					b.Property<int>("MinFaceWidthSetting");

					b.Property<float>("MinimumSubmitFaceQualityScore");

					b.Property<float>("MinimumSuggestionFaceQualityScore");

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

					// A unique index on FaceId means each face can have at most one Suggestion.
					// This matches the one-to-one relationship configured further down.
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

                    // This is the property added by this migration, so the snapshot now matches
                    // the column created in Up.
                    b.Property<int>("DirtyMetadataSections");
					b.Property<int>("ExifOrientation");

					b.Property<long>("FileSize");

					// The property name and the column name differ here. SQL that queries the
					// table directly must use GpsLatLocationCreated, and the same applies to the
					// longitude column below.
					b.Property<double?>("GpsLatLocation")
						.HasColumnName("GpsLatLocationCreated");

					b.Property<double?>("GpsLonLocation")
						.HasColumnName("GpsLonLocationCreated");

					b.Property<int>("Height");

					b.Property<DateTime?>("ImageDate");

					b.Property<DateTime?>("ImageMetadataDate");

					// MetadataProcessed and MetadataVersion are the two columns compared by the
					// backfill's WHERE clause in Up.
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

			modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
				{
					// UpgradeSetting uses its string Key as the primary key, capped at 100
					// characters, instead of a numeric Id.
					b.Property<string>("Key")
						.ValueGeneratedOnAdd()
						.HasMaxLength(100);

					b.Property<int>("BuildNumber");

					b.Property<string>("Value")
						.HasMaxLength(1024);

					b.HasKey("Key");

					b.ToTable("UpgradeSetting");
				});

			// Relationships are configured in a second pass, after every entity above has been
			// declared, so each HasOne can refer to an entity type that already exists.
			modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
				{
					// Both foreign keys on Face are nullable and no OnDelete is given, so EF
					// Core's convention for optional relationships applies instead of a cascade.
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
					// With cascade delete, deleting a Library or a NordetiaImage also deletes its
					// ImageFile rows.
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

					// This is a self-reference with cascade delete. Deleting a folder removes its
					// child folders, then their children, and so on down the tree. Deleting a
					// Library also removes its folders through the relationship above.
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
					// This is a one-to-one relationship, so the foreign-key owner has to be named
					// explicitly. The key lives on Suggestion.FaceId, backed by the unique index
					// declared earlier.
					b.HasOne("Nordetia.Repository.Models.Face", "Face")
						.WithOne("Suggestion")
						.HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
						.OnDelete(DeleteBehavior.Cascade);

					// Deleting a Person, a Face or a NordetiaImage removes every Suggestion that
					// points to it.
					b.HasOne("Nordetia.Repository.Models.Person", "Person")
						.WithMany("Suggestions")
						.HasForeignKey("PersonId")
						.OnDelete(DeleteBehavior.Cascade);

					b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
						.WithMany("Suggestions")
						.HasForeignKey("NordetiaImageId")
						.OnDelete(DeleteBehavior.Cascade);
				});

			// NordetiaImageKeyword links images to keywords many-to-many. Deleting either an image
			// or a keyword cascades to remove its link rows, while the entity on the other side is
			// kept.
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
