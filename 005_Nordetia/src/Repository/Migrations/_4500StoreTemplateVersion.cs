/*
 * Adds a non-null integer TemplateVersion column to the settings table, and describes the whole
 * entity model as it stands once that column exists. EF Core runs Up when migrating forward and
 * Down when rolling back past this migration. The two undo each other, so Down throws away any
 * template versions that were stored. BuildTargetModel runs no SQL. It rebuilds the model by
 * string entity names in two passes: first each entity's properties, key, indexes and table, then
 * the relationships among those entities. The class attributes tie the migration to
 * NordetiaDataContext and give it the id EF uses to order migrations and to track which ones have
 * been applied.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Nordetia.Repository.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20240515183457_4500-StoreTemplateVersion")]
    public class _4500StoreTemplateVersion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing settings rows need a value in a new non-null column, so the default of 0
            // fills every row that is already there. Without a default, the database would have
            // nothing to put in those rows when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "TemplateVersion",
                table: "settings",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by removing the column, so its stored values are lost. Running Up again
            // brings the column back with every row set to 0.
            migrationBuilder.DropColumn(
                name: "TemplateVersion",
                table: "settings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.2");

            // Entities are named by string instead of by CLR type, so this description stays
            // usable even if the model classes are later renamed or removed.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd makes the database produce the key when a row is
                    // inserted. New entities are saved with the default key value, and the
                    // generated key is read back afterwards.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired with HasMaxLength(255) gives a non-null column limited to 255
                    // characters. The exact column type is chosen by the database provider.
                    b.Property<string>("ApiKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Server")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("aris");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedUtc");

                    b.Property<bool>("Dirty");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);

                    b.Property<int>("MatchesNeedingReview");

                    // PersonId is nullable, which makes the Face-to-Person link optional: a face
                    // row can exist with no person assigned. NordetiaImageId, further down, is
                    // optional in the same way.
                    b.Property<long?>("PersonId");

                    b.Property<float?>("PitchAngle");

                    b.Property<float>("Position_BoundingBox_Height");

                    b.Property<bool>("Position_BoundingBox_Mirror");

                    b.Property<int>("Position_BoundingBox_Width");

                    b.Property<bool>("IsReviewed");

                    b.Property<long?>("GroupId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Status");

                    b.Property<int>("Position_BoundingBox_X");

                    b.Property<int>("Position_BoundingBox_Y");

                    b.HasKey("Id");

                    // These three indexes speed up lookups by external id, person and image. None
                    // of them is unique, so two faces may share an ExternalId.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    // The null second argument is the schema, so the table is created in the
                    // database's default schema. Every later ToTable call in this method uses the
                    // same form.
                    b.ToTable("Face", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ImportAction");

                    b.Property<int>("LibraryFolderId");

                    b.Property<bool>("IsEnabled");

                    // HasColumnType fixes the column as integer instead of leaving the choice to
                    // the provider. The property is nullable, so a rule may store no value here.
                    b.Property<int?>("MinFileSizeBytes")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("filetyperules", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("FileCreatedUtc");

                    b.Property<DateTime>("DateTakenUtc");

                    b.Property<DateTime?>("DateTakenUtcEstimated");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("UpdatedUtc");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The composite unique index lets a path appear only once within a library,
                    // while the same path under different libraries is allowed. For example, (1,
                    // "a.jpg") and (2, "a.jpg") can both exist, but a second (1, "a.jpg") is
                    // rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("imagefiles", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedUtc");

                    b.Property<bool>("Locked");

                    b.Property<bool>("IsDefault");

                    // Library paths may be up to 8192 characters, twice the 4096 allowed for image
                    // file paths.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("IsEnabled");

                    // LibraryId and ParentId are both nullable, so a folder row can point to a
                    // library, a parent folder, or both. The relationships configured in the
                    // second pass give both links cascading deletes.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .HasMaxLength(260);

                    b.Property<int?>("ParentId");

                    b.Property<bool>("SynchronizeData");

                    b.HasKey("Id");

                    b.HasIndex("LibraryId");

                    b.HasIndex("ParentId");

                    b.ToTable("librariesfolders", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    // ImportFileState and the two capture group indexes below are pinned to
                    // integer and are nullable, whereas ObjectNameCaptureGroupIndex always has a
                    // value.
                    b.Property<int?>("ImportFileState")
                        .HasColumnType("integer");

                    b.Property<int>("LibraryFolderId");

                    b.Property<string>("FilenamePattern");

                    b.Property<int?>("PersonNameCaptureGroupIndex")
                        .HasColumnType("integer");

                    b.Property<int>("ObjectNameCaptureGroupIndex");

                    b.Property<int?>("MinFileSizeBytes")
                        .HasColumnType("integer");

                    b.Property<int?>("MaxFileSizeBytes")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("LibraryFolderId");

                    b.ToTable("namepatternrules", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("ShortName")
                        .HasMaxLength(10);

                    b.Property<int>("FaceCount");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("GroupId");

                    b.HasKey("Id");

                    b.ToTable("Person", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Disabled");

                    b.Property<DateTime>("CreatedUtc");

                    b.Property<string>("Title");

                    b.Property<int>("Occurrence");

                    b.Property<DateTime?>("PauseEndDate");

                    b.Property<DateTime?>("PauseStartDate");

                    b.HasKey("Id");

                    b.ToTable("scheduledevents", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AdvancedSettingsJsonString");

                    b.Property<int>("JobType")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("LastRunDate");

                    b.Property<DateTime?>("NextRunDate");

                    // LibraryId is a plain nullable column here. No relationship in this model
                    // uses it, so deleting a library does not cascade to scheduled jobs.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("StartDate");

                    b.HasKey("Id");

                    b.ToTable("scheduledjobs", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ExportScope");

                    b.Property<string>("ImageSetPath");

                    // The nullable flags in this entity hold three states, with null separate from
                    // false. Non-null flags such as NotifyImportSummary and NotifyQueues always
                    // have a value.
                    b.Property<bool?>("KeepMetadataXmp");

                    b.Property<bool?>("MirrorFaces");

                    b.Property<bool?>("NotifyFails");

                    b.Property<bool>("NotifyImportSummary");

                    b.Property<bool?>("NotifyNeedsReview");

                    b.Property<bool?>("NotifyOfQueueEvent");

                    b.Property<bool?>("NotifyOfQueueEventOnErrorOnly");

                    b.Property<bool>("NotifyQueues");

                    b.Property<bool?>("UseMediaTypeSubfolders");

                    b.Property<int>("PersonTagMode");

                    // This property matches the column that Up adds and Down drops, so the model
                    // described here agrees with the schema this migration leaves behind.
                    b.Property<int>("TemplateVersion");

                    b.Property<int>("SimilarityProbability");

                    b.Property<int?>("SplitterDistance");

                    b.Property<int>("TagMode");

                    b.Property<float>("WindowOffsetX");

                    b.Property<float>("WindowOffsetY");

                    b.Property<bool>("StartMinimized");

                    b.HasKey("Id");

                    b.ToTable("settings", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId backs the one-to-one Face–Suggestion relationship
                    // configured below: at most one suggestion row can refer to a given face.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Camera_ApertureValue")
                        .HasMaxLength(255);

                    b.Property<string>("Camera_ExposureTime")
                        .HasMaxLength(255);

                    b.Property<string>("Camera_Flash")
                        .HasMaxLength(255);

                    b.Property<string>("Camera_FocalLength")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedUtc");

                    b.Property<string>("Description")
                        .HasMaxLength(2000);

                    b.Property<int>("Iso");

                    b.Property<int>("MediaType");

                    b.Property<long>("FileSize");

                    // HasColumnName overrides the column name for these two location properties
                    // only. Every other property keeps its property name as its column name.
                    b.Property<double?>("Location_Altitude")
                        .HasColumnName("location_altitude");

                    b.Property<double?>("Location_LatitudeRef")
                        .HasColumnName("location_latituderef");

                    b.Property<int>("MatchesNeedingReview");

                    b.Property<DateTime?>("ProcessedDate");

                    b.Property<DateTime?>("ImportedUtc");

                    b.Property<int>("MultipleFaces");

                    b.Property<int>("Orientation");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Caption");

                    b.Property<int>("Rating");

                    b.Property<DateTime?>("LastViewedUtc");

                    b.Property<int>("Location_LongitudeRef");

                    b.Property<string>("Location_Reference")
                        .HasMaxLength(512);

                    b.Property<int>("Width");

                    b.Property<int>("Height");

                    b.Property<int>("Status");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage", (string)null);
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

                    b.ToTable("imagekeywords", (string)null);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    // UpgradeSetting is keyed by its string Key, limited to 100 characters, rather
                    // than by a numeric id like the other entities.
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("Phase");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("upgradesetting", (string)null);
                });

            // Relationships are configured in a second pass, after every entity has been declared,
            // because each HasOne refers to another entity by name.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // Neither Face relationship sets OnDelete, so EF Core's default for optional
                    // relationships applies. That default is ClientSetNull: deleting a person or
                    // an image clears the foreign key only on faces that are loaded in the
                    // context.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Deleting a library folder also deletes its file type rules in the database.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("FileTypeRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Each image file row depends on both a library and an image, and deleting
                    // either one deletes the file rows. For example, deleting an image that has
                    // three file rows removes all three.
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
                    // Deleting a library cascades to its folders. Through the parent link below,
                    // deleting a folder then cascades to its child folders, and from each folder
                    // to its file type rules and name pattern rules.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ChildFolders")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                        .WithMany("ChildFolders")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Name pattern rules share their folder's lifetime in the same way as file
                    // type rules: deleting the folder deletes them too.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("NamePatternRules")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne makes this relationship one-to-one. The foreign key must be placed
                    // explicitly on Suggestion, because in a one-to-one relationship either side
                    // could hold it. Deleting a face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a person or an image also deletes every suggestion that refers to
                    // it. A suggestion can therefore be removed by any of its three parents.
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
                    // NordetiaImageKeyword links images to keywords. Deleting either a keyword or
                    // an image deletes the link rows, but not the entity on the other side of the
                    // link.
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
