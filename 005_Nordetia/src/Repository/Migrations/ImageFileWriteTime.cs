/*
 * Adds a required WriteTime timestamp column to the ImageFile table, and removes it again on
 * rollback. EF Core runs Up when migrating forward past this migration and Down when migrating
 * back, so the two must mirror each other for a round trip to leave the schema unchanged.
 * BuildTargetModel does not touch the database. It describes the entities, indexes and
 * relationships as they stand once this migration is applied, and EF Core compares against that
 * description when working out later schema changes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The context type ties this migration to NordetiaDataContext. The id's leading timestamp
    /// decides where it runs relative to the other migrations.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20190601121737_ImageFileWriteTime")]
    public class ImageFileWriteTime : Migration
    {
        /// <summary>
        /// Runs when the database is migrated forward. It changes only ImageFile and leaves every
        /// other table and all existing data as it was.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing ImageFile rows need a value when it is
            // added. The default is year 1, January 1, midnight with Kind Unspecified, which is
            // the same instant as DateTime.MinValue. Rows added before this migration therefore
            // carry that value until something writes a real time, and code reading WriteTime must
            // be prepared to see it.
            migrationBuilder.AddColumn<DateTime>(
                name: "WriteTime",
                table: "ImageFile",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }

        /// <summary>
        /// Runs when migrating back past this migration. It removes exactly the column that Up
        /// created.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored WriteTime value, so migrating forward
            // again restores only the year-1 default.
            migrationBuilder.DropColumn(
                name: "WriteTime",
                table: "ImageFile");
        }

        /// <summary>
        /// This model must agree with the entity classes as they were when this migration was
        /// created. Editing it does not change the database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // This is tooling metadata only and creates no table or column.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // Both strings are required and limited to 255 characters, so a null or longer value
            // is rejected when it is saved through this model.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("ClientSecret")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfig");
                });

            // PersonId and NordetiaImageId are nullable, so a Face can exist without a Person or
            // an image. Xid is nullable as well but has no relationship in this model.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(255);

                    b.Property<int>("Height");

                    b.Property<long?>("PersonId");

                    b.Property<float>("Score");

                    b.Property<int>("Width");

                    b.Property<long?>("Xid");

                    b.Property<long?>("NordetiaImageId");

                    // The property name is looked up at run time rather than written out. The same
                    // lookup id is used on NordetiaImage, so both entities map a column of the
                    // same name.
                    b.Property<int>(global::StringTable.StringTable.GetResourceString(197926));

                    b.Property<int>("X1");

                    b.Property<int>("Y1");

                    b.HasKey("Id");

                    // Description, PersonId and NordetiaImageId are indexed, but none of these
                    // indexes is unique.
                    b.HasIndex("Description");

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Face");
                });

            // This entity must include WriteTime so that the snapshot matches the column added in
            // Up.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("AddedAt");

                    // This is the column created by Up. It is declared as a plain non-nullable
                    // DateTime.
                    b.Property<DateTime>("WriteTime");

                    // DirectoryId is the foreign key to Library, configured in the relationship
                    // block further down.
                    b.Property<long>("DirectoryId");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The pair (DirectoryId, Path) must be unique. For example, the same Path can
                    // appear under two different DirectoryId values but not twice under one.
                    b.HasIndex("DirectoryId", "Path")
                        .IsUnique();

                    b.ToTable("ImageFile");
                });

            // KeywordContent has no length limit and is not required, so null and very long
            // keywords are both allowed by this model.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("KeywordContent");

                    b.HasKey("Id");

                    b.ToTable("Keyword");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    // A Library path may be up to 8192 characters, double the 4096 allowed for an
                    // ImageFile Path.
                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Library");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CustomId")
                        .HasMaxLength(10);

                    b.Property<int>("FaceCount");

                    b.Property<string>("Name")
                        .HasMaxLength(255);

                    // No relationship is configured for PreferredFaceId in this model, so it is
                    // stored as a plain nullable number without a foreign key.
                    b.Property<long?>("PreferredFaceId");

                    b.HasKey("Id");

                    b.ToTable("Person");
                });

            // Only Id, Code and TargetId are non-nullable here. Of those, only the TargetId string
            // is marked required, while the timestamps, DirectoryId and ArgumentsJsonString may be
            // null.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ArgumentsJsonString");

                    b.Property<int>("Code")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("CompleteAt");

                    b.Property<DateTime?>("ExpiryDate");

                    // DirectoryId has no relationship configured in this model, unlike DirectoryId
                    // on ImageFile.
                    b.Property<long?>("DirectoryId");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("UpdatedAt");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJob");
                });

            // Every setting is a non-nullable value type, so each row carries a concrete value for
            // all four.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DefaultMinimumSuggestionScore");

                    b.Property<bool>("DefaultShowSuggestions");

                    b.Property<int>("DefaultSuggestionsLimit");

                    b.Property<bool>("RememberWindowGeometry");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("FaceId");

                    b.Property<long>("PersonId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    // The unique index on FaceId lets each Face have at most one Suggestion, which
                    // matches the one-to-one relationship configured below.
                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex("PersonId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestion");
                });

            // SuggestionsComputedAt and SuggestionsQueuedAt are nullable, so a row can have
            // neither, either, or both set. Latitude and Longitude are also optional.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ClipartRole")
                        .HasMaxLength(255);

                    b.Property<string>("ColorClass")
                        .HasMaxLength(255);

                    b.Property<string>("ColorRole")
                        .HasMaxLength(255);

                    b.Property<string>("Comment")
                        .HasMaxLength(255);

                    b.Property<DateTime>("CreatedAt");

                    // CsScoreHigh is an int while CsScoreLow is a long, so the two columns have
                    // different ranges.
                    b.Property<int>("CsScoreHigh");

                    b.Property<long>("CsScoreLow");

                    b.Property<double?>("Latitude");

                    b.Property<double?>("Longitude");

                    b.Property<int>("Orientation");

                    b.Property<DateTime?>("SuggestionsComputedAt");

                    b.Property<DateTime?>("SuggestionsQueuedAt");

                    b.Property<int>("SuggestionsToShow");

                    b.Property<int>("ThumbnailHeight");

                    // The property name is resolved at run time. It is the only required string on
                    // NordetiaImage.
                    b.Property<string>(global::StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(global::StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>("ThumbnailWidth");

                    b.Property<DateTime?>(global::StringTable.StringTable.GetResourceString(198768));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(198798));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>(global::StringTable.StringTable.GetResourceString(197926));

                    b.HasKey("Id");

                    b.ToTable("NordetiaImage");
                });

            // The link row has its own surrogate Id. Because there is no unique index on
            // (KeywordId, NordetiaImageId), the model allows the same keyword to be linked to an
            // image more than once.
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

            // Neither relationship here sets a delete behavior, so EF Core's default for optional
            // relationships applies instead of cascade.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Faces")
                        .HasForeignKey("PersonId");

                    // NordetiaImageId is nullable here, unlike on ImageFile, so a Face does not
                    // have to belong to an image.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Faces")
                        .HasForeignKey("NordetiaImageId");
                });

            // Both relationships cascade. Deleting a Library removes its ImageFile rows through
            // DirectoryId.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "Library")
                        .WithMany("ImageFiles")
                        .HasForeignKey("DirectoryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a NordetiaImage deletes its ImageFile rows. Through the relations
                    // below, it also deletes its Suggestions and keyword links.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("ImageFiles")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A Suggestion is deleted when its Face, its Person, or its NordetiaImage is deleted,
            // because all three relationships cascade.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // The generic entity name is passed to HasForeignKey because, in a one-to-one
                    // relationship, EF Core must be told which side holds the key. Here it is
                    // Suggestion.FaceId.
                    b.HasOne("Nordetia.Repository.Models.Face", "Face")
                        .WithOne("Suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", "Person")
                        .WithMany("Suggestions")
                        .HasForeignKey("PersonId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("Suggestions")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // NordetiaImageKeyword joins Keyword and NordetiaImage as a many-to-many link.
            // Deleting either side removes its link rows but leaves the other side in place.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keyword")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                        .WithMany("NordetiaImageKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
