/*
 * An Entity Framework Core migration that adds an optional Description text column, at most 255
 * characters, to the Image table, and removes it again when rolled back. Up runs when the
 * migration is applied and Down when it is reverted, and each undoes the other. BuildTargetModel
 * does not touch the database. It describes the whole model as it stands once Up has run: first
 * every entity's properties, keys, indexes and table, then, in a second pass, the relationships
 * between those entities. Entity types are named by full type-name strings rather than CLR types.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// EF Core finds this migration through these attributes. The context type ties it to
    /// NordetiaDataContext's migration history, and the id string sets where it falls in the migration
    /// order.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20190801175548_ImageDescription")]
    public class ImageDescription : Migration
    {
        /// <summary>
        /// Because the column is nullable, rows already in Image get NULL and no default value is
        /// needed. The 255 limit must match the Description property declared in BuildTargetModel,
        /// or the next generated migration would try to alter the column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table is "Image" because the NordetiaImage entity maps to that table name further
            // down, not to a table named after the class.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "Image",
                maxLength: 255,
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by removing the same column, so any descriptions saved since Up ran are
        /// lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match Up exactly, or the drop would fail or hit a different
            // column.
            migrationBuilder.DropColumn(
                name: "Description",
                table: "Image");
        }

        /// <summary>
        /// Records the full model after this migration, not just the change. Every type is named by
        /// string, so the description does not depend on how the model classes look later.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // A metadata annotation only; it adds no table or column.
            modelBuilder
                .HasAnnotation("ProductVersion", "5.0.5");

            // Both credential columns are required and capped at 255 characters, so inserting a
            // null or a longer value is refused by the mapping.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign the key on insert; the same
                    // pattern gives each entity below its Id.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Password")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // PersonId and PhotoId are nullable, so a face can be stored before it is tied to a
            // person or an image. Those links are configured in the second pass further down.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("MsProcessingId")
                        .HasMaxLength(255);

                    b.Property<int>("Origin");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Quality");

                    b.Property<int>(StringTable.StringTable.GetResourceString(197884));

                    b.Property<long?>(StringTable.StringTable.GetResourceString(197900));

                    b.Property<long?>("PhotoId");

                    b.Property<int>("Width");

                    b.Property<int>("X");

                    b.Property<int>("Y");

                    b.HasKey("Id");

                    // Indexes the processing id for lookups; the PersonId and PhotoId indexes
                    // below back the foreign keys set up later.
                    b.HasIndex("MsProcessingId");

                    b.HasIndex("PersonId");

                    b.HasIndex("PhotoId");

                    b.ToTable("Face");
                });

            // Path allows up to 4096 characters and is required, and the composite unique index
            // further down limits how paths may repeat.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197940));

                    b.Property<DateTime>("ModifiedDate");

                    b.Property<long>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("PhotoId");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId");

                    // This index spans Path and the column that the second pass uses as the
                    // foreign key to Library. The same Path may appear in two rows only when that
                    // other value differs. For example, two files with one Path under one Library
                    // are rejected, while the same Path under two Libraries is allowed.
                    b.HasIndex(StringTable.StringTable.GetResourceString(194510), "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            // Value has no length limit and is not required, so it maps to a nullable, unbounded
            // string column.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            // Library paths are required and may be up to 8192 characters, twice the limit on
            // ImageFile paths.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            // Gender is capped at 10 characters. The second pass links Person to many Faces and
            // many Suggestions.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<string>("Gender")
                        .HasMaxLength(10);

                    b.Property<int>("NotInteresting");

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .HasMaxLength(255);

                    b.Property<long?>(StringTable.StringTable.GetResourceString(197900));

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // The three date columns are nullable, so a job that has not started, finished or been
            // scheduled for retry keeps NULL there.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Action");

                    b.Property<int>("Attempts")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("DateFinished");

                    b.Property<DateTime?>("DateStarted");

                    // A nullable long with no relationship configured in the second pass, so the
                    // database enforces no foreign key on it.
                    b.Property<long?>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("RetryAfter");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            // Settings holds only scalar columns plus its Id and takes part in no relationship.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FaceRecognitionProvider");

                    b.Property<bool>("IsArcFaceEnabled");

                    b.Property<int>("ResizeMethod");

                    b.Property<bool>("ShouldAnalyzeNewImages");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // Suggestion links a face, a person and an image. All three keys are non-nullable, so
            // each suggestion must reference all of them.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("PhotoId");

                    b.HasKey("Id");

                    // The unique index on FaceId allows at most one suggestion per face, matching
                    // the one-to-one relationship in the second pass.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("PhotoId");

                    b.ToTable("Suggestion");
                });

            // NordetiaImage maps to the "Image" table, which is the table Up and Down change.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AppearanceTagDetailsRaw")
                        .HasMaxLength(255);

                    b.Property<string>("AppearanceTagsRaw")
                        .HasMaxLength(255);

                    b.Property<string>("CategoryDetailsRaw")
                        .HasMaxLength(255);

                    b.Property<string>("CategoryDetailsRaw255")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedDate");

                    // This entry has to agree with what Up creates: a string, 255 characters, with
                    // no IsRequired, so it stays nullable.
                    b.Property<string>("Description")
                        .HasMaxLength(255);

                    b.Property<int>(StringTable.StringTable.GetResourceString(198484));

                    b.Property<long>(StringTable.StringTable.GetResourceString(198518));

                    // HasColumnName stores this property under a column name different from the
                    // property name. Raw SQL against the table must use the column name.
                    b.Property<double?>("DetectedFacesRaw")
                        .HasColumnName(StringTable.StringTable.GetResourceString(198538));

                    b.Property<double?>("DetectedFacesRaw255")
                        .HasColumnName(StringTable.StringTable.GetResourceString(198584));

                    b.Property<int>("Origin");

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198630));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(195008));

                    b.Property<int>("ProcessingState");

                    b.Property<int>("ScanResult");

                    // Required and capped at 255, so a null or longer value is refused by the
                    // mapping.
                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198746));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198768));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198798));

                    b.Property<int>(StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>("Width");

                    b.HasKey("Id");

                    b.ToTable("Image");
                });

            // The link row has its own Id key instead of a composite key of KeywordId and PhotoId.
            // Its two indexes are not unique, so the same keyword–image pair can be stored twice.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("PhotoId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("PhotoId");

                    b.ToTable("ImageKeyword");
                });

            // Relationships are set in a second pass, after every entity type above is declared.
            // No OnDelete is given for these two links, unlike the ones below, and both foreign
            // keys are nullable, so the relationships are optional.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Faces")
                        .HasForeignKey("PhotoId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Cascade: deleting a Library deletes the ImageFile rows that point to it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                        .OnDelete(DeleteBehavior.Cascade);

                    // Cascade: deleting an Image deletes its ImageFile rows too, so a file row
                    // never outlives either parent.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("ImageFiles")
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // With WithOne, the dependent type must be named in HasForeignKey, because
                    // either side could hold the key. Here Suggestion holds FaceId, and deleting a
                    // Face deletes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a Person deletes every suggestion that names that person.
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting an Image deletes its suggestions as well.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("Suggestions")
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting either a Keyword or an Image removes the matching link rows, leaving no
            // link that points to a missing row.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("ImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Image")
                        .WithMany("ImageKeywords")
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
