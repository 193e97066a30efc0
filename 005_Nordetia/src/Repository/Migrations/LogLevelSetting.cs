/*
 * Adds a nullable integer FileLogLevel column to the Settings table and removes it again on
 * rollback. EF Core's migrator calls Up when applying this migration and Down when reverting past
 * it, so the two must stay exact inverses. BuildTargetModel changes nothing in the database. It
 * describes the whole entity model as it stands once this migration is applied, and EF Core
 * exposes that description as the migration's target model. Its table, column, index and key names
 * must match the real schema at this point.
 */
namespace Nordetia.Repository.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using System;
    using Nordetia.Repository.Models;

    /// <summary>
    /// These attributes bind the migration to NordetiaDataContext and give its id. Migrations are
    /// applied in order of the id string, so renaming the id changes where this one runs in the
    /// sequence.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20190918202946_LogLevelSetting")]
    public class LogLevelSetting : Migration
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // nullable: true lets the column be added to a Settings table that already has rows
            // without supplying a default. Existing rows get NULL, matching the int? property
            // declared for FileLogLevel in the target model below.
            migrationBuilder.AddColumn<int>(
                name: "FileLogLevel",
                table: "Settings",
                nullable: true);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored FileLogLevel value. Running Up again
            // brings the column back with NULL in each row, not the earlier values.
            migrationBuilder.DropColumn(
                name: "FileLogLevel",
                table: "Settings");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            // ValueGeneratedOnAdd makes the key database-generated on insert. Both strings are
            // required, so a row can't be saved with either one null, and each is limited to 255
            // characters.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("ArApiConfigId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiKeyEnvironmentVariable")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ApiSecretEnvironmentVariable")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("ArApiConfigId");

                    b.ToTable("ArApiConfigs");
                });

            // PersonId, SuggestedFaceId and NordetiaImageId are nullable, so a face row can exist
            // with no person or image attached.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("FaceId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("ExternalApiFaceId")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Score");

                    b.Property<int>("Width");

                    b.Property<long?>("SuggestedFaceId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("Orientation");

                    b.Property<int>("TopLeftX");

                    b.Property<int>("TopLeftY");

                    b.HasKey("FaceId");

                    // These indexes are not unique, so two faces may share the same
                    // ExternalApiFaceId or PersonId. The indexes only speed up lookups on those
                    // columns.
                    b.HasIndex("ExternalApiFaceId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("ImageFileId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("AddedAt");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("ImageFileId");

                    b.HasIndex("NordetiaImageId");

                    // The composite unique index allows the same Path in different libraries but
                    // not twice in one. For example, (LibraryId 1, "a/b.jpg") and (2, "a/b.jpg")
                    // can coexist, while a second (1, "a/b.jpg") is rejected.
                    b.HasIndex("LibraryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("KeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Name");

                    b.HasKey("KeywordId");

                    // Table names are singular for some entities (Keyword, Library, Person) and
                    // plural for others. Each must match the name the database actually has, or
                    // queries will target a missing table.
                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("LibraryId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("LibraryId");

                    b.ToTable("Library");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("PersonId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    // ExternalApiPersonId is capped at 10 characters, while ExternalApiFaceId
                    // above allows 255. Longer values fail on save.
                    b.Property<string>("ExternalApiPersonId")
                        .HasMaxLength(10);

                    b.Property<int>("FaceCount");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    // SampleFaceId is a plain nullable column with no relationship declared, so
                    // the database does not check that it refers to an existing face.
                    b.Property<long?>("SampleFaceId");

                    b.HasKey("PersonId");

                    b.ToTable("Person");
                });

            // The nullable FinishedOn, ProcessedOn and UpdatedOn stay NULL until set. LibraryId is
            // nullable and has no relationship declared, so a job need not belong to a library.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("ScheduledJobId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DataJson");

                    b.Property<int>("Duration")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("FinishedOn");

                    b.Property<DateTime?>("ProcessedOn");

                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("UpdatedOn");

                    b.HasKey("ScheduledJobId");

                    b.ToTable("ScheduledJobs");
                });

            // Apart from the key, FileLogLevel is the only nullable property in this entity. That
            // matches the column Up adds, while the other settings columns already existed.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("SettingsId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ActivityLogLevel");

                    b.Property<bool>("ConsoleEnabled");

                    b.Property<bool>("CreateEvenLogger");

                    b.Property<int>("FFMPEG");

                    // Rows created before this migration hold NULL here, so code reading
                    // FileLogLevel must handle the missing value.
                    b.Property<int?>("FileLogLevel");

                    b.Property<bool>("WindowsEventLogEnabled");

                    b.HasKey("SettingsId");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("SuggestionId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("OriginalFaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("SuggestionId");

                    // The unique index on OriginalFaceId enforces the one-to-one link declared
                    // further down: each face can have at most one suggestion.
                    b.HasIndex("OriginalFaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("NordetiaImageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CameraMake")
                        .HasMaxLength(255);

                    b.Property<string>("CameraModel")
                        .HasMaxLength(255);

                    b.Property<string>("ColorPrimaries")
                        .HasMaxLength(255);

                    b.Property<string>("ColorSpace")
                        .HasMaxLength(255);

                    b.Property<string>("ColorTransfer")
                        .HasMaxLength(2000);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("DateOriginated");

                    // The property and column names differ. Queries written against the model use
                    // ExposureBiasValue and ExposureValue, while the SQL uses
                    // ExposureCompensationValue and ExposureTimeValue.
                    b.Property<double?>("ExposureBiasValue")
                        .HasColumnName("ExposureCompensationValue");

                    b.Property<double?>("ExposureValue")
                        .HasColumnName("ExposureTimeValue");

                    b.Property<int>("Fps");

                    b.Property<int>("FrameHeight");

                    b.Property<int>("FrameWidth");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("LastModifiedTimestamp");

                    b.Property<DateTime?>("ModifiedTimestamp");

                    b.Property<string>("PixelFormat");

                    b.Property<int>("RotationDegrees");

                    b.Property<DateTime?>("ScannedAt");

                    b.Property<int>("Size");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<int>("TotalFrames");

                    b.Property<int>("Type");

                    b.Property<int>("Orientation");

                    b.HasKey("NordetiaImageId");

                    b.ToTable("NordetiaImage");
                });

            // Links images to keywords many-to-many through its own generated key. The two foreign
            // keys are indexed separately, not as a unique pair, so the same image-keyword pair
            // can be stored more than once.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("NordetiaImageKeywordId")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("NordetiaImageKeywordId");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("NordetiaImageKeywords");
                });

            // Neither relationship sets OnDelete, and both foreign keys are nullable. EF Core
            // therefore applies its default for optional relationships: deleting a person or image
            // does not cascade in the database, and only tracked faces have the key set to null.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // Deleting a library cascades to its ImageFile rows, so removing a library also
            // removes every file entry recorded under it.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Removing a NordetiaImage deletes its file rows as well. ImageFile.NordetiaImageId is
                    // not nullable, so every file must point to an existing image.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Suggestion depends on three parents, and each cascades. Deleting the original face,
            // the person or the image removes the suggestion too.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // In a one-to-one relationship EF Core can't tell which side holds the key, so
                    // HasForeignKey names Suggestion as the dependent that owns OriginalFaceId.
                    b.HasOne("Nordetia.Repository.Models.Face", "OriginalFace")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "OriginalFaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("SuggestionsFrom")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("SuggestionsTo")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Deleting a keyword removes its link rows to images, leaving the images
                    // themselves in place.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Likewise, deleting an image removes its keyword links but keeps the Keyword
                    // rows, which other images may still use.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }

}
