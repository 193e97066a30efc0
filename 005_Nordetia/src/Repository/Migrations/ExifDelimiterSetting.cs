/*
 * Defines an Entity Framework Core migration that adds a nullable text column, ExifDelimiter, to
 * the settings table, and removes it again when rolled back. Up and Down are exact opposites, so
 * applying and then reverting leaves the table as it was, except that any stored delimiter values
 * are lost. BuildTargetModel does not touch the database. It describes the whole entity model as
 * it stands once this migration is applied, covering every table, key, index and relationship,
 * with the new Settings property included.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;
using MethodImplAttribute = System.Runtime.CompilerServices.MethodImplAttribute;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Ties this migration to NordetiaDataContext, so the EF tools apply it only for that context.
    /// The Migration attribute supplies the ID that EF sorts migrations by and records in its
    /// history table once Up has run.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200102200618_ExifDelimiterSetting")]
    public class ExifDelimiterSetting : Migration
    {
        /// <summary>
        /// NoInlining only keeps the JIT from inlining this method; the operations the builder
        /// records are the same either way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Marking the column nullable lets it be added to a settings table that already has
            // rows: each existing row gets NULL, so no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "ExifDelimiter",
                table: "settings",
                nullable: true);
        }

        /// <summary>
        /// Down must undo Up exactly so that rolling back to the previous migration restores the
        /// earlier schema.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column also discards any delimiter values saved since Up ran; rolling
            // forward again brings the column back empty, as NULL.
            migrationBuilder.DropColumn(
                name: "ExifDelimiter",
                table: "settings");
        }

        /// <summary>
        /// Entities here are named by string rather than by CLR type, so this description stays
        /// fixed even if the model classes change later. Each entity is first given its columns,
        /// keys and indexes, and a later block adds its relationships.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records which EF Core version produced this model description; it has no effect on
            // the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "5.0.0");

            // Key and Value are both NOT NULL and capped at 255 characters, and the table name is
            // set explicitly to arapiconfig.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign the key on insert, so new rows
                    // are saved with no Id set.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("arapiconfig");
                });

            // PersonId and NordetiaImageId are nullable, so a face can exist without a linked
            // person or image; both are indexed for the lookups their relationships need.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Data")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Prominence");

                    b.Property<int>("Sequence");

                    b.Property<long?>("SuggestionId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    b.HasIndex("Data");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // MinKbSize is nullable with an explicit INTEGER store type, so a rule can leave the
            // size threshold unset.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<int>("Category");

                    b.Property<bool>("Include");

                    b.Property<int?>("MinKbSize")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Category is indexed because the relationship block below uses it as the
                    // foreign key to LibraryFolder.
                    b.HasIndex("Category");

                    b.ToTable("filetyperules");
                });

            // LocalPath and MrsId are both required, but their length limits differ: 255
            // characters for LocalPath and 4096 for MrsId.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<DateTime>("DateCreated");

                    b.Property<long>("LibraryId");

                    b.Property<string>("LocalPath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("MrsId")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The composite unique index allows a given MrsId only once per library. The
                    // same MrsId may still appear in two different libraries, for example
                    // (LibraryId 1, "a") and (LibraryId 2, "a").
                    b.HasIndex("LibraryId", "MrsId")
                        .IsUnique();

                    b.ToTable("imagefiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Tag");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("MrsId")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            // LibraryId and LocationId are both nullable, so a folder can hang directly off a
            // library, off another folder, or off neither.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Include");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("LocalPath")
                        .HasMaxLength(260);

                    b.Property<int?>("LocationId");

                    b.Property<bool>("ScanRemote");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("LocationId");

                    b.ToTable("libraryfolders");
                });

            // Every size and resolution bound here is a nullable INTEGER, so each filter is
            // optional on its own; the Category index backs the foreign key to LibraryFolder set
            // below.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Data");

                    b.Property<int?>("ParentRuleId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Category");

                    b.Property<string>("Pattern");

                    b.Property<int?>("MaxKbSize")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Operator");

                    b.Property<int?>("MinKbSize")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MinResolution")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Category");

                    b.ToTable("namepatternrules");
                });

            // Person has no foreign keys of its own; faces and suggestions point to it.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Data")
                        .HasMaxLength(10);

                    b.Property<int>("Height");

                    b.Property<string>("LocalPath")
                        .HasMaxLength(255);

                    b.Property<long?>("SuggestionId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // The start and completion dates are nullable, so a job that has not started or
            // finished keeps them empty.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CompletedMessage");

                    b.Property<int>("CompletionStatus")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("DateCompleted");

                    b.Property<DateTime?>("DateStarted");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("LocalPath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("TypeParameterValue");

                    b.HasKey("Id");

                    b.ToTable("jobs");
                });

            // The Settings entity carries the ExifDelimiter property added by Up. It has no length
            // limit and may be NULL, which matches the column definition above.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // Properties declared as bool or int are NOT NULL, while bool? and int?
                    // properties may be NULL; that split governs which settings must hold a value
                    // in every row.
                    b.Property<int>("AutoCreateDayInterval");

                    b.Property<string>("ExifDelimiter");

                    b.Property<bool?>("IsSearchShowPathEnabled");

                    b.Property<bool?>("ShortenExifFieldNames");

                    b.Property<bool?>("ShowNewMemoryTutorial");

                    b.Property<bool>("ShowNewMemoryView");

                    b.Property<bool?>("SkipBackup");

                    b.Property<bool?>("SkipBlackAndWhite");

                    b.Property<bool?>("SortCurrentMemories");

                    b.Property<bool>("SyncWithArchivalDesktop");

                    b.Property<int>("SyncInterval");

                    b.Property<int?>("TempLibraryId");

                    b.Property<bool>("WatchFolders");

                    b.HasKey("Id");

                    b.ToTable("settings");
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

            // NordetiaImage is the principal entity for faces, files, suggestions and keyword
            // links, each of which holds a NordetiaImageId.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Caption")
                        .HasMaxLength(255);

                    b.Property<string>("CaptionAuthor")
                        .HasMaxLength(255);

                    b.Property<string>("Copyright")
                        .HasMaxLength(255);

                    b.Property<string>("CopyrightNotice")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Data")
                        .HasMaxLength(2000);

                    b.Property<int>("FileSize");

                    b.Property<long>("Latitude");

                    // HasColumnName overrides the default column naming, so these two properties
                    // are stored in columns called local_latitude and local_longitude.
                    b.Property<double?>("LocalLatitude")
                        .HasColumnName("local_latitude");

                    b.Property<double?>("LocalLongitude")
                        .HasColumnName("local_longitude");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("ModifyDate");

                    b.Property<DateTime?>("OriginalDate");

                    b.Property<int>("OriginalOrientation");

                    b.Property<int>("Orientation");

                    // LocalPath is the only required string on the image, capped at 255
                    // characters; the other text fields may be NULL.
                    b.Property<string>("LocalPath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Source");

                    b.Property<int>("RegionHeight");

                    b.Property<DateTime?>("RegionsSynced");

                    b.Property<int>("RegionWidth");

                    b.Property<int>("Rating");

                    b.Property<int>("Rotation");

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            // Links images to keywords through a row with its own Id, holding one foreign key to
            // each side; both keys are indexed.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("imagekeywords");
                });

            // Configuring an entity a second time merges into the first block, so this part only
            // adds relationships. Neither relationship sets OnDelete, so both use EF's default for
            // optional relationships, ClientSetNull: when EF deletes a tracked person or image, it
            // clears PersonId or NordetiaImageId on the loaded faces instead of deleting them.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // The foreign key here is Category, which is the indexed column declared earlier, and
            // cascade means deleting a LibraryFolder also deletes the FileTypeRule rows that
            // reference it.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("Category")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both relationships cascade, so an ImageFile row is removed when either its library
            // or its image is deleted.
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

            // LocationId makes LibraryFolder refer to itself through ParentLibraryFolder. With
            // cascade, deleting a folder removes its child folders, and their children in turn,
            // down the whole subtree.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Sources")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "ParentLibraryFolder")
                        .WithMany("Sources")
                        .HasForeignKey("LocationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Like FileTypeRule, NamePatternRule uses Category as its foreign key to LibraryFolder
            // and is deleted along with that folder.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("ChildRules")
                        .HasForeignKey("Category")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Suggestion depends on three principals, and deleting any one of them (a face, a
            // person or an image) deletes the suggestion.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne makes Face and Suggestion one-to-one, which is why the FaceId index
                    // above is unique. The dependent type is named in HasForeignKey because, in a
                    // one-to-one relationship, EF cannot otherwise tell which side holds the key.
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

            // Both links cascade, so deleting either a keyword or an image removes the join rows
            // that connect them.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("ImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
