/*
 * Adds an optional ImageDescription column, capped at 512 characters, to the NordetiaImage table,
 * and can remove it again. EF Core calls Up when the migration is applied and Down when the
 * database is rolled back past it, so the two must stay exact opposites. BuildTargetModel records
 * the full entity model as it stands once Up has run: every table, column, key, index and
 * relationship of NordetiaDataContext. Entities are set up in two passes. The first gives their
 * properties, keys, indexes and tables, and the second adds the relationships between the entities
 * named in the first.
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
    /// Both attributes tie this step to NordetiaDataContext and give it the id that is recorded in
    /// __EFMigrationsHistory once applied. Migrations run in id order, so changing the id after it
    /// has been applied makes the step look new and it would run again.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200129203827_ImageDescriptionAndTitle")]
    public class ImageDescriptionAndTitle : Migration
    {
        /// <summary>
        /// Applies the step. Because the new column is nullable, existing NordetiaImage rows simply
        /// get NULL and no default value has to be supplied for them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The name, table and 512 limit must match the ImageDescription property in the
            // snapshot below. Otherwise the next generated migration would see a difference and
            // try to alter the column again.
            migrationBuilder.AddColumn<string>(
                name: "ImageDescription",
                table: "NordetiaImage",
                maxLength: 512,
                nullable: true);
        }

        /// <summary>
        /// Reverses Up for a rollback. Dropping the column discards any descriptions stored in it,
        /// and applying Up again brings the column back empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Names the same column and table as Up, since this is the exact undo of that step.
            migrationBuilder.DropColumn(
                name: "ImageDescription",
                table: "NordetiaImage");
        }

        /// <summary>
        /// This is a snapshot of the whole model as it stands after this step. It is never run
        /// against the database; EF compares it with the next model to work out the following
        /// migration, so it has to match NordetiaDataContext at this point exactly.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the EF Core tooling version string as a model annotation; it describes the
            // snapshot and creates nothing in the database.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // Entities are named by string rather than by CLR type, so this snapshot does not
            // depend on the model classes as they exist at any later time.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd leaves the key for the database to generate when a row
                    // is inserted, so callers insert rows without choosing an Id.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired makes the column non-nullable and HasMaxLength caps its length,
                    // here at 255 characters for both text columns of this table.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            // Face has nullable PersonId and ssId foreign keys, which makes both links optional: a
            // face row can exist with no person and no image assigned. Both keys are indexed.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateAdded");

                    b.Property<string>("Description")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Rotation");

                    b.Property<int>("Width");

                    b.Property<long?>("nrcId");

                    b.Property<long?>("ssId");

                    b.Property<int>("timsId");

                    b.Property<int>("x");

                    b.Property<int>("y");

                    b.HasKey("Id");

                    // An index on the free-text Description column speeds lookups by description;
                    // it is not unique, so many faces may share one value.
                    b.HasIndex("Description");

                    b.HasIndex("PersonId");

                    b.HasIndex("ssId");

                    b.ToTable("Face");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Unlike most tables here, this key is an int rather than a long.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FileType");

                    b.Property<int>("LibraryFolderId");

                    b.Property<bool>("IsActive");

                    // SortOrder is nullable, so a rule may have no order value; the column type is
                    // given explicitly as int.
                    b.Property<int?>("SortOrder")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("FileTypeRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateCreated");

                    b.Property<DateTime>("FileLastModified");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("ssId");

                    b.HasKey("Id");

                    b.HasIndex("ssId");

                    // The composite unique index stops the same Path from being stored twice in
                    // one library. Inserting library 1 with path "a.jpg" a second time fails at
                    // save time, while the same path under library 2 is allowed.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("InsertTimestamp");

                    // Name has neither IsRequired nor a length limit, so it may be NULL and of any
                    // length.
                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateAdded");

                    // Library paths allow up to 8192 characters, twice the 4096 allowed for
                    // ImageFile paths.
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

                    b.Property<bool>("IsActive");

                    // Nullable LibraryId and ParentId let a folder exist without a library and let
                    // top-level folders have no parent. Both are indexed for the relationships set
                    // up later.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("Priority");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Match");

                    b.Property<int?>("MaxFacesInImage")
                        .HasColumnType("int");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("Replace");

                    b.Property<int?>("ScheduledJobId")
                        .HasColumnType("int");

                    b.Property<int>("PersonId");

                    b.Property<int?>("SortOrder")
                        .HasColumnType("int");

                    b.Property<int?>("MinFacesInImage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("NamePatternRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("InsertTimestamp");

                    // MSId is capped at 10 characters.
                    b.Property<string>("MSId")
                        .HasMaxLength(10);

                    b.Property<int>("Num");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("nrcId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Command");

                    b.Property<int>("Condition")
                        .HasMaxLength(100);

                    // DateRan, DateUpdated and RunAt are nullable, so any of these dates may be
                    // NULL for a job.
                    b.Property<DateTime?>("DateRan");

                    b.Property<DateTime?>("DateUpdated");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("RunAt");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AppPoolWidth");

                    b.Property<string>("ArPortalAuthenticationToken");

                    // The nullable booleans here can hold NULL as well as true or false.
                    // DoShowPopupOnMessage below is a plain bool and always holds a value.
                    b.Property<bool?>("DoImageHashing");

                    b.Property<bool?>("DoRataeOnResize");

                    b.Property<bool?>("DoSaveKeywords");

                    b.Property<bool>("DoShowPopupOnMessage");

                    b.Property<bool?>("DoShowSplashOnLoad");

                    b.Property<bool?>("DoUpdateTargetFacesInCrops");

                    b.Property<bool?>("DoUpdateWindowOnMessage");

                    b.Property<bool>("FakeBoolPlaceholder");

                    b.Property<int>("IsCameraFile");

                    b.Property<int?>("LastTrainingModelId");

                    b.Property<bool>("ShouldSerialize_CurrentSuggestionList");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("InsertTimestamp");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("ssId");

                    b.HasKey("Id");

                    // The unique FaceId index allows at most one suggestion per face, which backs
                    // the one-to-one Face relationship declared later.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("ssId");

                    b.ToTable("Suggestion");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApertureValue")
                        .HasMaxLength(255);

                    b.Property<string>("ExposureProgram")
                        .HasMaxLength(255);

                    b.Property<string>("ExposureTime")
                        .HasMaxLength(255);

                    b.Property<string>("Flash")
                        .HasMaxLength(255);

                    b.Property<DateTime>("DateAdded");

                    b.Property<string>("Match")
                        .HasMaxLength(2000);

                    b.Property<int>("SavedThreshold");

                    b.Property<long>("Version");

                    // The property Xdpi is stored in a column named "X-dpi". Raw SQL against this
                    // table must use that column name, and the hyphen means it has to be quoted.
                    b.Property<double?>("Xdpi")
                        .HasColumnName("X-dpi");

                    b.Property<double?>("Ydpi")
                        .HasColumnName("Y-dpi");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("YearEnd");

                    b.Property<DateTime?>("YearStart");

                    b.Property<int>("_IsCameraFile");

                    b.Property<int>("_Month");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("frameclass");

                    b.Property<int>("framenum");

                    b.Property<DateTime?>("dateon");

                    b.Property<int>("imagequality");

                    // This is the column that Up adds. Its 512 limit and optional status match the
                    // AddColumn call, which keeps the snapshot and the database in step.
                    b.Property<string>("ImageDescription")
                        .HasMaxLength(512);

                    b.Property<int>("libraryId");

                    b.Property<int>("rating");

                    b.Property<int>("timsId");

                    // This Id is what the ssId columns in Face, ImageFile, Suggestion and
                    // NordetiaImageKeyword refer to, as the relationships below show.
                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // KeywordId and ssId link a keyword to an image. Each link is its own row with
                    // its own Id, and no unique index stops the same pair from being stored twice.
                    b.Property<long>("KeywordId");

                    b.Property<long>("ssId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("ssId");

                    b.ToTable("NordetiaImageKeyword");
                });

            // Second pass: relationships. Face's links to Person and NordetiaImage set no delete
            // behaviour, unlike the cascading links further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // This link is optional because PersonId is nullable; Person.Faces is the
                    // collection on the other side.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("ssId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Cascade delete: removing a LibraryFolder removes all its FileTypeRules with
                    // it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // An ImageFile belongs to both a Library and a NordetiaImage, and deleting
                    // either one deletes the file record.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("ssId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("LibraryFolders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Self-reference for the folder tree. Cascade here means deleting a folder
                    // deletes its child folders, their children in turn, and the rules that
                    // cascade from each. Deleting a library reaches the same folders through
                    // LibraryId.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("LibraryFolders")
                        .HasForeignKey("ParentId")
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
                    // With WithOne, EF cannot tell which side holds the key, so the dependent type
                    // is named in HasForeignKey. Here Suggestion.FaceId holds it, backed by the
                    // unique index above. Deleting a face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a person or an image deletes every suggestion that points at it.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("ssId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // NordetiaImageKeyword joins Keyword and NordetiaImage. Deleting either end
                    // removes the link rows but never the entity at the other end.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("ssId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
