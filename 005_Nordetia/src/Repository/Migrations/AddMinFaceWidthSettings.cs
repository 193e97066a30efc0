/*
 * Adds a required integer MinFaceWidth column to the Settings table as an Entity Framework Core
 * migration, and removes it again on rollback. Up and Down are the two directions the migration
 * runner calls, so they must stay mirror images: applying and then reverting must leave the schema
 * as it was. BuildTargetModel describes, by string names, every entity, key, index and
 * relationship the model should have once Up has run. It declares all entities first and adds
 * their relationships in a second pass.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to NordetiaDataContext. The Migration attribute
    /// gives the identifier the migrations history records once Up has run; identifiers sort so
    /// that migrations apply in order.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20230327143649_AddMinFaceWidthSettings")]
    public class AddMinFaceWidthSettings : Migration
    {
        
        /// <summary>
        /// Applies the schema change; its only operation is the column addition, so it leaves other
        /// tables and columns as they are.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, every existing Settings row needs a value, and
            // the default fills each one with 0. A row read right after upgrading therefore has
            // MinFaceWidth 0 until the application writes another value.
            migrationBuilder.AddColumn<int>(name: "MinFaceWidth", table: "Settings", nullable: false, defaultValue: 0);
        }
        
        /// <summary>
        /// Reverts Up by dropping the same column on the same table; names must match Up exactly or
        /// the rollback fails.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any widths stored since the upgrade are lost here; running Up again restores the
            // column with 0 in every row.
            migrationBuilder.DropColumn(name: "MinFaceWidth", table: "Settings");
        }
        
        /// <summary>
        /// Builds the full model as it should look after this migration. Entities and properties
        /// are named by string instead of CLR type, so the description stays fixed even if the
        /// model classes later change.
        /// </summary>
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // Metadata only: it records the tooling version that produced this description and
            // creates no schema.
            modelBuilder.HasAnnotation("ProductVersion", "3.1.32");

            // Both strings are required and capped at 255 characters, so a null or longer value is
            // rejected when saved.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // The database generates the key on insert, so new rows leave Id unset.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<string>("CollectionId")
                        .IsRequired()
                        .HasMaxLength(255);
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);
                    b.HasKey("Id");
                    b.ToTable("ar_api_configs");
                });

            // PersonId and ImageId are nullable, so a face can exist with no person assigned or no
            // image linked; both are indexed for lookups from those sides.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("CreationDate");
                    b.Property<bool>("Found");
                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);
                    b.Property<int>("Status");
                    b.Property<long?>("PersonId");
                    b.Property<float?>("Probability");
                    b.Property<float>("Sharpness");
                    b.Property<bool>("SharpnessUsable");
                    b.Property<int>("UnclearValue");
                    b.Property<bool>("Unconfirmed");
                    b.Property<long?>("ReferenceFaceId");
                    b.Property<long?>("ImageId");
                    b.Property<int>("X");
                    b.Property<int>("Y");
                    b.Property<int>("Height");
                    b.HasKey("Id");
                    // ExternalId is indexed but not unique, so several faces may share the same
                    // value.
                    b.HasIndex("ExternalId");
                    b.HasIndex("PersonId");
                    b.HasIndex("ImageId");
                    b.ToTable("Face");
                });

            // MinFrames is nullable and mapped to an explicit int column type; null means the rule
            // sets no frame minimum.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<int>("FileType");
                    b.Property<int>("LibraryFolderId");
                    b.Property<bool>("CanAccess");
                    b.Property<int?>("MinFrames")
                        .HasColumnType("int");
                    b.HasKey("Id");
                    b.HasIndex("LibraryFolderId");
                    b.ToTable("file_type_rules");
                });

            // Name (255) and Path (4096) are required, while the two check timestamps are nullable
            // and stay null until set.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("FileCreationDate");
                    b.Property<DateTime>("ModificationDate");
                    b.Property<DateTime?>("NewChecked");
                    b.Property<long>("LibraryId");
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);
                    b.Property<DateTime?>("NewImageFileCheckStartTime");
                    b.Property<long>("ImageId");
                    b.HasKey("Id");
                    b.HasIndex("ImageId");
                    // The composite unique index allows one row per library and path: path
                    // "a/b.jpg" may appear in library 1 and library 2, but a second row for
                    // library 1 with "a/b.jpg" is rejected.
                    b.HasIndex("LibraryId", "Path").IsUnique();
                    b.ToTable("image_files");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("Created");
                    b.Property<string>("Tag");
                    b.HasKey("Id");
                    b.ToTable("Keyword");
                });

            // Path is required and allows up to 8192 characters, more than the per-file path limit
            // on ImageFile.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("CreationDate");
                    b.Property<bool>("Included");
                    b.Property<bool>("Monitored");
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);
                    b.HasKey("Id");
                    b.ToTable("Library");
                });

            // ParentId is nullable so top-level folders have no parent, and LibraryId is nullable
            // so a folder may hang only off its parent.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<bool>("CanAccess");
                    b.Property<long?>("LibraryId");
                    b.Property<string>("Name")
                        .HasMaxLength(260);
                    // Name is capped at 260 characters and may be null.
                    b.Property<int?>("ParentId");
                    b.Property<bool>("Trained");
                    b.HasKey("Id");
                    b.HasIndex("LibraryId");
                    b.HasIndex("ParentId");
                    b.ToTable("library_folders");
                });

            // The size and frame limits are nullable ints, so null means that rule sets no bound
            // for the value; Reverse is a plain int.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<string>("Pattern");
                    b.Property<int?>("MaxFileSize")
                        .HasColumnType("int");
                    b.Property<int>("LibraryFolderId");
                    b.Property<string>("Extension");
                    b.Property<int?>("MinFileSize")
                        .HasColumnType("int");
                    b.Property<int>("Reverse");
                    b.Property<int?>("MinFrames")
                        .HasColumnType("int");
                    b.Property<int?>("MaxFrames")
                        .HasColumnType("int");
                    b.HasKey("Id");
                    b.HasIndex("LibraryFolderId");
                    b.ToTable("name_pattern_rules");
                });

            // Color is capped at 10 characters and Name at 255; both may be null.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("Created");
                    b.Property<string>("Color")
                        .HasMaxLength(10);
                    b.Property<int>("ExternalObjectId");
                    b.Property<string>("Name")
                        .HasMaxLength(255);
                    b.Property<long?>("ReferenceFaceId");
                    b.HasKey("Id");
                    b.ToTable("Person");
                });

            // ScheduledDate and Triggered are nullable, so an event can exist unscheduled or not
            // yet fired.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<bool>("CanBeCancelled");
                    b.Property<DateTime>("CreationDate");
                    b.Property<string>("EventKey");
                    b.Property<int>("Priority");
                    b.Property<DateTime?>("ScheduledDate");
                    b.Property<DateTime?>("Triggered");
                    b.HasKey("Id");
                    b.ToTable("scheduled_events");
                });

            // Name is required; the Started, CheckBack and Finished timestamps and LibraryId are
            // nullable and stay null until set.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<string>("Data");
                    b.Property<int>("GroupId")
                        .HasMaxLength(100);
                    b.Property<DateTime?>("CheckBack");
                    b.Property<DateTime?>("Finished");
                    b.Property<long?>("LibraryId");
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);
                    b.Property<DateTime?>("Started");
                    b.HasKey("Id");
                    b.ToTable("scheduled_jobs");
                });

            // Several override flags are nullable bools, so each can be true, false or unset.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<int>("DatabaseVersion");
                    b.Property<string>("InfoCode");
                    b.Property<bool?>("OverrideConfigMinFaces");
                    b.Property<bool?>("OverrideMaxDistance");
                    b.Property<bool?>("OverrideConfigTolerance");
                    b.Property<bool>("SkipUpgrades");
                    b.Property<bool?>("OverrideConfigMinFacesSet");
                    b.Property<bool?>("OverrideMaxDistanceSet");
                    b.Property<bool?>("OverrideConfigToleranceSet");
                    b.Property<bool>("ImageCheckIntervalType");
                    b.Property<bool?>("InfoData");
                    b.Property<int>("ImageCheckInterval");
                    b.Property<int>("RecheckFaceThreshold");
                    b.Property<int?>("RecheckPersonThreshold");
                    // The column Up adds; it appears here so the target model matches the schema
                    // after this migration.
                    b.Property<int>("MinFaceWidth");
                    b.Property<float>("MaxRam");
                    b.Property<float>("ConfigMinFaces");
                    b.Property<bool>("ConfigMaxDistance");
                    b.HasKey("Id");
                    b.ToTable("Settings");
                });

            // FaceId is unique while PersonId and ImageId are not, so a person or image can have
            // many suggestions but a face at most one.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<DateTime>("Created");
                    b.Property<long>("FaceId");
                    b.Property<long>("PersonId");
                    b.Property<long>("ImageId");
                    b.HasKey("Id");
                    b.HasIndex("FaceId")
                        .IsUnique();
                    b.HasIndex("PersonId");
                    b.HasIndex("ImageId");
                    b.ToTable("Suggestion");
                });

            // Maps to the Image table; Name is required and the remaining strings are optional
            // with their own length caps.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<string>("Language Code")
                        .HasMaxLength(255);
                    b.Property<string>("label")
                        .HasMaxLength(255);
                    b.Property<string>("language")
                        .HasMaxLength(255);
                    b.Property<string>("Title")
                        .HasMaxLength(255);
                    b.Property<DateTime>("CreationDate");
                    b.Property<string>("Pattern")
                        .HasMaxLength(2000);
                    b.Property<int>("Rating");
                    b.Property<long>("DbId");
                    // Latitude and Longitude are stored in columns named Lat and Lon; code uses
                    // the property names and the database uses the column names.
                    b.Property<double?>("Latitude")
                        .HasColumnName("Lat");
                    b.Property<double?>("Longitude")
                        .HasColumnName("Lon");
                    b.Property<int>("Status");
                    b.Property<DateTime?>("DateTaken");
                    b.Property<DateTime?>("LastScanned");
                    b.Property<int>("FacesFound");
                    b.Property<int>("FacesRecognized");
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);
                    b.Property<string>("Camera");
                    b.Property<int>("Orientation");
                    b.Property<DateTime?>("ProcessedDate");
                    b.Property<int>("ProcessState");
                    b.Property<string>("Hash")
                        .HasMaxLength(512);
                    b.Property<int>("PixelWidth");
                    b.Property<int>("PixelHeight");
                    b.Property<int>("X");
                    b.HasKey("Id");
                    b.ToTable("Image");
                });

            // Links images and keywords through its own Id key; no unique index covers KeywordId
            // and ImageId together, so the database itself does not stop a pair from repeating.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();
                    b.Property<long>("KeywordId");
                    b.Property<long>("ImageId");
                    b.HasKey("Id");
                    b.HasIndex("KeywordId");
                    b.HasIndex("ImageId");
                    b.ToTable("nordetia_image_keywords");
                });

            // The key is the string Key itself, capped at 100 characters, so each setting name can
            // exist only once.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);
                    b.Property<int>("Timeout");
                    b.Property<string>("Value")
                        .HasMaxLength(1024);
                    b.HasKey("Key");
                    b.ToTable("upgrade_settings");
                });

            // A second Entity call for a name already declared configures that same entity; this
            // pass only adds relationships, after all entities exist.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // No delete behaviour is set on either relationship here, unlike those below,
                    // which set Cascade explicitly.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Faces")
                        .HasForeignKey("ImageId");
                });

            // Deleting a LibraryFolder removes its FileTypeRule rows with it.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            // An ImageFile depends on both parents: deleting either its Library or its
            // NordetiaImage deletes the ImageFile row.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("ImageFiles")
                        .HasForeignKey("ImageId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            // Deleting a Library removes its folders, and the self-reference means deleting a
            // folder also removes its child folders, whose own children follow in turn.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Folders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            // Deleting a LibraryFolder also removes its NamePatternRule rows.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            // For the one-to-one link to Face, HasForeignKey names the dependent type so the model
            // knows Suggestion holds FaceId; the unique index on FaceId backs the one-to-one rule.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                    // Deleting a Person or a NordetiaImage also deletes their suggestions.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Suggestions")
                        .HasForeignKey("ImageId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            // Deleting either a Keyword or a NordetiaImage removes the matching link rows, so no
            // link points at a missing row.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("ImageId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });
        }
    }
}
