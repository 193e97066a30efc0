/*
 * Adds a nullable ExifKeywordDelimiter column to the Settings table when the migration is applied,
 * and removes it when the migration is reverted, so Up and Down are exact inverses for that one
 * column. EF Core calls Up while moving the database forward past this migration and Down while
 * moving it back before it. BuildTargetModel makes no schema changes of its own. Instead it
 * rebuilds the whole model as it stands once Up has run, naming entities by string rather than by
 * CLR type. Each table is declared first and its relationships are added afterwards.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Binds this migration to NordetiaDataContext; the Migration id orders it among the other
    /// migrations, so it runs after every migration with an earlier id and before any later one.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200102200618_ExifDelimiterSetting")]
    public class ExifDelimiterSetting : Migration
    {
        /// <summary>
        /// Runs when the database is updated to this migration or a later one; it touches only the
        /// Settings table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and no default is given, existing Settings rows get
            // NULL here, so code reading the setting must handle a missing value; making it
            // required would need a default for those rows.
            migrationBuilder.AddColumn<string>(
                name: "ExifKeywordDelimiter",
                table: "Settings",
                nullable: true);
        }

        /// <summary>
        /// Runs when the database is rolled back to a migration older than this one, and must undo
        /// exactly what Up added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any delimiter value stored in it; applying Up again
            // brings the column back empty, with NULL in every row.
            migrationBuilder.DropColumn(
                name: "ExifKeywordDelimiter",
                table: "Settings");
        }

        /// <summary>
        /// Describes the complete model after this migration, which EF Core exposes as the
        /// migration's target model; its Settings entity must include ExifKeywordDelimiter or this
        /// description and the schema left by Up would disagree.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Entities are named by string, so this description does not depend on the current
            // shape of the model classes; the names must still match the entity types the context
            // maps.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd leaves the key to the database on insert, so new rows
                    // are added with Id at its default value.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired makes the column NOT NULL and HasMaxLength caps it at 255
                    // characters, which the provider can use to choose a bounded string type.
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

                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    // PersonId, ThumbnailId and NordetiaImageId are nullable, so a face can be
                    // stored before it is tied to a person or image; the Person and image links
                    // are configured as optional further down.
                    b.Property<long?>("PersonId");

                    b.Property<float>("Rotation");

                    b.Property<int>("Source");

                    b.Property<long?>("ThumbnailId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // A plain, non-unique index: lookups by ExternalId are indexed, but two faces
                    // may share the same value.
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

                    // A nullable int with an explicit int column type; NULL here means no value
                    // was set, which is distinct from zero.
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

                    // Composite unique index: a given Path may appear once per library, so rows
                    // (1, a.jpg) and (2, a.jpg) can both exist, but a second (1, a.jpg) row is
                    // rejected by the database.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // No length limit is set, so the provider's default unbounded string type
                    // applies; Text is nullable and has no index.
                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    // Library paths allow up to 8192 characters, twice the 4096 allowed for an
                    // ImageFile Path.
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

                    // LibraryId is nullable here, unlike ImageFile.LibraryId, yet the relation
                    // below still cascades, so folders that do point at a library are deleted with
                    // it.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    // ParentId references another LibraryFolder, forming a tree; a NULL parent
                    // marks a folder with no parent row in this table.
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

                    // Limited to 10 characters, far shorter than the other string columns.
                    b.Property<string>("ExternalClusterId")
                        .HasMaxLength(10);

                    b.Property<int>("IdentificationStatus");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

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

                    // The property added by Up; it has no IsRequired or length limit, which
                    // matches the nullable column that AddColumn creates.
                    b.Property<string>("ExifKeywordDelimiter");

                    // Several export flags are bool?, while ExportImageMetadata and
                    // ExportNamesAsKeywords are plain bool, so only the nullable ones can be NULL
                    // and readers must choose a fallback for that case.
                    b.Property<bool?>("ExportDateTimeTaken");

                    b.Property<bool?>("ExportDescription");

                    b.Property<bool?>("ExportGeoCoordinates");

                    b.Property<bool>("ExportImageMetadata");

                    b.Property<bool?>("ExportKeywords");

                    b.Property<bool?>("ExportMWGFaceRegions");

                    b.Property<bool?>("ExportMicrosoftFaceRegions");

                    b.Property<bool>("ExportNamesAsKeywords");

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

                    // The unique index on FaceId enforces the one-to-one relation set below: each
                    // face has at most one Suggestion row.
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

                    // The property is named GpsLatLocation but is stored in the
                    // GpsLatLocationCreated column (likewise for longitude below); HasColumnName
                    // keeps the two linked, so renaming either side alone breaks the mapping.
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

                    // Only the surrogate Id is a key; KeywordId and NordetiaImageId each carry a
                    // plain index for lookups from either side.
                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("NordetiaImageKeyword");
                });

            // A second Entity call with an already declared name returns the same entity, so
            // relationships are attached here once every referenced entity exists in the model.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // These two relations have no OnDelete and nullable keys (PersonId,
                    // NordetiaImageId), so they are optional. Deleting a person or image does not
                    // cascade to its faces the way the required relations below do.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // FolderId is a non-null int, so the relation is required, and deleting a
                    // LibraryFolder deletes its file type rules.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting a Library cascades to its ImageFile rows; together with the
                    // LibraryFolder cascade below, this clears both the files and the folders of
                    // that library.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Required relation with cascade: deleting a NordetiaImage removes its ImageFile
                    // rows, as well as its suggestions and keyword links set up below.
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

                    // A self-referencing cascade: deleting a folder deletes its child folders,
                    // their children and all of their rules, down the whole subtree. For example,
                    // removing A with child B and grandchild C removes A, B and C.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // The same required cascade as FileTypeRule: a folder's name pattern rules are
                    // deleted with the folder.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne makes this one-to-one, and the dependent type is named in
                    // HasForeignKey because either side could otherwise hold the key; deleting a
                    // face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A Suggestion row is removed when its face, its person or its image is
                    // deleted, since all three relations cascade.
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
                    // Deleting a keyword or an image removes the link rows between them but not
                    // the other side: the keyword survives an image's deletion, and the image
                    // survives a keyword's deletion.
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
