/*
 * Adds a nullable MetadataDate date-time column to tbl_Image, and drops it again when the step is
 * rolled back. EF Core runs Up when the migration is applied and Down when it is reverted.
 * BuildTargetModel records the whole model as it stands once Up has run: every entity, key, index
 * and relationship. EF Core compares that snapshot with the current model when it scaffolds the
 * next migration. The snapshot names entities by string, so it does not depend on the model
 * classes as they are later edited.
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
    /// The attribute ties this step to NordetiaDataContext. The migration id orders it among the
    /// other steps by its timestamp prefix, and is the key EF Core writes to the migrations history
    /// table once the step is applied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20190325144539_ImageMetadataDate")]
    public class ImageMetadataDate : Migration
    {
        /// <summary>
        /// Applies the step. The column is nullable, so existing rows get NULL and need no default
        /// value. A non-nullable DateTime column would need a value for every row already in
        /// tbl_Image.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "MetadataDate",
                table: "tbl_Image",
                nullable: true);
        }

        /// <summary>
        /// Reverts Up by dropping the column. Any dates stored in MetadataDate are lost; nothing
        /// copies them elsewhere first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MetadataDate",
                table: "tbl_Image");
        }

        /// <summary>
        /// Describes the schema after this step, so it must agree with Up. MetadataDate appears
        /// below as DateTime?, which matches the nullable column Up adds.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records which EF Core tooling version generated this snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.2-servicing-10034");

            // A key generated on insert plus two required strings, each capped at 255 characters.
            // No relationship refers to this entity.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("ArApiConfigId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("GraceId")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("OrgKey")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("ArApiConfigId");

                    b.ToTable("tbl_ArApiConfig");
                });

            // The three long? columns are optional references: a face row can exist with no image,
            // tagged-with value or suggested person. Only ImageFileId and SuggestedPersonId get a
            // relationship below. ImageTaggedWithId has neither an index nor a relationship in
            // this snapshot.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("FaceId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CloudTaggedAt");

                    b.Property<string>("ExternalEntityId")
                        .HasMaxLength(255);

                    b.Property<int>("FaceRectHeight");

                    // Despite its name, the relationship configured further down maps this key to
                    // NordetiaImage, not to the ImageFile entity.
                    b.Property<long?>("ImageFileId");

                    b.Property<float>("ImageHeight");

                    b.Property<int>("ImageOrientation");

                    b.Property<long?>("ImageTaggedWithId");

                    b.Property<long?>("SuggestedPersonId");

                    b.Property<int>("TagLeft");

                    b.Property<int>("TagTop");

                    b.Property<int>("FaceRectWidth");

                    b.HasKey("FaceId");

                    // The indexes on ExternalEntityId and the two foreign keys are not unique, so
                    // duplicates are allowed.
                    b.HasIndex("ExternalEntityId");

                    b.HasIndex("ImageFileId");

                    b.HasIndex("SuggestedPersonId");

                    b.ToTable("tbl_Face");
                });

            // Links a stored file to its library and to the NordetiaImage it belongs to. Both keys
            // are required longs.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("ImageFileId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("LibraryId");

                    b.Property<string>("OriginalFilepath")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("RelativeFilepath")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("ImageFileId");

                    b.HasIndex("NordetiaImageId");

                    // Composite unique index: a relative path may appear only once per library.
                    // For example, libraries 1 and 2 may each hold "a/b.jpg", but a second
                    // "a/b.jpg" in library 1 fails on insert.
                    b.HasIndex("LibraryId", "RelativeFilepath")
                        .IsUnique();

                    b.ToTable("tbl_ImageFile");
                });

            // Name has no IsRequired and no length cap, so it may be null and of any length.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("KeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Name");

                    b.HasKey("KeywordId");

                    b.ToTable("tbl_Keyword");
                });

            // Filepath is required and allows up to 8192 characters, double the 4096 allowed for
            // ImageFile.RelativeFilepath.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("LibraryId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Filepath")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("LibraryId");

                    b.ToTable("tbl_Library");
                });

            // PortraitId is a nullable long with no relationship or index configured in this
            // snapshot.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("PersonId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Culture")
                        .HasMaxLength(10);

                    b.Property<int>("DefaultVisibility");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("PortraitId");

                    b.HasKey("PersonId");

                    b.ToTable("tbl_Person");
                });

            // CompletedAt, FailedAt and LockedAt are nullable, so each stays NULL until the
            // matching event sets it. ImageFileId is also optional and has no relationship
            // configured.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("ScheduledJobId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Arguments");

                    b.Property<int>("Attempts")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("CompletedAt");

                    b.Property<DateTime?>("FailedAt");

                    b.Property<long?>("ImageFileId");

                    b.Property<string>("LastError")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("LockedAt");

                    b.HasKey("ScheduledJobId");

                    b.ToTable("tbl_ScheduledJob");
                });

            // Only scalar flags and integers, with no relationships to other entities.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("SettingsId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ArchivingStrategy");

                    b.Property<bool>("DropboxLastCursorInMemory");

                    b.Property<int>("DropboxLastCursorPollInterval");

                    b.Property<bool>("EnableFaceDetectionSuggestion");

                    b.HasKey("SettingsId");

                    b.ToTable("tbl_Settings");
                });

            // All three foreign keys are required longs, so a suggestion always points at a face,
            // a person and an image.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("SuggestionId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("FaceId");

                    b.Property<long>("ImageFileId");

                    b.Property<long>("PersonId");

                    b.HasKey("SuggestionId");

                    // The unique index on FaceId enforces the one-to-one link with Face. Inserting
                    // a second suggestion for the same face fails.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("ImageFileId");

                    b.HasIndex("PersonId");

                    b.ToTable("tbl_Suggestion");
                });

            // Maps to tbl_Image, the table whose schema Up and Down change.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("NordetiaImageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ArApiId")
                        .HasMaxLength(255);

                    b.Property<string>("ArHarvestId")
                        .HasMaxLength(255);

                    b.Property<string>("ArKey")
                        .HasMaxLength(255);

                    b.Property<string>("ArPhotoUrl")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<int>("MetadataAssetTypeId");

                    b.Property<long>("MetadataFileSize");

                    // Nullable, matching the column added in Up.
                    b.Property<DateTime?>("MetadataDate");

                    b.Property<double?>("MetadataGPSLatitude");

                    b.Property<double?>("MetadataGPSLongitude");

                    b.Property<int>("MetadataHeight");

                    b.Property<DateTime?>("MetadataReleaseDate");

                    b.Property<int>("MetadataVisibility");

                    b.Property<int>("MetadataWidth");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Notes");

                    b.Property<int>("PhotoProviderId");

                    b.Property<DateTime?>("PhotoProviderProcessedAt");

                    b.Property<int>("Rating");

                    b.Property<int>("SpeechRecognitionId");

                    b.Property<int>("SpeechRecognitionStateId");

                    b.Property<int>("Status");

                    b.HasKey("NordetiaImageId");

                    b.ToTable("tbl_Image");
                });

            // Join entity between images and keywords, with its own generated key. There is no
            // unique index on the KeywordId and NordetiaImageId pair, so the same keyword can be
            // linked to one image more than once.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("NordetiaImageKeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("NordetiaImageKeywordId");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("tbl_ImageKeyword");
                });

            // Relationships are configured apart from the properties above. Neither of these sets
            // OnDelete, so EF Core's default for optional relationships applies to these nullable
            // keys.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "SuggestedPerson")
                        .WithMany("FaceSuggestions")
                        .HasForeignKey("SuggestedPersonId");

                    // The navigation is named ImageFile, but its target is NordetiaImage, joined
                    // through the ImageFileId column.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "ImageFile")
                        .WithMany("FaceSuggestions")
                        .HasForeignKey("ImageFileId");
                });

            // Both keys cascade. Deleting a library deletes its ImageFile rows, and deleting a
            // NordetiaImage deletes its files.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("Images")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Files")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // WithOne needs the dependent type named in HasForeignKey, because in a
                    // one-to-one link either side could hold the key. Here Suggestion holds
                    // FaceId.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Every relationship in this block cascades. Deleting a face, a person or an
                    // image removes the suggestions that refer to it.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "ImageFile")
                        .WithMany("Suggestions")
                        .HasForeignKey("ImageFileId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting either a keyword or an image removes its link rows. The keyword and the
            // image on the other side of each link are left in place.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("Images")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Keywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
