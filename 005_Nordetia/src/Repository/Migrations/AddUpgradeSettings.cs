/*
 * Creates the UpgradeSettings table on Up and drops it on Down; those two methods are the only
 * schema changes this migration makes. BuildTargetModel records the full entity model as it stands
 * once this migration is applied. That includes every earlier table as well as the new one, so the
 * migrations runtime has the schema at this point without reading the current entity classes. The
 * entity blocks declare columns, keys and indexes first, and a second group of blocks then adds
 * the relationships between them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

using Nordetia.Repository;
using Nordetia.Repository.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Ties this migration to NordetiaDataContext; the migration id must sort after every earlier
    /// migration, because EF Core applies pending migrations in id order and records each id in its
    /// history table once applied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200221221021_AddUpgradeSettings")]
    public class AddUpgradeSettings : Migration
    {
        /// <summary>
        /// Adds one table with three columns. The string Key is the primary key, so each key value
        /// can be stored only once. Details is optional text of up to 1024 characters, and Version
        /// is a required integer.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {


            // The table name must match the ToTable call for UpgradeSetting in BuildTargetModel
            // and the DropTable in Down. If they differ, the recorded model and the real schema
            // disagree.
            migrationBuilder.CreateTable(
                name: "UpgradeSettings",
                columns: table => new
                {
                    Key = table.Column<string>(maxLength: 100, nullable: false),
                    Details = table.Column<string>(maxLength: 1024, nullable: true),
                    Version = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key constraint is named PK_UpgradeSettings, so the database
                    // rejects a second row with an existing Key. Because Key is capped at 100
                    // characters, that cap also bounds the key index.
                    table.PrimaryKey("PK_UpgradeSettings", x => x.Key);
                });
        }

        /// <summary>
        /// Reverses Up when the database is migrated back past this migration. Dropping the table
        /// deletes every row it holds. No other table in the model has a foreign key to it, so
        /// nothing else has to be removed first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "UpgradeSettings");
        }

        /// <summary>
        /// Entities and their relationships are named by string, not by CLR type. This lets the
        /// recorded model stay valid even if the model classes are later renamed or changed.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {

            // Records which Entity Framework Core tooling version produced this model description.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Both strings of ArApiConfig are required and limited to 255 characters.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("arapiconfig");
                });

            // PersonId and NordetiaImageId are nullable, so a Face row may exist without a person
            // or an image. Their links are declared in the relationship blocks further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Encoding")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("MeanShift");

                    b.Property<int>("Size");

                    b.Property<long?>("ThrowawayId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // The index on Encoding supports lookups by that value. Encoding is capped at
                    // 255 characters.
                    b.HasIndex("Encoding");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // Uses an int Id rather than the long Ids most other entities use. LibraryFolderId is
            // a required int and matches the int key of LibraryFolder.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Category");

                    b.Property<int>("LibraryFolderId");

                    b.Property<bool>("ReviewRequired");

                    // Sensitivity is a nullable integer with its column type set explicitly to
                    // int.
                    b.Property<int?>("Sensitivity")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("filetyperules");
                });

            // Each ImageFile needs both a Library and a NordetiaImage, because both foreign keys
            // are non-nullable longs.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<DateTime>("ImportDate");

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

                    // The composite unique index lets the same Path appear in different libraries,
                    // but only once per library. For example, libraries 1 and 2 may each hold
                    // "a/b.jpg", while a second row with library 1 and "a/b.jpg" is rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("imagefiles");
                });

            // Name has neither a length limit nor a required flag, so it maps to nullable text of
            // the provider's default size.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            // Library Path is required and may be up to 8192 characters, longer than the 4096
            // allowed for ImageFile Path.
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

            // ParentId points back to LibraryFolder, which lets folders form a tree. A null
            // ParentId marks a folder with no parent. LibraryId is also nullable.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("ReviewRequired");

                    b.Property<long?>("LibraryId");

                    // Name is limited to 260 characters and is not required.
                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("WasDeleted");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("libraryfolders");
                });

            // Operation, Priority, Sensitivity and Target are all nullable integers with an
            // explicit int column type. RuleType and LibraryFolderId are required.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<int?>("Operation")
                        .HasColumnType("int");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("Pattern");

                    b.Property<int?>("Priority")
                        .HasColumnType("int");

                    b.Property<int>("RuleType");

                    b.Property<int?>("Sensitivity")
                        .HasColumnType("int");

                    b.Property<int?>("Target")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("namepatternrules");
                });

            // Person has optional Name and EmailDomain strings. EmailDomain is capped at 10
            // characters.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("EmailDomain")
                        .HasMaxLength(10);

                    b.Property<int>("EthnicityId");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("ThrowawayId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // ScheduledJob has nullable LibraryId, RunAt, StartAt and FinishedAt columns. No
            // relationship is configured for it below, so LibraryId is stored as a plain column
            // with no foreign key.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Action");

                    b.Property<int>("ActionTypeId")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("FinishedAt");

                    b.Property<DateTime?>("RunAt");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("StartAt");

                    b.HasKey("Id");

                    b.ToTable("scheduledjobs");
                });

            // Settings mixes required flags, nullable flags and nullable counts. A nullable flag
            // column can hold null as well as true or false.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Extractors");

                    b.Property<string>("JobSchedule");

                    b.Property<bool?>("ExportBoundingBoxImage");

                    b.Property<bool?>("ExportExcludedImage");

                    b.Property<bool?>("ExportFullImage");

                    b.Property<bool>("ApprovedDomainSeeding");

                    b.Property<bool?>("ExportRedactedImage");

                    b.Property<bool?>("KeywordReplacementEnabled");

                    b.Property<bool?>("NameReplacementEnabled");

                    b.Property<bool>("PublicDomainSeeding");

                    b.Property<bool?>("RedactKeywords");

                    b.Property<int>("ScanInterval");

                    b.Property<int?>("MaxThreads");

                    b.Property<bool>("UseAimoAwsService");

                    b.HasKey("Id");

                    b.ToTable("settings");
                });

            // Each Suggestion links exactly one Face, Person and NordetiaImage, since all three
            // keys are non-nullable.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId turns the Face link into one-to-one, so a face
                    // can have at most one suggestion.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            // NordetiaImage is the central image record. Face, ImageFile, Suggestion and
            // NordetiaImageKeyword all point to it.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccountName")
                        .HasMaxLength(255);

                    b.Property<string>("BanId")
                        .HasMaxLength(255);

                    b.Property<string>("Checksum")
                        .HasMaxLength(255);

                    b.Property<string>("DateFilename")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("DocRevisionNum");

                    b.Property<long>("FileSize");

                    // Latitude and Longitude are mapped to columns named GPSLatitude and
                    // GPSLongitude. Queries written against the database must use those column
                    // names.
                    b.Property<double?>("Latitude")
                        .HasColumnName("GPSLatitude");

                    b.Property<double?>("Longitude")
                        .HasColumnName("GPSLongitude");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("FileReview");

                    b.Property<DateTime?>("HashCheck");

                    b.Property<int>("ImageSourceType");

                    b.Property<int>("Orientation");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("StationId");

                    b.Property<int>("Rating");

                    b.Property<DateTime?>("OriginalDateTimeTaken");

                    b.Property<int>("StateTiger");

                    b.Property<string>("RelativePath")
                        .HasMaxLength(512);

                    b.Property<int>("StationType");

                    b.Property<int>("TipStatus");

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            // Links images to keywords through its own Id, with an index on each foreign key. It
            // is stored in a table whose name differs from the entity name.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("ttpimagekeywords");
                });

            // Mirrors the table created in Up: a Key of up to 100 characters as the primary key,
            // an optional Details of up to 1024 characters and a required Version.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<string>("Details")
                        .HasMaxLength(1024);

                    b.Property<int>("Version");

                    b.HasKey("Key");

                    b.ToTable("UpgradeSettings");
                });

            // Both Face links are optional because their foreign keys are nullable. Faces is the
            // collection name on both Person and NordetiaImage.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // Deleting a LibraryFolder also deletes its FileTypeRules.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // An ImageFile is removed when either its Library or its NordetiaImage is deleted.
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

                    // The self-reference cascades, so deleting a folder removes its child folders,
                    // then their children, and so on down the tree. Deleting a Library likewise
                    // removes every folder whose LibraryId points to it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a LibraryFolder also deletes its NamePatternRules.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A Suggestion is removed if its Face, Person or NordetiaImage is deleted.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne together with the unique FaceId index makes the Face link
                    // one-to-one. HasForeignKey names Suggestion as the dependent type because a
                    // one-to-one link needs to know which side holds the key.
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

            // Deleting either a Keyword or a NordetiaImage removes the link rows that point to it,
            // and leaves the other side untouched.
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
