/*
 * Adds a nullable float Quality column to the Faces table and records the whole entity model as it
 * stands once that column exists. The migrations tool runs Up to apply the change and Down to
 * reverse it. BuildTargetModel does not touch the database; it rebuilds the model snapshot that
 * the tool compares against when it works out later schema changes. Inside it, every entity is
 * declared first with its columns, key, indexes and table. A second pass then wires the
 * relationships, so both ends of each link already exist when it is set.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to NordetiaDataContext, so the migrations tool
    /// applies it only to that context. The Migration id orders it after earlier migrations: the
    /// tool sorts by the timestamp prefix of the id, not by class name.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20200827121356_FaceQuality")]
    public class FaceQuality : Migration
    {
        /// <summary>
        /// Because nullable is true, rows already in Faces need no default value: each existing
        /// face gets NULL for Quality. This matches the float? Quality property declared for Face
        /// in the snapshot below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<float>(
                name: "Quality",
                table: "Faces",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping Quality from Faces, so any quality values written since Up ran
        /// are lost with the column.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Quality",
                table: "Faces");
        }

        /// <summary>
        /// Entities and relationships are named by string rather than by CLR type, so this snapshot
        /// keeps describing the schema at this migration even after the model classes change.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // This annotation only records which EF Core tooling built the snapshot; it adds
            // nothing to the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.8");

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign Id on insert. A new entity is
                    // saved with the default Id of 0, and the generated value is read back after
                    // SaveChanges.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // IsRequired makes Host a NOT NULL column; HasMaxLength(255) caps its length
                    // in the model, and Logon below follows the same rules.
                    b.Property<string>("Host")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("Logon")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("Id");

                    b.ToTable("ArApiConfigs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    b.Property<string>("CroppedImagePath")
                        .HasMaxLength(255);

                    b.Property<int>("CroppedImageSize");

                    // This long? is the optional foreign key to Person that the relationship pass
                    // below sets up. Being nullable, it lets a face exist with no person assigned.
                    b.Property<long?>(StringTable.StringTable.GetResourceString(194318));

                    // Quality is float? so it matches the nullable column Up adds; the float
                    // property declared after it is not nullable.
                    b.Property<float?>("Quality");

                    b.Property<float>(StringTable.StringTable.GetResourceString(197864));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197884));

                    // No relationship in this model uses PreferredImageId, so it is an ordinary
                    // nullable column with no foreign-key constraint behind it.
                    b.Property<long?>("PreferredImageId");

                    b.Property<long?>("NordetiaImageId");

                    b.Property<int>(StringTable.StringTable.GetResourceString(197926));

                    b.Property<int>(StringTable.StringTable.GetResourceString(33492));

                    b.Property<int>(StringTable.StringTable.GetResourceString(33498));

                    b.HasKey("Id");

                    // This index on CroppedImagePath is not unique, so several faces may share the
                    // same path.
                    b.HasIndex("CroppedImagePath");

                    b.HasIndex(StringTable.StringTable.GetResourceString(194318));

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Faces");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<int>(StringTable.StringTable.GetResourceString(195636));

                    b.Property<bool>(StringTable.StringTable.GetResourceString(199382));

                    // ParentId takes part in no relationship here, so it stays a plain nullable
                    // column. Its store type is pinned to INTEGER instead of being left to the
                    // provider's default mapping.
                    b.Property<int?>("ParentId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(StringTable.StringTable.GetResourceString(195636));

                    b.ToTable("FileTypeRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197940));

                    b.Property<DateTime>("FileLastWriteTime");

                    b.Property<long>(StringTable.StringTable.GetResourceString(194510));

                    // Required and capped at 255 characters. The longer required string after it,
                    // capped at 4096, is half of the unique index declared below.
                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("NordetiaImageId");

                    // The pair made of the library foreign key and the 4096-character string must
                    // be unique. A second ImageFile with the same library and the same string is
                    // rejected by the database, while the same string under a different library is
                    // accepted.
                    b.HasIndex(StringTable.StringTable.GetResourceString(194510), StringTable.StringTable.GetResourceString(138242))
                        .IsUnique();

                    b.ToTable("ImageFiles");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    // Tag has no length cap and no IsRequired, so a keyword row may hold NULL or
                    // any length of text here.
                    b.Property<string>("Tag");

                    b.HasKey("Id");

                    b.ToTable("Keywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    // The same required string property as on ImageFile, but capped here at 8192
                    // characters instead of 4096.
                    b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("Id");

                    b.ToTable("Libraries");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>(StringTable.StringTable.GetResourceString(199382));

                    // This nullable long is the foreign key to Library set up in the relationship
                    // pass. A folder may exist with no library, yet once linked it is removed when
                    // its library is deleted.
                    b.Property<long?>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .HasMaxLength(260);

                    // ScanDepth is a nullable int that the relationship pass uses as a foreign key
                    // back to LibraryFolder's own Id. The index on it below is declared alongside
                    // that link.
                    b.Property<int?>("ScanDepth");

                    b.Property<bool>(StringTable.StringTable.GetResourceString(199432));

                    b.HasKey("Id");

                    b.HasIndex(StringTable.StringTable.GetResourceString(194510));

                    b.HasIndex("ScanDepth");

                    b.ToTable("LibraryFolders");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AbsolutePath");

                    // These int? properties carry an explicit INTEGER store type, like ParentId,
                    // and none of them takes part in a relationship.
                    b.Property<int?>(StringTable.StringTable.GetResourceString(199450))
                        .HasColumnType("INTEGER");

                    // This non-nullable int is the foreign key to LibraryFolder. Every rule must
                    // therefore belong to a folder, and the rule is removed together with that
                    // folder.
                    b.Property<int>(StringTable.StringTable.GetResourceString(195636));

                    b.Property<string>(StringTable.StringTable.GetResourceString(199466));

                    b.Property<int?>(StringTable.StringTable.GetResourceString(199484))
                        .HasColumnType("INTEGER");

                    b.Property<int>(StringTable.StringTable.GetResourceString(199510));

                    b.Property<int?>("ParentId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>(StringTable.StringTable.GetResourceString(199542))
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(StringTable.StringTable.GetResourceString(195636));

                    b.ToTable("NamePatternRule");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    // Gender is optional and capped at 10 characters.
                    b.Property<string>("Gender")
                        .HasMaxLength(10);

                    // This non-nullable int is stored on every person, and a new row gets 0 unless
                    // a value is set.
                    b.Property<int>("GlobalPointsRequestedToCreate");

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .HasMaxLength(255);

                    // As on Face, PreferredImageId links to nothing in this model; it is a free
                    // nullable column.
                    b.Property<long?>("PreferredImageId");

                    b.HasKey("Id");

                    b.ToTable("People");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Data");

                    b.Property<int>("DataKind")
                        .HasMaxLength(100);

                    // ExecutedAt, FailedAt and RequestedAt are nullable, so a job row may hold
                    // NULL in any of them until the code that handles jobs fills them in.
                    b.Property<DateTime?>("ExecutedAt");

                    b.Property<DateTime?>("FailedAt");

                    // ScheduledJob has no relationships configured, so this nullable long is a
                    // plain column without a foreign-key constraint.
                    b.Property<long?>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("RequestedAt");

                    b.HasKey("Id");

                    b.ToTable("ScheduledJobs");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>(StringTable.StringTable.GetResourceString(194966));

                    b.Property<string>(StringTable.StringTable.GetResourceString(195844));

                    // The Settings row mixes bool? columns, which may hold NULL, with plain bool
                    // columns, which always hold true or false. A new object leaves the plain
                    // bools false and the nullable ones NULL unless they are set.
                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195236));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195278));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195316));

                    b.Property<bool>(StringTable.StringTable.GetResourceString(198244));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195360));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195392));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195436));

                    b.Property<bool>(StringTable.StringTable.GetResourceString(195116));

                    b.Property<bool?>(StringTable.StringTable.GetResourceString(195902));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198286));

                    b.Property<int?>(StringTable.StringTable.GetResourceString(195162));

                    b.Property<bool>(StringTable.StringTable.GetResourceString(198324));

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    // FaceId is paired with the unique index and the WithOne link below, so a face
                    // can have at most one Suggestion.
                    b.Property<long>("FaceId");

                    b.Property<long>(StringTable.StringTable.GetResourceString(194318));

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("FaceId")
                        .IsUnique();

                    b.HasIndex(StringTable.StringTable.GetResourceString(194318));

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("Suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>(StringTable.StringTable.GetResourceString(198370))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198396))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198428))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198454))
                        .HasMaxLength(255);

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    b.Property<string>("AbsolutePath")
                        .HasMaxLength(2000);

                    b.Property<int>(StringTable.StringTable.GetResourceString(198484));

                    b.Property<long>(StringTable.StringTable.GetResourceString(198518));

                    // HasColumnName maps this property to a column with a different name. LINQ
                    // queries use the property name, while the generated SQL uses the column name.
                    // The next property is mapped the same way.
                    b.Property<double?>(StringTable.StringTable.GetResourceString(198888))
                        .HasColumnName(StringTable.StringTable.GetResourceString(198538));

                    b.Property<double?>(StringTable.StringTable.GetResourceString(198920))
                        .HasColumnName(StringTable.StringTable.GetResourceString(198584));

                    b.Property<int>("CroppedImageSize");

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198630));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(195008));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198652));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198690));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198746));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198768));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198798));

                    // Capped at 512 characters and optional, unlike the required 255-character
                    // string further down.
                    b.Property<string>(StringTable.StringTable.GetResourceString(195888))
                        .HasMaxLength(512);

                    b.Property<int>(StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197926));

                    b.HasKey("Id");

                    b.ToTable("Images");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // The join row has its own surrogate Id. Its keyword and image foreign keys
                    // are indexed separately, and neither index is unique.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("KeywordId");

                    b.Property<long>("NordetiaImageId");

                    b.HasKey("Id");

                    b.HasIndex("KeywordId");

                    b.HasIndex("NordetiaImageId");

                    b.ToTable("ImageKeywords");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    // The key is the string Key, capped at 100 characters, instead of a numeric
                    // Id. Value, which is also optional, may hold up to 1024 characters.
                    b.Property<string>("Key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("Kind");

                    b.Property<string>("Value")
                        .HasMaxLength(1024);

                    b.HasKey("Key");

                    b.ToTable("UpgradeSettings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // The Person link is optional because the foreign key on Face is a long?. With
                    // no OnDelete given, EF Core uses its default for optional relationships,
                    // ClientSetNull: when a person is deleted, the faces tracked by the context
                    // have the key set to NULL.
                    b.HasOne("Nordetia.Repository.Models.Person", "People")
                        .WithMany(StringTable.StringTable.GetResourceString(198814))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194318));

                    // The image link is optional in the same way, because NordetiaImageId on Face is
                    // nullable.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Images")
                        .WithMany(StringTable.StringTable.GetResourceString(198814))
                        .HasForeignKey("NordetiaImageId");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Cascade means that deleting a LibraryFolder also deletes every FileTypeRule
                    // whose foreign key points at it.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", StringTable.StringTable.GetResourceString(199566))
                        .WithMany("FileTypeRules")
                        .HasForeignKey(StringTable.StringTable.GetResourceString(195636))
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Deleting a Library deletes its ImageFile rows, and deleting an image deletes
                    // them as well. Either parent is enough to remove a file row.
                    b.HasOne("Nordetia.Repository.Models.Library", "Libraries")
                        .WithMany(StringTable.StringTable.GetResourceString(198828))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Images")
                        .WithMany(StringTable.StringTable.GetResourceString(198828))
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    // Two links fill a collection named EnabledFolders: one from Library and one
                    // from LibraryFolder itself. Both cascade, so deleting a folder also deletes
                    // every folder whose ScanDepth key points at it.
                    b.HasOne("Nordetia.Repository.Models.Library", "Libraries")
                        .WithMany("EnabledFolders")
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "ScanDepth1")
                        .WithMany("EnabledFolders")
                        .HasForeignKey("ScanDepth")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Same shape as the FileTypeRule link: NamePatternRule rows are removed along
                    // with the LibraryFolder they belong to, through the NamePatters collection.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", StringTable.StringTable.GetResourceString(199566))
                        .WithMany("NamePatters")
                        .HasForeignKey(StringTable.StringTable.GetResourceString(195636))
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // A one-to-one link keyed by FaceId on Suggestion. Deleting a face cascades to
                    // its single suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "Faces")
                        .WithOne("Suggestions")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "FaceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Suggestions hold non-nullable keys to both Person and NordetiaImage, and
                    // deleting either one deletes the suggestion. Faces, by contrast, keep their
                    // Person link under the optional default behaviour.
                    b.HasOne("Nordetia.Repository.Models.Person", "People")
                        .WithMany(StringTable.StringTable.GetResourceString(27744))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194318))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Images")
                        .WithMany(StringTable.StringTable.GetResourceString(27744))
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // The join row cascades from both ends: removing either a Keyword or an image
                    // deletes the matching ImageKeywords rows. The other side of the link is left
                    // untouched.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "Keywords")
                        .WithMany("PersonKeywords")
                        .HasForeignKey("KeywordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "Images")
                        .WithMany("PersonKeywords")
                        .HasForeignKey("NordetiaImageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
