/*
 * Adds a non-nullable float column, MinFaceQuality, to the Settings table and drops it again on
 * rollback. Up and Down are mirror operations that EF Core's migrator runs in the order set by the
 * migration id. BuildTargetModel does not touch the database. It records the full model as it
 * stands after this migration, and the tooling compares that model with the current entity classes
 * when it generates the next migration. The snapshot first lists each entity's scalar properties,
 * key, indexes and table name. A second block per entity then declares relationships and delete
 * behavior.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Ties this migration to NordetiaDataContext. The timestamp in the Migration id fixes its
    /// place in the order of migrations.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200827152607_SettingsMinFaceQuality")]
    public class SettingsMinFaceQuality : Migration
    {
        /// <summary>
        /// Applies the schema change. A non-nullable column added to a table that may already hold
        /// rows needs a value for those rows, so the default is part of the change.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing Settings row gets 0.0 here, so an upgraded install reads a
            // MinFaceQuality of 0 until something writes a different value. New rows inserted
            // without the column also get 0.0 from the database default.
            migrationBuilder.AddColumn<float>(
                name: "MinFaceQuality",
                table: "Settings",
                nullable: false,
                defaultValue: 0.0f);
        }

        /// <summary>
        /// Reverses Up by removing only the column Up added, which returns the Settings table to
        /// its earlier shape. Any values stored in MinFaceQuality are lost and are not restored if
        /// Up runs again; rows come back with the 0.0 default.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MinFaceQuality",
                table: "Settings");
        }

        /// <summary>
        /// Entities are named by strings rather than CLR types, so this snapshot stays valid even
        /// if the model classes are later renamed or removed. Changing anything here alters what
        /// the next generated migration believes the schema already contains.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core tooling version that produced this snapshot; it is metadata and
            // creates no schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.5-servicing-10063");

            // Both string columns are required and capped at 255 characters, so a null or longer
            // value is rejected when saving.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd on a long key means the database assigns Id on insert,
                    // so code adding a new row leaves Id at its default of 0.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiUrl")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // Nullable long? columns in this entity are optional links; a Face can exist
                    // with no image or no match recorded.
                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Data")
                        .HasMaxLength(255);

                    b.Property<int>("EngineVersion");

                    b.Property<long?>("FirstMatchedSuggestionId");

                    b.Property<float?>("MatchScore");

                    b.Property<float>("Quality");

                    b.Property<int>("Status");

                    b.Property<long?>("NordetiaPersonId");

                    b.Property<long?>("TtpsImageId");

                    b.Property<int>("Type");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // Lets rows be looked up by the Data string, which is capped at 255
                    // characters.
                    b.HasIndex("Data");

                    // These two indexes back the foreign keys declared in the relationship block
                    // further down.
                    b.HasIndex("FirstMatchedSuggestionId");

                    b.HasIndex("TtpsImageId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<int>("NamePatternRuleId");

                    b.Property<bool>("Recurse");

                    // The explicit INTEGER store type pins how this nullable int is stored,
                    // instead of leaving the choice to the provider's default mapping.
                    b.Property<int?>("Settings")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("NamePatternRuleId");

                    b.ToTable("FileTypeRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("ChangeDate");

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(255);

                    // Required and capped at 4096 characters; together with LibraryId it forms the
                    // unique index below.
                    b.Property<string>("PathHash")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("TtpsImageId");

                    b.HasKey("Id");

                    b.HasIndex("TtpsImageId");

                    // The composite unique index allows the same PathHash in different libraries
                    // but only once per library. For example, hash H in library 1 and hash H in
                    // library 2 both save, while a second H in library 1 fails at the database.
                    b.HasIndex("LibraryId", "PathHash")
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Keywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // The library root path is required and may be up to 8192 characters.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Libraries");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("AutomaticCrop");

                    // LibraryId is nullable, so a folder row can exist without an owning library.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    // ParentId links folders into a tree. Root folders have a null ParentId, and
                    // the ChildFolders collection in the relationship block is the other end of
                    // this link.
                    b.Property<int?>("ParentId");

                    b.Property<bool>("Visible");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Channel");

                    b.Property<int?>("Color")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("Pattern");

                    b.Property<int?>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetEndOfLine");

                    b.Property<int?>("TargetStartOfLine")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TargetType")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("NamePatternRules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    // Identifier is limited to 10 characters; longer values are rejected when
                    // saving.
                    b.Property<string>("Identifier")
                        .HasMaxLength(10);

                    b.Property<int>("Kind");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("TtpsImageId");

                    b.HasKey("Id");

                    b.ToTable("Persons");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Args");

                    b.Property<int>("CreatedBy")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("DateFinish");

                    b.Property<DateTime?>("DateStart");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("ScheduleDate");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            // The Settings entity is the one this migration changes.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ActiveLearningFrequency");

                    b.Property<string>("AdobeBridgePath");

                    b.Property<bool?>("AllowEditImages");

                    b.Property<bool?>("AllowManagePeople");

                    b.Property<bool?>("AllowMoveFiles");

                    b.Property<bool>("AllowNarration");

                    b.Property<bool?>("AllowOpenInPhotoshop");

                    b.Property<bool?>("AllowRotateImages");

                    b.Property<bool?>("AllowUpload");

                    b.Property<bool>("ApiName");

                    b.Property<bool?>("AutoTagImages");

                    b.Property<int>("ConfidenceThreshold");

                    b.Property<int?>("DatabaseVersion");

                    // This property must match the column Up adds. If the snapshot and Up
                    // disagreed, the next generated migration would try to add the column again or
                    // drop it.
                    b.Property<float>("MinFaceQuality");

                    b.Property<bool>("RemoveAfterDelete");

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

                    b.Property<long>("TtpsImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId allows at most one Suggestion per Face, which
                    // enforces the one-to-one relationship declared with WithOne below. Inserting
                    // a second suggestion for the same face fails.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("TtpsImageId");

                    b.ToTable("Suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AlbumId")
                        .HasMaxLength(255);

                    b.Property<string>("AulabelImage")
                        .HasMaxLength(255);

                    b.Property<string>("AulabelText")
                        .HasMaxLength(255);

                    b.Property<string>("CaptureDate")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Data")
                        .HasMaxLength(2000);

                    b.Property<int>("Flags");

                    b.Property<long>("GeoId");

                    // Latitude and Longitude map to lower-case column names, so raw SQL against
                    // this table must use latitude and longitude rather than the property names.
                    b.Property<double?>("Latitude")
                        .HasColumnName("latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnName("longitude");

                    b.Property<int>("Orientation");

                    b.Property<DateTime?>("ProcessedDate");

                    b.Property<DateTime?>("PublishedDate");

                    b.Property<int>("Rating");

                    b.Property<int>("RegionMetadata");

                    // State is required, so an image row cannot be saved without it.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Stream");

                    b.Property<int>("Style");

                    b.Property<DateTime?>("SuggestionViewed");

                    b.Property<int>("Thumbnail");

                    b.Property<string>("ThumbnailData")
                        .HasMaxLength(512);

                    b.Property<int>("ThumbnailHeight");

                    b.Property<int>("ThumbnailWidth");

                    b.Property<int>("Type");

                    b.HasKey("Id");

                    // The table name differs from the entity name; queries written in SQL must use
                    // Ttps.
                    b.ToTable("Ttps");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("TtpsImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("TtpsImageId");

                    // This join entity maps to TtpsKeywords, and each row pairs one keyword with
                    // one image.
                    b.ToTable("TtpsKeywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    // UpgradeSetting is keyed by its Name string, up to 100 characters, so each
                    // name can be stored once and a duplicate name is rejected.
                    b.Property<string>("Name")
                        .HasMaxLength(100)
                        .ValueGeneratedOnAdd();

                    b.Property<int>("IntValue");

                    b.Property<string>("StringValue")
                        .HasMaxLength(1024);

                    b.HasKey("Name");

                    b.ToTable("UpgradeSetting");
                });

            // Relationship block. These two links on Face set no OnDelete, so they use EF Core's
            // default for optional relationships rather than cascading deletes.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("FirstMatchedSuggestionId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "TtpsImage")
                        .WithMany("Faces")
                        .HasForeignKey("TtpsImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Cascade means deleting a LibraryFolder also deletes the FileTypeRule rows
                    // that point to it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("NamePatternRuleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting either a Library or an image removes the ImageFile rows that
                    // reference it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "TtpsImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("TtpsImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Both links on LibraryFolder cascade, and NamePatternRule cascades from
                    // LibraryFolder below. Deleting Library L with folder A, child folder B and a
                    // rule on B therefore removes A, B and the rule as well. Deleting A alone
                    // removes B and its rules.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("ChildFolders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Pattern rules belong to one folder and disappear with it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // A Face can have one FirstMatchedSuggestion. WithOne leaves open which side
                    // holds the key, so HasForeignKey names Suggestion as the dependent entity
                    // holding FaceId. Deleting the Face deletes its Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("FirstMatchedSuggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A Suggestion also depends on its Person and its image. Removing either one
                    // removes every Suggestion that points to it.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "TtpsImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("TtpsImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Deleting a Keyword or an image removes only the linking rows, never the
                    // entity on the other side of the link.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("TtpsKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "TtpsImage")
                        .WithMany("TtpsKeywords")
                        .HasForeignKey("TtpsImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
