/*
 * Defines an Entity Framework Core migration that adds a non-nullable boolean column, defaulting
 * to false, to one table, and drops it again on rollback. Every column, table, index and
 * annotation name is fetched from StringTable.StringTable.GetResourceString by integer key rather
 * than written inline. EF Core calls Up when applying the migration and Down when reverting it.
 * BuildTargetModel is separate and describes the whole model as it stands after this migration:
 * first each entity's properties, key, indexes and table, then the relationships between them. The
 * column key and table key used by Up and Down reappear as a bool property of Face and as Face's
 * table, which keeps the schema change and the target model in step.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Ties this migration to NordetiaDataContext, so the EF Core tools and migrator only apply it
    /// for that context. The Migration attribute's ID is what EF Core sorts migrations by and
    /// records in its history table, so changing it would make an already-migrated database treat
    /// this as a new, unapplied migration.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20211022200327_SavedForLater")]
    public class SavedForLater : Migration
    {
        /// <summary>
        /// NoInlining stops the JIT from inlining this method into its caller. It changes nothing
        /// about the schema operations the method records.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with defaultValue false, so rows already in the table receive false
            // when the column is added. For example, a table holding three rows ends up with the
            // new column set to false in all three. Many providers reject adding a NOT NULL column
            // with no default to a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: StringTable.StringTable.GetResourceString(196278),
                table: StringTable.StringTable.GetResourceString(59286),
                nullable: false,
                defaultValue: false);
        }
        /// <summary>
        /// Reverses Up. EF Core runs it when the database is migrated back to a point before this
        /// migration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the same column from the same table, using the same two keys that Up used, so
            // Up followed by Down restores the earlier shape. Values stored in the column are
            // lost, and running Up again resets every row to false.
            migrationBuilder.DropColumn(
                name: StringTable.StringTable.GetResourceString(196278),
                table: StringTable.StringTable.GetResourceString(59286));
        }
        /// <summary>
        /// Records the complete model as of this migration, not just the change. EF Core exposes it
        /// as the migration's target model. Entity types are named by full type-name strings rather
        /// than typeof, so this description does not bind to the current model classes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            #pragma warning disable 612, 618
            #pragma warning restore 612, 618
            // Model-wide annotation. It attaches a looked-up name and value pair to the model as a
            // whole rather than to any entity.
            modelBuilder.HasAnnotation(StringTable.StringTable.GetResourceString(194836), StringTable.StringTable.GetResourceString(195190));
            // First pass: one block per entity declaring only its properties, key, indexes and
            // table. Relationships come later, in a second set of blocks for the same entity
            // names. Key 197156 names the primary key in every entity except UpgradeSetting.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", a => {
                // ValueGeneratedOnAdd lets the database supply the key on insert, so new rows are
                // saved without a key value.
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                // IsRequired makes the column NOT NULL and HasMaxLength caps it at 255 characters.
                // The next property has the same limits.
                a.Property<string>(StringTable.StringTable.GetResourceString(197794)).IsRequired().HasMaxLength(255);
                a.Property<string>(StringTable.StringTable.GetResourceString(197810)).IsRequired().HasMaxLength(255);
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194072));
            });
            // Face is the entity whose table and bool property Up and Down alter. Its nullable
            // long properties under 194318 and 194378 act as foreign keys in the relationship
            // section below.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));
                a.Property<bool>(StringTable.StringTable.GetResourceString(6816));
                a.Property<string>(StringTable.StringTable.GetResourceString(194942)).HasMaxLength(255);
                a.Property<int>(StringTable.StringTable.GetResourceString(197848));
                // Nullable, so a Face row may exist with no Person linked. The relationship block
                // further down uses this property as the foreign key to Person.
                a.Property<long?>(StringTable.StringTable.GetResourceString(194318));
                a.Property<float?>(StringTable.StringTable.GetResourceString(195960));
                a.Property<float>(StringTable.StringTable.GetResourceString(197864));
                // The bool property named by the same key Up passes to AddColumn. Non-nullable
                // here, matching nullable: false in Up.
                a.Property<bool>(StringTable.StringTable.GetResourceString(196278));
                a.Property<int>(StringTable.StringTable.GetResourceString(197884));
                a.Property<long?>(StringTable.StringTable.GetResourceString(197900));
                a.Property<long?>(StringTable.StringTable.GetResourceString(194378));
                a.Property<int>(StringTable.StringTable.GetResourceString(197926));
                a.Property<int>(StringTable.StringTable.GetResourceString(33492));
                a.Property<int>(StringTable.StringTable.GetResourceString(33498));
                // The primary key comes first. The three indexes that follow are each on a single
                // column and are not unique.
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(194942));
                a.HasIndex(StringTable.StringTable.GetResourceString(194318));
                a.HasIndex(StringTable.StringTable.GetResourceString(194378));
                a.ToTable(StringTable.StringTable.GetResourceString(59286));
            });
            // FileTypeRule uses an int key, unlike the long keys of most other entities.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", a => {
                a.Property<int>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<int>(StringTable.StringTable.GetResourceString(38578));
                a.Property<int>(StringTable.StringTable.GetResourceString(195636));
                a.Property<bool>(StringTable.StringTable.GetResourceString(199382));
                // HasColumnType overrides the provider's default store type for this int?
                // property. The same type key, 196834, is reused for the int? columns of
                // NamePatternRule.
                a.Property<int?>(StringTable.StringTable.GetResourceString(199406)).HasColumnType(StringTable.StringTable.GetResourceString(196834));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(195636));
                a.ToTable(StringTable.StringTable.GetResourceString(195522));
            });
            // ImageFile links a Library and a NordetiaImage through non-nullable long foreign keys
            // 194510 and 194378. Both are required, so every row must reference one of each.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197940));
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(195046));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(38634));
                a.Property<long>(StringTable.StringTable.GetResourceString(194510));
                a.Property<string>(StringTable.StringTable.GetResourceString(10644)).IsRequired().HasMaxLength(255);
                // Limited to 4096 characters, longer than the 255 used for most other strings
                // here.
                a.Property<string>(StringTable.StringTable.GetResourceString(138242)).IsRequired().HasMaxLength(4096);
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(196080));
                a.Property<long>(StringTable.StringTable.GetResourceString(194378));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(194378));
                // Composite unique index, so the pair of 194510 and 138242 must be unique. For
                // example, rows (1, "x") and (2, "x") can coexist, but a second (1, "x") is
                // rejected by the database.
                a.HasIndex(StringTable.StringTable.GetResourceString(194510), StringTable.StringTable.GetResourceString(138242)).IsUnique();
                a.ToTable(StringTable.StringTable.GetResourceString(194202));
            });
            // Keyword holds a date and one string. The string has no IsRequired or max length, so
            // it maps to a nullable column of the provider's default text size.
            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));
                a.Property<string>(StringTable.StringTable.GetResourceString(45534));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194098));
            });
            // Library has the longest string limit in the model, 8192 characters, on a required
            // property.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));
                a.Property<bool>(StringTable.StringTable.GetResourceString(196138));
                a.Property<string>(StringTable.StringTable.GetResourceString(138242)).IsRequired().HasMaxLength(8192);
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194116));
            });
            // LibraryFolder has two optional parents: a Library through long? 194510 and another
            // LibraryFolder through int? 195766. Together they form a folder tree.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", a => {
                a.Property<int>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<bool>(StringTable.StringTable.GetResourceString(199382));
                a.Property<long?>(StringTable.StringTable.GetResourceString(194510));
                // Limited to 260 characters and not required, so the column accepts null.
                a.Property<string>(StringTable.StringTable.GetResourceString(10644)).HasMaxLength(260);
                a.Property<int?>(StringTable.StringTable.GetResourceString(195766));
                a.Property<bool>(StringTable.StringTable.GetResourceString(199432));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(194510));
                a.HasIndex(StringTable.StringTable.GetResourceString(195766));
                a.ToTable(StringTable.StringTable.GetResourceString(195492));
            });
            // NamePatternRule keeps four int? properties with the shared column type from key
            // 196834. The non-nullable int 195636 is its folder foreign key.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", a => {
                a.Property<int>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<string>(StringTable.StringTable.GetResourceString(195090));
                a.Property<int?>(StringTable.StringTable.GetResourceString(199450)).HasColumnType(StringTable.StringTable.GetResourceString(196834));
                a.Property<int>(StringTable.StringTable.GetResourceString(195636));
                a.Property<string>(StringTable.StringTable.GetResourceString(199466));
                a.Property<int?>(StringTable.StringTable.GetResourceString(199484)).HasColumnType(StringTable.StringTable.GetResourceString(196834));
                a.Property<int>(StringTable.StringTable.GetResourceString(199510));
                a.Property<int?>(StringTable.StringTable.GetResourceString(199406)).HasColumnType(StringTable.StringTable.GetResourceString(196834));
                a.Property<int?>(StringTable.StringTable.GetResourceString(199542)).HasColumnType(StringTable.StringTable.GetResourceString(196834));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(195636));
                a.ToTable(StringTable.StringTable.GetResourceString(195550));
            });
            // Person stores a short string capped at 10 characters and a longer one capped at 255.
            modelBuilder.Entity("Nordetia.Repository.Models.Person", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));
                // At most 10 characters. Longer values are rejected or truncated, depending on the
                // provider.
                a.Property<string>(StringTable.StringTable.GetResourceString(198006)).HasMaxLength(10);
                a.Property<int>(StringTable.StringTable.GetResourceString(198044));
                a.Property<string>(StringTable.StringTable.GetResourceString(10644)).HasMaxLength(255);
                a.Property<long?>(StringTable.StringTable.GetResourceString(197900));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(173698));
            });
            // ScheduledEvent has an int key, a non-nullable DateTime and two nullable DateTime
            // properties. The nullable ones may be left unset on insert.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", a => {
                a.Property<int>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<bool>(StringTable.StringTable.GetResourceString(199808));
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));
                a.Property<string>(StringTable.StringTable.GetResourceString(199824));
                a.Property<int>(StringTable.StringTable.GetResourceString(199846));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(199868));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(199910));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(196048));
            });
            // ScheduledJob has a nullable long 194510 but, unlike ImageFile and LibraryFolder,
            // declares no relationship on it in this model.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<string>(StringTable.StringTable.GetResourceString(198088));
                a.Property<int>(StringTable.StringTable.GetResourceString(198106)).HasMaxLength(100);
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(198124));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(198162));
                a.Property<long?>(StringTable.StringTable.GetResourceString(194510));
                // Required and capped at 255 characters, like the same-keyed property in
                // ImageFile.
                a.Property<string>(StringTable.StringTable.GetResourceString(10644)).IsRequired().HasMaxLength(255);
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(198192));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194134));
            });
            // Settings mixes bool and bool? properties. The bool? ones become nullable columns
            // that can hold no value; the bool ones become NOT NULL columns.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<int>(StringTable.StringTable.GetResourceString(194966));
                a.Property<string>(StringTable.StringTable.GetResourceString(195844));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195236));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195278));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195316));
                a.Property<bool>(StringTable.StringTable.GetResourceString(198244));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195360));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195392));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195436));
                a.Property<bool>(StringTable.StringTable.GetResourceString(195116));
                a.Property<bool?>(StringTable.StringTable.GetResourceString(195902));
                a.Property<int>(StringTable.StringTable.GetResourceString(196224));
                a.Property<int>(StringTable.StringTable.GetResourceString(198286));
                a.Property<int?>(StringTable.StringTable.GetResourceString(195162));
                a.Property<float>(StringTable.StringTable.GetResourceString(195978));
                a.Property<bool>(StringTable.StringTable.GetResourceString(198324));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194162));
            });
            // Suggestion requires a Face, a Person and a NordetiaImage: all three foreign keys are
            // non-nullable long, unlike the nullable ones on Face.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));
                a.Property<long>(StringTable.StringTable.GetResourceString(194576));
                a.Property<long>(StringTable.StringTable.GetResourceString(194318));
                a.Property<long>(StringTable.StringTable.GetResourceString(194378));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                // This unique index backs the one-to-one link to Face declared below, so each Face
                // can have at most one Suggestion.
                a.HasIndex(StringTable.StringTable.GetResourceString(194576)).IsUnique();
                a.HasIndex(StringTable.StringTable.GetResourceString(194318));
                a.HasIndex(StringTable.StringTable.GetResourceString(194378));
                a.ToTable(StringTable.StringTable.GetResourceString(194258));
            });
            // NordetiaImage is the entity most other tables point to: Face, ImageFile, Suggestion
            // and NordetiaImageKeyword each hold a foreign key to it under key 194378.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<string>(StringTable.StringTable.GetResourceString(198370)).HasMaxLength(255);
                a.Property<string>(StringTable.StringTable.GetResourceString(198396)).HasMaxLength(255);
                a.Property<string>(StringTable.StringTable.GetResourceString(198428)).HasMaxLength(255);
                a.Property<string>(StringTable.StringTable.GetResourceString(198454)).HasMaxLength(255);
                a.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));
                a.Property<string>(StringTable.StringTable.GetResourceString(195090)).HasMaxLength(2000);
                a.Property<int>(StringTable.StringTable.GetResourceString(198484));
                a.Property<long>(StringTable.StringTable.GetResourceString(198518));
                // HasColumnName stores this property under a differently named column. Queries use
                // the property name while the SQL uses the column name. The next property does the
                // same.
                a.Property<double?>(StringTable.StringTable.GetResourceString(198888)).HasColumnName(StringTable.StringTable.GetResourceString(198538));
                a.Property<double?>(StringTable.StringTable.GetResourceString(198920)).HasColumnName(StringTable.StringTable.GetResourceString(198584));
                a.Property<int>(StringTable.StringTable.GetResourceString(197848));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(198630));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(195008));
                a.Property<int>(StringTable.StringTable.GetResourceString(198652));
                a.Property<int>(StringTable.StringTable.GetResourceString(198690));
                a.Property<string>(StringTable.StringTable.GetResourceString(10644)).IsRequired().HasMaxLength(255);
                a.Property<string>(StringTable.StringTable.GetResourceString(198724));
                a.Property<int>(StringTable.StringTable.GetResourceString(198746));
                a.Property<DateTime?>(StringTable.StringTable.GetResourceString(198768));
                a.Property<int>(StringTable.StringTable.GetResourceString(198798));
                a.Property<string>(StringTable.StringTable.GetResourceString(195888)).HasMaxLength(512);
                a.Property<int>(StringTable.StringTable.GetResourceString(55696));
                a.Property<int>(StringTable.StringTable.GetResourceString(46130));
                a.Property<int>(StringTable.StringTable.GetResourceString(197926));
                // Only the key is declared here, with no indexes, since NordetiaImage holds no
                // foreign keys.
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.ToTable(StringTable.StringTable.GetResourceString(194182));
            });
            // NordetiaImageKeyword links images and keywords through its own surrogate key. No
            // unique index covers the two foreign keys together, so the same image and keyword
            // pair can be stored more than once.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", a => {
                a.Property<long>(StringTable.StringTable.GetResourceString(197156))
                .ValueGeneratedOnAdd();
                a.Property<long>(StringTable.StringTable.GetResourceString(194752));
                a.Property<long>(StringTable.StringTable.GetResourceString(194378));
                a.HasKey(StringTable.StringTable.GetResourceString(197156));
                a.HasIndex(StringTable.StringTable.GetResourceString(194752));
                a.HasIndex(StringTable.StringTable.GetResourceString(194378));
                a.ToTable(StringTable.StringTable.GetResourceString(194224));
            });
            // UpgradeSetting is the one entity keyed by a string, at most 100 characters, instead
            // of key 197156.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", a => {
                a.Property<string>(StringTable.StringTable.GetResourceString(199720))
                .ValueGeneratedOnAdd().HasMaxLength(100);
                a.Property<int>(StringTable.StringTable.GetResourceString(199730));
                a.Property<string>(StringTable.StringTable.GetResourceString(199756)).HasMaxLength(1024);
                a.HasKey(StringTable.StringTable.GetResourceString(199720));
                a.ToTable(StringTable.StringTable.GetResourceString(195928));
            });
            // Second pass: relationships. This Face block sets no OnDelete, so EF Core's default
            // for optional relationships applies. Deleting a tracked Person or image sets the
            // Face's foreign key to null instead of deleting the Face.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", a => {
                a.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                .WithMany(StringTable.StringTable.GetResourceString(198814))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194318));
                // Also optional, because 194378 is long? on Face. Face rows can therefore outlive
                // the image they point to.
                a.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                .WithMany(StringTable.StringTable.GetResourceString(198814))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194378));
            });
            // Cascade: deleting a LibraryFolder deletes all of its FileTypeRule rows.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", a => {
                a.HasOne("Nordetia.Repository.Models.LibraryFolder", StringTable.StringTable.GetResourceString(199566))
                .WithMany(StringTable.StringTable.GetResourceString(199582))
                .HasForeignKey(StringTable.StringTable.GetResourceString(195636))
                .OnDelete(DeleteBehavior.Cascade);
            });
            // Both required foreign keys cascade, so deleting either the Library or the
            // NordetiaImage removes the ImageFile rows that reference it.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", a => {
                a.HasOne("Nordetia.Repository.Models.Library", StringTable.StringTable.GetResourceString(194116))
                .WithMany(StringTable.StringTable.GetResourceString(198828))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                .OnDelete(DeleteBehavior.Cascade);
                a.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                .WithMany(StringTable.StringTable.GetResourceString(198828))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                .OnDelete(DeleteBehavior.Cascade);
            });
            // Deleting a Library cascades to its folders, even though 194510 is nullable on
            // LibraryFolder.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", a => {
                a.HasOne("Nordetia.Repository.Models.Library", StringTable.StringTable.GetResourceString(194116))
                .WithMany(StringTable.StringTable.GetResourceString(199612))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                .OnDelete(DeleteBehavior.Cascade);
                // Self-reference on 195766 with cascade. Deleting a folder deletes its child
                // folders, and each child's removal cascades in turn to its own children and
                // rules.
                a.HasOne("Nordetia.Repository.Models.LibraryFolder", StringTable.StringTable.GetResourceString(199630))
                .WithMany(StringTable.StringTable.GetResourceString(199612))
                .HasForeignKey(StringTable.StringTable.GetResourceString(195766))
                .OnDelete(DeleteBehavior.Cascade);
            });
            // Mirrors FileTypeRule: deleting a LibraryFolder also deletes its NamePatternRule
            // rows.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", a => {
                a.HasOne("Nordetia.Repository.Models.LibraryFolder", StringTable.StringTable.GetResourceString(199566))
                .WithMany(StringTable.StringTable.GetResourceString(199646))
                .HasForeignKey(StringTable.StringTable.GetResourceString(195636))
                .OnDelete(DeleteBehavior.Cascade);
            });
            // A one-to-one relationship needs the dependent type named in HasForeignKey, because
            // WithOne leaves both sides eligible. Here Suggestion holds the key 194576, and
            // deleting a Face deletes its Suggestion.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", a => {
                a.HasOne("Nordetia.Repository.Models.Face", StringTable.StringTable.GetResourceString(59286))
                .WithOne(StringTable.StringTable.GetResourceString(194258))
                .HasForeignKey("Nordetia.Repository.Models.Suggestion", StringTable.StringTable.GetResourceString(194576))
                .OnDelete(DeleteBehavior.Cascade);
                // Cascades, unlike Face's optional link to Person. Deleting a tracked Person
                // therefore removes its Suggestions outright, while its Faces remain with the
                // foreign key cleared.
                a.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                .WithMany(StringTable.StringTable.GetResourceString(27744))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194318))
                .OnDelete(DeleteBehavior.Cascade);
                // Deleting an image removes its Suggestions directly. They are also removed
                // through the cascade from any Face that is itself deleted.
                a.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                .WithMany(StringTable.StringTable.GetResourceString(27744))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                .OnDelete(DeleteBehavior.Cascade);
            });
            // Both sides cascade, so link rows vanish when either their Keyword or their
            // NordetiaImage is deleted.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", a => {
                a.HasOne("Nordetia.Repository.Models.Keyword", StringTable.StringTable.GetResourceString(194098))
                .WithMany(StringTable.StringTable.GetResourceString(198852))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194752))
                .OnDelete(DeleteBehavior.Cascade);
                a.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                .WithMany(StringTable.StringTable.GetResourceString(198852))
                .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                .OnDelete(DeleteBehavior.Cascade);
            });
        }
    }
}
