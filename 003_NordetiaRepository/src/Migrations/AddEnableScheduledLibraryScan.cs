/*
 * Adds a required boolean EnableScheduledLibraryScan column to the Library table with a default of
 * true, and removes it again when the migration is reverted. EF Core runs Up when moving the
 * database forward and Down when rolling it back; the DbContext and Migration attributes tie the
 * class to NordetiaDataContext and supply the identifier EF records in its migrations history
 * table. BuildTargetModel describes the whole model as it stands once this step is applied. It
 * works in two passes: first each entity's properties, keys, indexes and table, then the
 * relationships and their delete behaviour.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Data.Common;
using Microsoft.Data.Sqlite;

#nullable disable

namespace Nordetia.Repository.Migrations
    {
        /// <inheritdoc />
        [DbContext(typeof(NordetiaDataContext))]
        [Migration("20220912144116_AddEnableScheduledLibraryScan")]
    public class AddEnableScheduledLibraryScan : Migration
    {
            /// <inheritdoc />
            protected override void Up(MigrationBuilder migrationBuilder)
            {
                // Because the column is non-nullable, the default is what fills rows that already
                // exist. Every library present when Up runs therefore comes out with scheduled
                // scanning enabled rather than false.
                migrationBuilder.AddColumn<bool>(
                    name: "EnableScheduledLibraryScan",
                    table: "Library",
                    nullable: false,
                    defaultValue: true);
            }

            /// <inheritdoc />
            protected override void Down(MigrationBuilder migrationBuilder)
            {
                // Dropping the column discards each library's stored choice. Running Up again
                // afterwards resets every row to true, not to the values held before.
                migrationBuilder.DropColumn(
                    name: "EnableScheduledLibraryScan",
                    table: "Library");
            }

            /// <summary>
            /// This model must agree with the Library change made in Up. If the two drift apart,
            /// later migrations generated against this shape will try to add or drop the column
            /// again.
            /// </summary>
            protected override void BuildTargetModel(ModelBuilder modelBuilder)
            {
                // This annotation is bookkeeping written by the EF tooling that produced the
                // model, and it does not affect any table.
                modelBuilder
                    .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

                // Every entity below is named by a string rather than a CLR type, so this model
                // keeps working even if the model classes are later renamed or removed.
                modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                    {
                        // ValueGeneratedOnAdd lets the database assign the long key on insert, so
                        // new rows are saved with no Id set.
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

                        // PersonId is nullable, so a face can exist before it is matched to
                        // anyone. The optional relationship to Person is declared further down.
                        b.Property<long?>("PersonId");

                        b.Property<float?>("Quality");

                        b.Property<float>("Rotation");

                        b.Property<bool>("SavedForLater");

                        b.Property<int>("Source");

                        b.Property<bool>("SuggestionCandidate");

                        // No relationship is declared for ThumbnailId anywhere in this model, so
                        // the database holds no foreign key or cascade for it and nothing checks
                        // that it points at an existing row.
                        b.Property<long?>("ThumbnailId");

                        // NordetiaImageId is nullable as well, so a face row does not need an image.
                        b.Property<long?>("NordetiaImageId");

                        b.Property<int>("Width");

                        b.Property<int>("X");

                        b.Property<int>("Y");

                        b.HasKey("Id");

                        // This index on ExternalId is not unique, so the schema allows several
                        // faces with the same external id.
                        b.HasIndex("ExternalId");

                        b.HasIndex("PersonId");

                        b.HasIndex("NordetiaImageId");

                        b.ToTable("Face");
                    });

                modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                    {
                        // This key is an int while most other entities use long. The FolderId
                        // columns that point at LibraryFolder are ints to match its int key.
                        b.Property<int>("Id")
                            .ValueGeneratedOnAdd();

                        b.Property<int>("FileType");

                        b.Property<int>("FolderId");

                        b.Property<bool>("IsIncluded");

                        // The nullable enum-like columns here pin their store type to "int"
                        // explicitly, and null stays distinct from any numeric value.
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

                        // Nullable because a file may have no sidecar. Null means no sidecar write
                        // time was recorded, not that one was written at time zero.
                        b.Property<DateTime?>("SidecarFileLastWriteTimeUtc");

                        // Unlike Face, the image link here is required, so every ImageFile row
                        // must point at an existing NordetiaImage.
                        b.Property<long>("NordetiaImageId");

                        b.HasKey("Id");

                        b.HasIndex("NordetiaImageId");

                        // The unique pair lets the same Path appear once per library. Two
                        // libraries may each hold a row for the same path, but inserting a
                        // duplicate within one library fails.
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

                        // The model sets no default for this property, so EF writes the entity's
                        // own value on every insert it makes. The database default of true from Up
                        // mostly matters for rows that existed before the column was added.
                        b.Property<bool>("EnableScheduledLibraryScan");

                        b.Property<DateTime>("CreatedOn");

                        b.Property<bool>("LiveFolderMonitoring");

                        // The library Path allows 8192 characters, while ImageFile.Path allows
                        // 4096 and LibraryFolder.Name allows 260.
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

                        // LibraryId is nullable here, so a folder can exist without a library even
                        // though the relationship below cascades when a library is deleted.
                        b.Property<long?>("LibraryId");

                        b.Property<string>("Name")
                            .HasMaxLength(260);

                        // ParentId links folders into a tree. A null ParentId marks a folder with
                        // no parent folder.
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

                        // ExternalClusterId is limited to 10 characters, far shorter than the 255
                        // used for most names and ids in this model.
                        b.Property<string>("ExternalClusterId")
                            .HasMaxLength(10);

                        b.Property<int>("IdentificationStatus");

                        b.Property<string>("Name")
                            .HasMaxLength(255);

                        // Like Face.ThumbnailId, this has no relationship declared, so the
                        // database does not check or cascade it.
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

                        // ScheduledJob.LibraryId has no relationship declared. Deleting a library
                        // does not remove or update its jobs, so readers must handle a LibraryId
                        // that no longer matches a row.
                        b.Property<long?>("LibraryId");

                        b.Property<string>("Name")
                            .IsRequired()
                            .HasMaxLength(255);

                        b.Property<DateTime?>("NextScheduledExecuteTime");

                        b.HasKey("Id");

                        b.ToTable("ScheduledJob");
                    });

                // Settings mixes required and nullable flags. The nullable export options can hold
                // null as a third state, so code reading them must decide what null means instead
                // of treating it as false.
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

                        // The unique index on FaceId matches the one-to-one WithOne mapping below:
                        // at most one Suggestion row can reference a given face.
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

                        // The property and column names differ. Raw SQL must use
                        // GpsLatLocationCreated and GpsLonLocationCreated, while LINQ queries use
                        // the property names.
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

                        b.Property<string>("Title")
                            .HasMaxLength(512);

                        b.Property<int>("Type");

                        b.Property<int>("Version");

                        b.Property<int>("Width");

                        b.HasKey("Id");

                        b.ToTable("NordetiaImage");
                    });

                // The link between images and keywords has its own surrogate Id. Neither index on
                // it is unique, so the schema alone does not stop the same image–keyword pair from
                // being stored twice.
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

                // UpgradeSetting is keyed by a string of up to 100 characters rather than a
                // numeric id, so each Key can appear only once.
                modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                    {
                        b.Property<string>("Key")
                            .ValueGeneratedOnAdd()
                            .HasMaxLength(100);

                        b.Property<int>("BuildNumber");
                        b.Property<string>("Value")
                            .HasMaxLength(1024);

                        b.HasKey("Key");

                        b.ToTable("UpgradeSetting");
                    });

                // The relationship pass comes after every entity has been declared, so each type
                // named in HasOne or WithMany already has its properties and keys configured.
                modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                    {
                        // No OnDelete is given for the Person link. Together with the nullable
                        // PersonId, deleting a person is not declared to cascade to that person's
                        // faces here.
                        b.HasOne("Nordetia.Repository.Models.Person", "Person")
                            .WithMany("Faces")
                            .HasForeignKey("PersonId");

                        // This is optional in the same way, through the nullable NordetiaImageId.
                        // Removing an image does not cascade to its Face rows.
                        b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                            .WithMany("Faces")
                            .HasForeignKey("NordetiaImageId");
                    });

                // Deleting a LibraryFolder deletes its FileTypeRule rows. FolderId is a
                // non-nullable int, so a rule cannot exist without a folder.
                modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                    {
                        b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Folder")
                            .WithMany("FileTypeRules")
                            .HasForeignKey("FolderId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });

                // An ImageFile has two required parents here, and deleting either the library or
                // the image removes the file row.
                modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                    {
                        b.HasOne("Nordetia.Repository.Models.Library", "Library")
                            .WithMany("ImageFiles")
                            .HasForeignKey("LibraryId")
                            .OnDelete(DeleteBehavior.Cascade);

                        // Deleting a NordetiaImage removes every ImageFile pointing at it, across all
                        // libraries.
                        b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                            .WithMany("ImageFiles")
                            .HasForeignKey("NordetiaImageId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });

                // Deleting a library cascades to its folders, and each folder's delete cascades to
                // its child folders through ParentId. Removing one folder therefore removes its
                // whole subtree along with the rules attached to those folders.
                modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                    {
                        b.HasOne("Nordetia.Repository.Models.Library", "Library")
                            .WithMany("Folders")
                            .HasForeignKey("LibraryId")
                            .OnDelete(DeleteBehavior.Cascade);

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
                        // FaceId is both the foreign key and uniquely indexed, which makes this
                        // one-to-one. Deleting a face deletes its suggestion.
                        b.HasOne("Nordetia.Repository.Models.Face", "Face")
                            .WithOne("Suggestion")
                            .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                            .OnDelete(DeleteBehavior.Cascade);

                        // Deleting a person removes every suggestion that proposed that person.
                        // The person's faces are not cascaded here, since the Face–Person link has
                        // no OnDelete.
                        b.HasOne("Nordetia.Repository.Models.Person", "Person")
                            .WithMany("Suggestions")
                            .HasForeignKey("PersonId")
                            .OnDelete(DeleteBehavior.Cascade);

                        // Deleting a NordetiaImage also removes its suggestions, alongside its
                        // ImageFile and keyword links.
                        b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                            .WithMany("Suggestions")
                            .HasForeignKey("NordetiaImageId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });

                // Deleting a Keyword removes its links to images, while the images themselves
                // stay.
                modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                    {
                        b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                            .WithMany("NordetiaImageKeywords")
                            .HasForeignKey("KeywordId")
                            .OnDelete(DeleteBehavior.Cascade);

                        // Deleting a NordetiaImage removes its keyword links, and the Keyword rows
                        // stay.
                        b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                            .WithMany("NordetiaImageKeywords")
                            .HasForeignKey("NordetiaImageId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });
            }
        }
    }
