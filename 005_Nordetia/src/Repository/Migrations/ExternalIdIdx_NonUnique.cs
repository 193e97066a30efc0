/*
 * Changes the index on Face.ExternalId from unique to non-unique, so several Face rows may share
 * one ExternalId. Up drops the unique ImageFileIdx_ExternalId index and recreates it under the
 * same name without uniqueness, and Down reverses that step. BuildTargetModel takes no part in
 * those schema changes. It describes the whole entity model as it stands once Up has run:
 * entities, keys, indexes and relationships, with the Face index on ExternalId no longer unique.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Ties this migration to NordetiaDataContext. The id in the Migration attribute sets where this
    /// migration falls in the order migrations are applied.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181107170729_ExternalIdIdx_NonUnique")]
    public class ExternalIdIdx_NonUnique : Migration
    {
        /// <summary>
        /// Applies the change as a drop followed by a create, because the uniqueness of an existing
        /// index is not altered in place here.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop must run first: the new index reuses the name ImageFileIdx_ExternalId, and
            // creating it while the old one still exists would clash on that name.
            migrationBuilder.DropIndex(
                name: "ImageFileIdx_ExternalId",
                table: "Face");

            // No unique flag is passed, so the index only speeds lookups by ExternalId. After Up,
            // two Face rows carrying the same ExternalId can both be stored.
            migrationBuilder.CreateIndex(
                name: "ImageFileIdx_ExternalId",
                table: "Face",
                column: "ExternalId");
        }

        /// <summary>
        /// Reverses Up in the same drop-then-create order, so the name is free before the unique
        /// index is rebuilt.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "ImageFileIdx_ExternalId",
                table: "Face");

            // If Face rows already share an ExternalId when this runs, the database cannot build a
            // unique index. The rollback then fails until those duplicates are removed.
            migrationBuilder.CreateIndex(
                name: "ImageFileIdx_ExternalId",
                table: "Face",
                column: "ExternalId",
                unique: true);
        }

        /// <summary>
        /// Builds the model EF Core associates with this migration. It only declares entities,
        /// properties, keys, indexes and relationships; it reads and writes no data.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core tooling version string that the model was generated with.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.3-rtm-32065");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // PersonId, NordetiaImageId and RepresentativeFaceId are nullable longs. Only the
            // first two get relationships further down; RepresentativeFaceId is a plain column in
            // this model.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(255);

                    b.Property<int>("H");

                    b.Property<long?>("PersonId");

                    b.Property<float>("MatchConfidence");

                    b.Property<int>("MatcherVersion");

                    b.Property<long?>("RepresentativeFaceId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>("W");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // Declared without IsUnique, which matches the non-unique index that Up leaves
                    // in the database.
                    b.HasIndex("ExternalId");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // Each ImageFile row must belong to a Library and to a NordetiaImage, since both
            // foreign keys are non-nullable longs.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<long>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("OriginalUri")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The pair is unique, not each column. Library 1 and library 2 may both hold
                    // the same OriginalUri, but a second row for library 1 with that URI is
                    // rejected.
                    b.HasIndex("LibraryId", "OriginalUri")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Text");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    // Allows twice the length of ImageFile.OriginalUri, which is capped at 4096.
                    b.Property<string>("OriginalUri")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<string>("Description");

                    b.Property<int>("IsUser");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    // Nullable, and no relationship is configured for it in this model, so no
                    // foreign key ties it to a Face.
                    b.Property<long?>("RepresentativeFaceId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Data");

                    b.Property<int>("Kind")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("LastQueued");

                    b.Property<DateTime?>("LastRun");

                    // Nullable with no relationship configured, so a ScheduledJob's LibraryId is
                    // not checked against the Library table by this model.
                    b.Property<long?>("LibraryId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("NextRun");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("CheckFaceDetectionLicense");

                    b.Property<int>("Version");

                    b.Property<bool>("WasFinishedWalkthrough");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedTimestamp");

                    // FaceId, PersonId and NordetiaImageId are non-nullable, so a Suggestion always
                    // references all three.
                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // A unique FaceId means at most one Suggestion per Face. The one-to-one
                    // relationship declared further down relies on this.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            // Name is the only required string here. The cache URIs, RawExifJson and the nullable
            // timestamps and measurements may all be absent on a row.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CacheUriLg")
                        .HasMaxLength(255);

                    b.Property<string>("CacheUriMd")
                        .HasMaxLength(255);

                    b.Property<string>("CacheUriSm")
                        .HasMaxLength(255);

                    b.Property<string>("CacheUriXs")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedTimestamp");

                    b.Property<int>("Day");

                    b.Property<long>("ExifOrientation");

                    b.Property<double?>("FocalLength");

                    b.Property<double?>("HorizontalResolution");

                    b.Property<int>("H");

                    b.Property<DateTime?>("IngestedTimestamp");

                    b.Property<int>("IngestedVersion");

                    b.Property<int>("Month");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("RawExifJson");

                    b.Property<int>("Rating");

                    b.Property<DateTime?>("RegroupTimestamp");

                    b.Property<int>("RegroupVersion");

                    b.Property<int>("Rotation");

                    b.Property<int>("Status");

                    b.Property<int>("W");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    // The row has its own Id key plus separate single-column indexes on each
                    // foreign key. Nothing in this model makes a KeywordId and NordetiaImageId
                    // pair unique.
                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("NordetiaImageKeyword");
                });

            // Both foreign keys are nullable, so a Face can exist without a Person or a NordetiaImage.
            // Unlike the relationships below, no delete behavior is recorded for them here.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting a Library deletes its ImageFile rows. The NordetiaImage rows those
                    // files point to stay, because ImageFile is the dependent side of that
                    // relationship.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("LibraryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage deletes its ImageFile rows. With the cascades on
                    // Suggestion and NordetiaImageKeyword, it also removes that image's suggestions and
                    // keyword links.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // For a one-to-one relationship the dependent type is named explicitly in
                    // HasForeignKey, which places the key on Suggestion. Deleting a Face then
                    // deletes its one Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes the Suggestion rows that point at that Person. The
                    // Face rows pointing at the same Person have no delete behavior recorded here.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage also deletes the Suggestion rows that reference it.
                    // This happens independently of whether the suggested Face or Person still
                    // exists.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A join row between NordetiaImage and Keyword. Deleting either side deletes the row.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // On the Keyword side the collection of join rows is named Keywords. The
                    // NordetiaImage side below uses that same name.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("Keywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Keywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
