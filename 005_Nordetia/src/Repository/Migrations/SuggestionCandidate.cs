/*
 * Adds a required boolean IsSuggestionBatch column to the Face table and records the whole entity
 * model as it stands once that column exists. Entity Framework Core calls Up to apply the change
 * and Down to revert it, and the two are exact inverses on the same table and column. The
 * attributes bind the class to NordetiaDataContext and give the identifier under which the
 * migration is tracked. BuildTargetModel sends no SQL. It declares each entity's columns, keys and
 * indexes first, then revisits entities to wire up their relationships and delete behaviour.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The identifier passed to Migration is what EF Core writes to the migrations history table
    /// once Up succeeds. If it changes, the migration is treated as new and unapplied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20211019175513_SuggestionCandidate")]
    public class SuggestionCandidate : Migration
    {
        /// <summary>
        /// Every existing Face row gets false from defaultValue. The column forbids NULL, so rows
        /// already in the table need some value when the column is added.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSuggestionBatch",
                table: "Face",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Dropping the column discards any values written since Up ran. Reverting and then
        /// reapplying leaves every row at false again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsSuggestionBatch",
                table: "Face");
        }

        /// <summary>
        /// Describes the model as EF Core sees the database after this migration. It is read by the
        /// migrations tooling rather than run as SQL, so editing an entry here alters no table by
        /// itself.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stored as a model annotation only; it has no effect on any table or column.
            modelBuilder.HasAnnotation("ProductVersion", "5.0.17");

            // Both credential columns combine IsRequired with HasMaxLength. They reject NULL, and
            // strings longer than 255 characters are rejected where the provider enforces lengths.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // The database assigns Id on insert. A new entity carries 0 until SaveChanges
                    // returns, and EF Core treats 0 as not yet set.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiSecret")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // PersonId, PrimaryImageId and NordetiaImageId are all nullable, so a Face row can be
            // saved with no person and no image attached.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateModified");

                    b.Property<bool>("Deleted");

                    b.Property<string>("Exclude")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float?>("LikelyMatchTolerance");

                    b.Property<float>("MatchTolerance");

                    b.Property<int>("MatchedFaceCount");

                    // This is the column Up adds. The model declares no default, so inserts made
                    // through EF Core send the entity's own value (false unless set), and the
                    // migration's default only covered rows that already existed.
                    b.Property<bool>("IsSuggestionBatch");

                    // No index or relationship is configured for PrimaryImageId anywhere in this
                    // model, so it is a plain column with no foreign key constraint.
                    b.Property<long?>("PrimaryImageId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // A non-unique index, so many faces may share the same Exclude value,
                    // including NULL.
                    b.HasIndex("Exclude");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // TagIdIntValue is a non-nullable int that the relationship further down points at
            // LibraryFolder. Every rule must therefore belong to a folder and is removed with it.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AdditionalFlags");

                    b.Property<int>("TagIdIntValue");

                    b.Property<bool>("IsRegex");

                    // The store type is pinned to INTEGER here, while the other int columns of
                    // this entity take the provider's default mapping.
                    b.Property<int?>("FindpathactionNumReplaceTimes")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TagIdIntValue");

                    b.ToTable("FileTypeRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDateUtc");

                    b.Property<DateTime>("DateModified");

                    b.Property<DateTime?>("DeletedDateUtc");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("LinkedFilePath")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("ModifiedDateUtc");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // Paths are unique per library, not globally. For example, (LibraryId 1,
                    // "a.jpg") and (LibraryId 2, "a.jpg") can both exist, but a second row with
                    // (1, "a.jpg") violates the index.
                    b.HasIndex("LibraryId", "LinkedFilePath")
                        .IsUnique();

                    // The table name ImageFiles differs from the entity name, and raw SQL has to
                    // use the table name.
                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateCreated");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateModified");

                    b.Property<bool>("Enabled");

                    // Allows up to 8192 characters, twice the 4096 permitted for an ImageFile's
                    // LinkedFilePath.
                    b.Property<string>("LinkedFilePath")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            // Folders form a tree through ParentId, which refers back to this same entity.
            // LibraryId is also nullable, so the schema allows a folder with neither a library nor
            // a parent.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsRegex");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    // A folder with NULL here has no parent and sits at the top of its tree.
                    b.Property<int?>("ParentId");

                    b.Property<bool>("Recurse");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolder");
                });

            // Several Findpathaction settings and ConvertNumberToWord are nullable INTEGER
            // columns, so NULL is a state distinct from 0. FindpathactionCleanPath alone among
            // them is non-nullable.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AddInFront");

                    b.Property<int?>("ConvertNumberToWord")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TagIdIntValue");

                    b.Property<string>("Findstring");

                    b.Property<int?>("FindpathactionCaseSensitive")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FindpathactionCleanPath");

                    b.Property<int?>("FindpathactionNumReplaceTimes")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FindpathactionRegex")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TagIdIntValue");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateCreated");

                    // Capped at 10 characters, well below the 255 allowed for Name.
                    b.Property<string>("ArEntityId")
                        .HasMaxLength(10);

                    b.Property<int>("ArEntityType");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("PrimaryImageId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("AtLogon");

                    b.Property<DateTime>("DateModified");

                    b.Property<string>("Days");

                    b.Property<int>("Every");

                    b.Property<DateTime?>("NextDayToRunUtc");

                    b.Property<DateTime?>("NextTimeToRunUtc");

                    b.HasKey("Id");

                    b.ToTable("ScheduledEventModels");
                });

            // LibraryId is nullable and, unlike ImageFile.LibraryId, has no relationship
            // configured. No foreign key or cascade ties a job to a library, and deleting a
            // library leaves its jobs in place.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Command");

                    b.Property<int>("JobType")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("DateLastRunUtc");

                    b.Property<DateTime?>("DateScheduledUtc");

                    b.Property<long?>("LibraryId");

                    // Name is the only required string on a job; Command may be NULL.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("DueDateUtc");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            // The bool? columns can hold NULL as a third state beside true and false. The plain
            // bool columns, such as LockOnStart and ExtractExifData, always hold one of the two.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ColumnNumber");

                    b.Property<string>("DefaultLibraryLocation");

                    b.Property<bool?>("ExecuteAllEvents");

                    b.Property<bool?>("KeywordTaggingProcessed");

                    b.Property<bool?>("MetaExtractProcessed");

                    b.Property<bool>("LockOnStart");

                    b.Property<bool?>("PersontagProcessed");

                    b.Property<bool?>("ReprocessSuggestedFaces");

                    b.Property<bool?>("UseFaceLandmarks");

                    b.Property<bool>("ExtractExifData");

                    b.Property<bool?>("EnforcePriority");

                    b.Property<int>("ThumbnailSize");

                    b.Property<int?>("RecognitionService");

                    b.Property<float>("ScanSimilarTimeMilliseconds");

                    b.Property<bool>("VerifyFacesUsingAWS");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // The unique index on FaceId allows at most one suggestion per face, which backs the
            // one-to-one relationship configured further down. A second Suggestion row with the
            // same FaceId is rejected by the database.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateCreated");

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

            // The Name column is required, while most other string columns here are optional and
            // only length-limited.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("APERTUREVALUE")
                        .HasMaxLength(255);

                    b.Property<string>("CITY")
                        .HasMaxLength(255);

                    b.Property<string>("CITYIPTC")
                        .HasMaxLength(255);

                    b.Property<string>("Checkcount")
                        .HasMaxLength(255);

                    b.Property<DateTime>("DateModified");

                    b.Property<string>("AddInFront")
                        .HasMaxLength(2000);

                    b.Property<int>("FilesizeValue");

                    b.Property<long>("FaceCount");

                    // Exposuretime and Flash are stored under different column names
                    // (Exposure_Time and Flash_value). Queries written directly against the table
                    // must use those names.
                    b.Property<double?>("Exposuretime")
                        .HasColumnName("Exposure_Time");

                    b.Property<double?>("Flash")
                        .HasColumnName("Flash_value");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("DateTaken");

                    b.Property<DateTime?>("GpsDateUTC");

                    b.Property<int>("HASGPSDATA");

                    b.Property<int>("HASIPTC");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Keywords");

                    b.Property<int>("MetadataExtracted");

                    b.Property<DateTime?>("Datelastmodified");

                    b.Property<int>("Orientationhint");

                    b.Property<string>("WEBSITEURL")
                        .HasMaxLength(512);

                    b.Property<int>("VideoContentType");

                    b.Property<int>("WhiteBalance");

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

                    b.ToTable("NordetiaImageKeywords");
                });

            // Keyed by the Name string instead of a numeric id. Inserting a second row with an
            // existing Name violates the primary key.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("Name")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("SqlResult");

                    b.Property<string>("SqlScript")
                        .HasMaxLength(1024);

                    b.HasKey("Name");

                    b.ToTable("UpgradeSetting");
                });

            // Neither Face relationship sets OnDelete, and both keys are nullable, so EF Core's
            // default for optional relationships applies rather than cascade. Deleting a person or
            // image sets the key to NULL on faces the context is tracking, and the database itself
            // removes no faces.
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
                    // Deleting a LibraryFolder deletes every FileTypeRule whose TagIdIntValue
                    // points at it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Tag")
                        .WithMany("Filetyperules")
                        .HasForeignKey("TagIdIntValue")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Removing an image removes every file row linked to it. A file row can never
                    // outlive its image, since NordetiaImageId is not nullable.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Deleting a Library cascades to its folders. Those deletions cascade on
                    // through ParentId and to each folder's rules, so one library delete can
                    // remove a whole folder tree along with its FileTypeRule and NamePatternRule
                    // rows.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ChildLibraryFolders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // This cascade is recursive. Removing a folder removes its children, their
                    // children, and so on down the tree.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("ChildLibraryFolders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Like FileTypeRule, each name pattern rule lives only as long as the folder
                    // its TagIdIntValue points at.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Tag")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("TagIdIntValue")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // The foreign key sits on the Suggestion side, so Face holds no key column for
                    // it. Deleting a Face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Suggestions are also removed when their Person is deleted. The inverse
                    // navigation on Person is named SuggestedKeywords.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("SuggestedKeywords")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A suggestion therefore depends on three parents at once, and deleting any
                    // one of its face, person or image removes it.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("SuggestedKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Each row links one keyword to one image and is deleted when either side is
                    // deleted. The schema has no unique index on the pair, so duplicate links are
                    // not rejected at the database level.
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
