/*
 * Adds one nullable boolean column to the Settings table and records the full model snapshot that
 * EF Core tooling compares against after this step. Up adds the column and Down drops it again, so
 * the two must stay exact inverses. BuildTargetModel describes every entity's columns, keys,
 * indexes and relationships as they stand once Up has run, using entity names as strings rather
 * than CLR types. The two class attributes tie the migration to its data context and give the id
 * EF Core uses to order migrations and record them in its history table.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// EF Core orders migrations by comparing this id as a string and writes it to the migrations
    /// history table once Up succeeds, so changing it makes an updated database look as if this
    /// step had never run, and Up would run again.
    /// </summary>
    [Migration("20200204155522_TitleSetting")]
    [DbContext(typeof(NordetiaDataContext))]
    public class TitleSetting : Migration
    {
        /// <summary>
        /// With nullable set to true, existing Settings rows get NULL in the new column and need no
        /// default value, so code reading it sees null until a value is saved.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "EnableRecordTitleSQL",
                table: "Settings",
                nullable: true);
        }

        /// <summary>
        /// Dropping the column discards any values stored in it, so rolling back and then
        /// reapplying brings every row back as NULL.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "EnableRecordTitleSQL",
                table: "Settings");
        }

        /// <summary>
        /// Describes the model as it stands after Up, for EF Core to compare against; it issues no
        /// SQL of its own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.3-servicing-35854");

            // Both credential columns are required and capped at 255 characters, so inserting a
            // null or a longer value fails at the database.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("NordetiaArApiConfigId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Password")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("NordetiaArApiConfigId");

                    b.ToTable("ArApiConfig");
                });

            // The person and image key columns are nullable, so a face row can exist with neither
            // link set; the relationships themselves are declared further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("NordetiaFaceId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("FaceCvId")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Prob");

                    b.Property<int>("Size");

                    // This column is declared on Face with no index and no relationship in this
                    // snapshot, so the database does not enforce it as a key.
                    b.Property<long?>("PrimaryCoverFaceId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("NordetiaFaceId");

                    // This index is not unique, so several faces may share the same FaceCvId
                    // value.
                    b.HasIndex("FaceCvId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("NordetiaFileTypeRuleId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Group");

                    b.Property<int>("MatchCondition");

                    b.Property<bool>("Not");

                    // HasColumnType fixes the store type as int instead of leaving the provider to
                    // choose it from the CLR type.
                    b.Property<int?>("Value")
                        .HasColumnType("int");

                    b.HasKey("NordetiaFileTypeRuleId");

                    b.HasIndex("MatchCondition");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("NordetiaImageFileId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<DateTime>("ModifiedDate");

                    b.Property<long>("NordetiaLibraryId");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Folder")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("NordetiaImageFileId");

                    b.HasIndex("NordetiaImageId");

                    // The composite index is unique, so two file rows in the same library cannot
                    // share a Folder value. For example, a second row with library id 1 and folder
                    // "a/b" is rejected once one such row exists, even if its FileName differs.
                    b.HasIndex("NordetiaLibraryId", "Folder")
                        .IsUnique();

                    b.ToTable("Files");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("NordetiaKeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Value");

                    b.HasKey("NordetiaKeywordId");

                    b.ToTable("Keywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("NordetiaLibraryId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    // The library folder allows up to 8192 characters, while a file row's Folder
                    // is capped at 4096.
                    b.Property<string>("Folder")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("NordetiaLibraryId");

                    b.ToTable("Libraries");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Unlike most keys here, this one is an int rather than a long, so foreign
                    // keys pointing at it must also be int.
                    b.Property<int>("NordetiaLibraryFolderId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Enabled");

                    b.Property<long?>("NordetiaLibraryId");

                    // The stored path is capped at 260 characters; a longer value fails on insert.
                    b.Property<string>("NordetiaLibraryPath")
                        .HasMaxLength(260);

                    b.Property<int?>("NordetiaNamePatternRuleId");

                    b.Property<bool>("Watch");

                    b.HasKey("NordetiaLibraryFolderId");

                    b.HasIndex("NordetiaLibraryId");

                    b.HasIndex("NordetiaNamePatternRuleId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("NordetiaNamePatternRuleId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.Property<int?>("NamePatternRuleFolderProcessingOption")
                        .HasColumnType("int");

                    b.Property<int>("NamePatternRuleMatchCondition");

                    b.Property<string>("NamePatternRuleMatchConditionValue");

                    b.Property<int?>("NamePatternRuleMetadataOption")
                        .HasColumnType("int");

                    b.Property<int>("NamePatternRuleStringValue");

                    b.Property<int?>("Value")
                        .HasColumnType("int");

                    // The property name comes from a string table lookup at run time rather than a
                    // literal, so the snapshot only matches the model if that lookup returns the
                    // same name every time it runs.
                    b.Property<int?>(StringTable.StringTable.GetResourceString(199542))
                        .HasColumnType("int");

                    b.HasKey("NordetiaNamePatternRuleId");

                    b.HasIndex("NamePatternRuleMatchCondition");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("NordetiaPersonId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("DisplayId")
                        .HasMaxLength(10);

                    b.Property<int>("ImageResolution");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("PrimaryCoverFaceId");

                    b.HasKey("NordetiaPersonId");

                    b.ToTable("Persons");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("NordetiaScheduledJobId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Data");

                    b.Property<int>("Frequency")
                        .HasMaxLength(100);

                    // These three date columns are nullable, so a job row can be saved before any
                    // of them has a value.
                    b.Property<DateTime?>("LastExecution");

                    b.Property<DateTime?>("NextExecution");

                    b.Property<long?>("NordetiaLibraryId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("WhenToExecute");

                    b.HasKey("NordetiaScheduledJobId");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("NordetiaSettingsId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ClickAction");

                    b.Property<string>("DBAction");

                    b.Property<bool?>("DisableSQLLogging");

                    b.Property<bool?>("EnableAutoImportSQL");

                    b.Property<bool?>("EnableOptimizeSQL");

                    b.Property<bool>("FileNaming");

                    b.Property<bool?>("GenerateThumbNail");

                    b.Property<bool?>("IgnoreSmallImages");

                    b.Property<bool?>("NameMatching");

                    b.Property<bool>("Record");

                    // Mirrors the column added in Up as a nullable bool, matching nullable set to
                    // true there; keeping the two in step stops tooling from producing a spurious
                    // change in the next migration.
                    b.Property<bool?>("EnableRecordTitleSQL");

                    // This name is also resolved through the string table, so the same matching
                    // rule as above applies.
                    b.Property<int>(StringTable.StringTable.GetResourceString(198286));

                    b.Property<int?>("SmallImagesMaxHeight");

                    b.Property<bool>("Subtitles");

                    b.HasKey("NordetiaSettingsId");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("NordetiaSuggestionId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<long>("NordetiaFaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("NordetiaSuggestionId");

                    // The unique index on the face key lets each face have at most one suggestion,
                    // which matches the one-to-one relationship declared below.
                    b.HasIndex("NordetiaFaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("NordetiaImageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Altitude")
                        .HasMaxLength(255);

                    b.Property<string>("Camera")
                        .HasMaxLength(255);

                    b.Property<string>("Copyright")
                        .HasMaxLength(255);

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Name")
                        .HasMaxLength(2000);

                    b.Property<int>(StringTable.StringTable.GetResourceString(198484));

                    b.Property<long>(StringTable.StringTable.GetResourceString(198518));

                    // Duration and FrameRate map to columns named MediaDuration and
                    // MediaFrameRate, so raw SQL must use the column names, not the property
                    // names.
                    b.Property<double?>("Duration")
                        .HasColumnName("MediaDuration");

                    b.Property<double?>("FrameRate")
                        .HasColumnName("MediaFrameRate");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("LastModified");

                    b.Property<DateTime?>("LastOpened");

                    b.Property<int>(StringTable.StringTable.GetResourceString(198652));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198690));

                    // ModifiedBy is required, so an image row cannot be saved without it, while
                    // the nearby creator and date columns may stay null.
                    b.Property<string>("ModifiedBy")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198746));

                    b.Property<DateTime?>("ModifiedDate");

                    b.Property<int>("Size");

                    b.Property<string>("Software")
                        .HasMaxLength(512);

                    b.Property<int>(StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>("Width");

                    b.HasKey("NordetiaImageId");

                    b.ToTable("NordetiaImages");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("NordetiaImageKeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("NordetiaKeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("NordetiaImageKeywordId");

                    b.HasIndex("NordetiaKeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("NordetiaImageKeywords");
                });

            // A second Entity call for a type already described adds to that same entity, so
            // relationships are declared here after every entity's columns exist.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // No OnDelete is given for either link, so EF Core's default for an optional
                    // relationship applies; both use a navigation named CoverFaces on their
                    // principal side.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("CoverFaces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("CoverFaces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // The foreign key is the MatchCondition column, so deleting a library folder
                    // cascades to every file type rule whose MatchCondition equals that folder's
                    // key.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "ParentFromNordetiaLibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("MatchCondition")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Both links cascade: deleting a library removes its file rows, and deleting
                    // an image removes its file rows.
                    b.HasOne("Nordetia.Repository.Models.Library", "NordetiaLibrary")
                        .WithMany("Files")
                        .HasForeignKey("NordetiaLibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Files")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // The library key on a folder is nullable, so folders without a library are
                    // untouched, but deleting a library deletes its folders and, through the file
                    // type rule cascade above, their rules.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("LibraryFolders")
                        .HasForeignKey("NordetiaLibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a name pattern rule cascades to every folder that points to it.
                    b.HasOne("Nordetia.Repository.Models.NamePatternRule", "NamePatternRule")
                        .WithMany("LibraryFolders")
                        .HasForeignKey("NordetiaNamePatternRuleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // The foreign key here is NamePatternRuleMatchCondition pointing at a library
                    // folder, so deleting a folder deletes the rules pointing to it, and through
                    // the link above a deleted rule deletes its folders.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "ParentFromNordetiaLibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("NamePatternRuleMatchCondition")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // HasForeignKey names the dependent type because WithOne alone does not say
                    // which side of a one-to-one holds the key; here the suggestion holds the face
                    // key.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "NordetiaFaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A suggestion is deleted when its person is deleted; its person key is not
                    // nullable, so every suggestion must name a person.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A suggestion is also removed when its source image goes, so deleting any one
                    // of its face, person or image removes it.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "SourceImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // The image keyword link is a join entity with its own generated key, and its
                    // two indexes are not unique, so the same keyword can be linked to the same
                    // image more than once; deleting either the keyword or the image removes the
                    // link rows.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaKeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
