/*
 * Adds a unique database index on the Descriptor column of the Faces table, and removes it again
 * when the migration is rolled back. Up and Down must name the same index on the same table, or
 * the rollback would fail to find what Up created. BuildTargetModel records the full entity model
 * as it stands once this migration is applied, and EF Core compares the next model change against
 * it. That snapshot first declares each entity's columns, keys and indexes, then reopens four
 * entities to attach their foreign-key relationships and delete rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;
using System;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to NordetiaDataContext, and the Migration
    /// attribute supplies the id that EF Core sorts migrations by and writes to its history table
    /// once Up succeeds.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181105184611_FacesIndex")]
    public class FacesIndex : Migration
    {
        /// <summary>
        /// Creating a unique index fails if Faces already holds two rows with the same Descriptor
        /// value, so duplicate rows must be removed before this migration is applied. Afterwards,
        /// any insert or update that repeats an existing Descriptor is rejected by the database.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_Suggestion_Type",
                table: "Faces",
                column: "Descriptor",
                unique: true);
        }

        /// <summary>
        /// Down looks the index up only by name and table, so its name must stay identical to the
        /// one passed to CreateIndex in Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Suggestion_Type",
                table: "Faces");
        }

        /// <summary>
        /// The snapshot says what the schema looks like after this migration and does not change
        /// the database. EF Core reads it when it works out the difference for the next migration
        /// it generates.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core tooling version that produced this snapshot.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // Both string columns are required and capped at 255 characters. The table name
            // contains hyphens, so SQL that names it directly must quote it.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BaseUrl")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ar-api-configs");
                });

            // Face has three nullable long keys: person_id, profile_face_id and
            // ou_intPersonCountGuassId. A face row can therefore exist without being linked to a
            // person or an image.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Descriptor")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("person_id");

                    b.Property<float>("ScaleFactor");

                    b.Property<int>("Width");

                    b.Property<long?>("profile_face_id");

                    b.Property<long?>("ou_intPersonCountGuassId");

                    b.Property<int>("rec_id");

                    b.Property<int>("x");

                    b.Property<int>("y");

                    b.HasKey("Id");

                    // This matches the index that Up creates, so the snapshot and the database
                    // agree after this migration runs.
                    b.HasIndex("Descriptor")
                        .IsUnique();

                    b.HasIndex("person_id");

                    b.HasIndex("ou_intPersonCountGuassId");

                    b.ToTable("Faces");
                });

            // The unique composite index allows the same Path in different libraries but only once
            // per DigitalMediaId. For example, library 1 and library 2 may each hold the path
            // a/b.jpg, but library 1 cannot hold it twice.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("DateModified");

                    b.Property<long>("DigitalMediaId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    // This key is a non-nullable long, unlike the one on Face, so every image file
                    // row must point to an image row.
                    b.Property<long>("ou_intPersonCountGuassId");

                    b.HasKey("Id");

                    b.HasIndex("ou_intPersonCountGuassId");

                    b.HasIndex("DigitalMediaId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Description");

                    b.HasKey("Id");

                    b.ToTable("Keywords");
                });

            // Library paths are required and may be up to 8192 characters, twice the 4096 allowed
            // for an ImageFile path.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Libraries");
                });

            // profile_face_id is a nullable long with no relationship configured in this snapshot,
            // so the database does not check it against Faces.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<string>("Emails");

                    b.Property<int>("face_count");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    b.Property<long?>("profile_face_id");

                    b.HasKey("Id");

                    b.ToTable("People");
                });

            // The nullable start, finish and last-run times let a job row exist before it has ever
            // run.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Details");

                    b.Property<int>("Exceptions")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("FinishTime");

                    b.Property<DateTime?>("LastRunTime");

                    b.Property<long?>("DigitalMediaId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("StartTime");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("AutoStart");

                    b.Property<int>("CheckForUpdates");

                    b.Property<bool>("SkipVersion");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // The unique index on face_id allows at most one Suggestion per Face, which backs the
            // one-to-one mapping configured further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreateDate");

                    b.Property<long>("face_id");

                    b.Property<long>("person_id");

                    b.Property<long>("ou_intPersonCountGuassId");

                    b.HasKey("Id");

                    b.HasIndex("face_id")
                        .IsUnique();

                    b.HasIndex("person_id");

                    b.HasIndex("ou_intPersonCountGuassId");

                    b.ToTable("Suggestions");
                });

            // Only Name is required here. The resolution columns and the taken and published dates
            // are nullable, so images without that metadata can still be stored.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("album")
                        .HasMaxLength(255);

                    b.Property<string>("copyright")
                        .HasMaxLength(255);

                    b.Property<string>("credit")
                        .HasMaxLength(255);

                    b.Property<string>("description")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreateDate");

                    b.Property<int>("image_height");

                    b.Property<long>("image_no");

                    b.Property<double?>("image_source_x_res");

                    b.Property<double?>("image_source_y_res");

                    b.Property<int>("Height");

                    b.Property<DateTime?>("image_taken");

                    b.Property<int>("image_type");

                    b.Property<int>("image_width");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("other_metadata");

                    b.Property<int>("photographer_id");

                    b.Property<DateTime?>("published_startofdate");

                    b.Property<int>("rec_status");

                    b.Property<int>("sequence");

                    b.Property<int>("source_type");

                    b.Property<int>("rec_id");

                    b.HasKey("Id");

                    b.ToTable("NordetiaImages");
                });

            // Each row links one Keyword to one NordetiaImage, so many keywords can attach to many
            // images through this table.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("keyword_id");

                    b.Property<long>("ou_intPersonCountGuassId");

                    b.HasKey("Id");

                    b.HasIndex("keyword_id");

                    b.HasIndex("ou_intPersonCountGuassId");

                    b.ToTable("NordetiaImageKeywords");
                });

            // Relationship blocks reopen entities that are already declared above, adding foreign
            // keys and navigation names to the existing columns.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // The key is nullable and no OnDelete is given, so EF Core's default for
                    // optional relationships applies: deleting a Person does not cascade-delete
                    // its Faces in the database.
                    b.HasOne("Nordetia.Repository.Models.Person", "People")
                        .WithMany("Faces")
                        .HasForeignKey("person_id");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImages")
                        .WithMany("Faces")
                        .HasForeignKey("ou_intPersonCountGuassId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Cascade delete means that removing a Library also deletes every ImageFile
                    // whose DigitalMediaId points to it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Libraries")
                        .WithMany("ImageFiles")
                        .HasForeignKey("DigitalMediaId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage likewise deletes its ImageFile rows.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImages")
                        .WithMany("ImageFiles")
                        .HasForeignKey("ou_intPersonCountGuassId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // In a one-to-one mapping either side could hold the key, so the dependent
                    // type is named explicitly to put face_id on Suggestion. With cascade delete,
                    // removing a Face removes its Suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Faces")
                        .WithOne("Suggestions")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "face_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes all Suggestions that reference it.
                    b.HasOne("Nordetia.Repository.Models.Person", "People")
                        .WithMany("Suggestions")
                        .HasForeignKey("person_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage deletes its Suggestions as well, while the image's
                    // Faces are left in place.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImages")
                        .WithMany("Suggestions")
                        .HasForeignKey("ou_intPersonCountGuassId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Removing a Keyword deletes its link rows, so no link row is left pointing at
                    // a keyword that no longer exists.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keywords")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("keyword_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Removing a NordetiaImage deletes its link rows in the same way, while the
                    // Keyword rows themselves are kept.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImages")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("ou_intPersonCountGuassId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
