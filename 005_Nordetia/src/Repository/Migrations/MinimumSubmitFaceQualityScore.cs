/*
 * Adds a non-nullable float column, MinimumSubmitFaceQualityScore, to the Settings table, removes
 * it on rollback, and records the whole entity model as it stands once that column exists. Entity
 * Framework Core's migration runner calls Up when applying and Down when reverting.
 * BuildTargetModel is not run against the database. The model it builds is kept as this
 * migration's target, which the tooling compares with the current model when the next migration is
 * generated. Up and Down touch only the one column, so the Settings entry in BuildTargetModel has
 * to describe the same column Up creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System.Runtime.CompilerServices;
using Strings = StringTable.StringTable;

namespace Nordetia.Repository.Migrations
{
/// <summary>
/// The DbContext attribute ties this migration to NordetiaDataContext. The Migration attribute
/// gives its identifier, which EF uses to order migrations and records in its history table once Up
/// succeeds, so changing that identifier makes an applied migration look unapplied.
/// </summary>
[DbContext(typeof(NordetiaDataContext))]
[Migration("20211221223752_MinimumSubmitFaceQualityScore")]
public class MinimumSubmitFaceQualityScore : Migration
{
    /// <summary>
    /// NoInlining stops the JIT from inlining this method into its caller; it does not change the
    /// schema operations performed.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.NoInlining)]
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL, so a default is required for rows that already exist: each
        // existing Settings row receives 0. For example, a database holding one Settings row reads
        // MinimumSubmitFaceQualityScore as 0 straight after Up, until the application stores
        // another value.
        migrationBuilder.AddColumn<float>(
            name: "MinimumSubmitFaceQualityScore",
            table: "Settings",
            nullable: false,
            defaultValue: 0f);
    }

    [MethodImplAttribute(MethodImplOptions.NoInlining)]
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored score. Applying Up again afterwards brings the
        // column back with 0 in each row, not the earlier values.
        migrationBuilder.DropColumn(
            name: "MinimumSubmitFaceQualityScore",
            table: "Settings");
    }

    /// <summary>
    /// Describes the complete model after this migration, not just the change. Entities and
    /// properties are named by strings rather than CLR types, so the snapshot is independent of the
    /// current model classes. Several property, index, key and table names come from
    /// Strings.GetResourceString lookups and are only known at run time.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.NoInlining)]
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // This annotation is metadata about the tooling that produced the model and does not alter
        // any table.
        modelBuilder
            .HasAnnotation("ProductVersion", "6.0.1");

        modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
            {
                // The key is generated when a row is inserted, so a new entity is added with the
                // default Id and receives its real value on save.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                // ApiKey and ApiSecret are both declared required and limited to 255 characters.
                b.Property<string>("ApiKey")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>("ApiSecret")
                    .IsRequired()
                    .HasMaxLength(255);

                b.HasKey("Id");

                b.ToTable("ArApiConfig");
            });

        // PersonId and NordetiaImageId are nullable, so a face can be stored with neither set.
        // Only those two get relationships in the section below, while TemporaryPersonId remains a
        // plain column.
        modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                // Names read through the string table use the same lookup key across entities
                // where the same number appears, so those entities share that property name.
                b.Property<System.DateTime>(Strings.GetResourceString(197826));

                b.Property<bool>(Strings.GetResourceString(6816));

                b.Property<string>("ExternalId")
                    .HasMaxLength(255);

                b.Property<int>("FaceIndex");

                b.Property<long?>("PersonId");

                b.Property<float?>("QualityScore");

                b.Property<float>("Size");

                b.Property<int>("TaggingSource");

                b.Property<bool>("TaggingVerified");

                b.Property<long?>("TemporaryPersonId");

                b.Property<long?>("NordetiaImageId");

                b.Property<int>(Strings.GetResourceString(197926));

                b.Property<int>(Strings.GetResourceString(33492));

                b.Property<int>(Strings.GetResourceString(33498));

                b.HasKey("Id");

                // ExternalId, PersonId and NordetiaImageId each get a non-unique index, so several
                // faces may carry the same value in any of them.
                b.HasIndex("ExternalId");

                b.HasIndex("PersonId");

                b.HasIndex("NordetiaImageId");

                b.ToTable("Face");
            });

        // FileTypeRule's link to LibraryFolder uses the string-table property declared here, which
        // is also indexed; its cascade rule is set in the relationship section.
        modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<int>("FileTypeRuleBehaviorEnabled");

                b.Property<int>(Strings.GetResourceString(195636));

                b.Property<bool>(Strings.GetResourceString(199382));

                // A plain nullable column with an explicit INTEGER store type; no relationship is
                // declared for it anywhere in this model.
                b.Property<int?>("NamePatternRuleId")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex(Strings.GetResourceString(195636));

                b.ToTable("FileTypeRule");
            });

        // Name and Path are both required, but Path allows up to 4096 characters against 255 for
        // Name.
        modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<System.DateTime>(Strings.GetResourceString(197940));

                b.Property<System.DateTime>("LastProcessedDate");

                b.Property<System.DateTime?>("LastUpdatedDate");

                b.Property<long>("LibraryId");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>("Path")
                    .IsRequired()
                    .HasMaxLength(4096);

                b.Property<System.DateTime?>(Strings.GetResourceString(196080));

                b.Property<long>("NordetiaImageId");

                b.HasKey("Id");

                b.HasIndex("NordetiaImageId");

                // No two ImageFile rows may share both LibraryId and Path. A second row with
                // LibraryId 3 and a Path already stored under library 3 is rejected, while the
                // same Path under library 4 is accepted.
                b.HasIndex("LibraryId", "Path")
                    .IsUnique();

                b.ToTable("ImageFile");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<System.DateTime>(Strings.GetResourceString(197982));

                b.Property<string>("Tag");

                b.HasKey("Id");

                b.ToTable("Keyword");
            });

        // Library's Path allows up to 8192 characters, twice the limit on ImageFile's Path.
        modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<System.DateTime>(Strings.GetResourceString(197826));

                b.Property<bool>(Strings.GetResourceString(196138));

                b.Property<string>("Path")
                    .IsRequired()
                    .HasMaxLength(8192);

                b.HasKey("Id");

                b.ToTable("Library");
            });

        // LibraryFolder uses an int Id while Library uses long. LibraryId and ParentId are both
        // nullable, so a folder can exist with no parent folder.
        modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<bool>(Strings.GetResourceString(199382));

                b.Property<long?>("LibraryId");

                b.Property<string>("Name")
                    .HasMaxLength(260);

                b.Property<int?>("ParentId");

                b.Property<bool>("ProcessingEnabled");

                b.HasKey("Id");

                b.HasIndex("LibraryId");

                b.HasIndex("ParentId");

                // The table name is taken from the string table rather than written as a literal
                // like the other entities.
                b.ToTable(Strings.GetResourceString(195492));
            });

        // The nullable int columns with an explicit INTEGER type have no relationship declared.
        // Only the string-table key it shares with FileTypeRule is indexed and tied to
        // LibraryFolder below.
        modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("DirectoryNamePattern");

                b.Property<int?>("FileTypeRuleId")
                    .HasColumnType("INTEGER");

                b.Property<int>(Strings.GetResourceString(195636));

                b.Property<string>(Strings.GetResourceString(199466));

                b.Property<int?>(Strings.GetResourceString(199484))
                    .HasColumnType("INTEGER");

                b.Property<int>(Strings.GetResourceString(199510));

                b.Property<int?>("NamePatternRuleId")
                    .HasColumnType("INTEGER");

                b.Property<int?>(Strings.GetResourceString(199542))
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex(Strings.GetResourceString(195636));

                b.ToTable("NamePatternRule");
            });

        // ExternalId1 is limited to 10 characters. ExternalId2 is a non-nullable int, so it holds
        // 0 unless a value is set.
        modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<System.DateTime>(Strings.GetResourceString(197982));

                b.Property<string>("ExternalId1")
                    .HasMaxLength(10);

                b.Property<int>("ExternalId2");

                b.Property<string>("Name")
                    .HasMaxLength(255);

                b.Property<long?>("TemporaryPersonId");

                b.HasKey("Id");

                b.ToTable("Person");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<bool>("Armed");

                b.Property<System.DateTime>(Strings.GetResourceString(197826));

                b.Property<string>("Data");

                b.Property<int>("IterateIntervalHours");

                b.Property<System.DateTime?>("ScheduleEndDate");

                // ScheduleStartDate and ScheduleEndDate are nullable and may each be left unset
                // independently.
                b.Property<System.DateTime?>("ScheduleStartDate");

                b.HasKey("Id");

                b.ToTable("ScheduledEvent");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("ArData");

                b.Property<int>("ArJobState")
                    .HasMaxLength(100);

                b.Property<System.DateTime?>(Strings.GetResourceString(198124));

                b.Property<System.DateTime?>(Strings.GetResourceString(198162));

                // LibraryId is a plain nullable long with no relationship declared, so this model
                // gives the database no foreign key from ScheduledJob to Library.
                b.Property<long?>("LibraryId");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<System.DateTime?>("NextInvocationTime");

                b.HasKey("Id");

                b.ToTable("ScheduledJob");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<int>("ArApiVersion");

                b.Property<string>("ArBearerToken");

                b.Property<bool?>("ArDetectFaceAge");

                b.Property<bool?>("ArDetectFaceAttributes");

                b.Property<bool?>("ArDetectFaceEmotions");

                b.Property<bool>("ArEnabled");

                b.Property<bool?>(Strings.GetResourceString(195360));

                b.Property<bool?>(Strings.GetResourceString(195392));

                b.Property<bool?>(Strings.GetResourceString(195436));

                b.Property<bool>(Strings.GetResourceString(195116));

                b.Property<bool?>(Strings.GetResourceString(195902));

                b.Property<int>(Strings.GetResourceString(198286));

                b.Property<int?>(Strings.GetResourceString(195162));

                // Must stay float and non-nullable to match the column Up adds. A different
                // declaration here would make the next generated migration alter the column.
                b.Property<float>("MinimumSubmitFaceQualityScore");

                b.Property<float>(Strings.GetResourceString(195978));

                b.Property<bool>(Strings.GetResourceString(198324));

                b.HasKey("Id");

                b.ToTable("Settings");
            });

        // PersonId and NordetiaImageId are non-nullable here, unlike on Face, so every Suggestion
        // row carries both keys.
        modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<System.DateTime>(Strings.GetResourceString(197982));

                b.Property<long>(Strings.GetResourceString(194576));

                b.Property<long>("PersonId");

                b.Property<long>("NordetiaImageId");

                b.HasKey("Id");

                // A unique index on the key that points to Face. Together with the one-to-one
                // mapping below, it allows at most one Suggestion per Face.
                b.HasIndex(Strings.GetResourceString(194576))
                    .IsUnique();

                b.HasIndex("PersonId");

                b.HasIndex("NordetiaImageId");

                b.ToTable("Suggestion");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>(Strings.GetResourceString(198370))
                    .HasMaxLength(255);

                b.Property<string>(Strings.GetResourceString(198396))
                    .HasMaxLength(255);

                b.Property<string>(Strings.GetResourceString(198428))
                    .HasMaxLength(255);

                b.Property<string>(Strings.GetResourceString(198454))
                    .HasMaxLength(255);

                b.Property<System.DateTime>(Strings.GetResourceString(197826));

                b.Property<string>("DirectoryNamePattern")
                    .HasMaxLength(2000);

                b.Property<int>(Strings.GetResourceString(198484));

                b.Property<long>(Strings.GetResourceString(198518));

                // HasColumnName stores this property under a column named by a separate
                // string-table lookup, rather than under the property's own name.
                b.Property<double?>(Strings.GetResourceString(198888))
                    .HasColumnName(Strings.GetResourceString(198538));

                b.Property<double?>(Strings.GetResourceString(198920))
                    .HasColumnName(Strings.GetResourceString(198584));

                b.Property<int>("FaceIndex");

                b.Property<System.DateTime?>(Strings.GetResourceString(198630));

                b.Property<System.DateTime?>(Strings.GetResourceString(195008));

                b.Property<int>(Strings.GetResourceString(198652));

                b.Property<int>(Strings.GetResourceString(198690));

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>(Strings.GetResourceString(198724));

                b.Property<int>(Strings.GetResourceString(198746));

                b.Property<System.DateTime?>(Strings.GetResourceString(198768));

                b.Property<int>(Strings.GetResourceString(198798));

                b.Property<string>(Strings.GetResourceString(195888))
                    .HasMaxLength(512);

                b.Property<int>(Strings.GetResourceString(55696));

                b.Property<int>(Strings.GetResourceString(46130));

                b.Property<int>(Strings.GetResourceString(197926));

                b.HasKey("Id");

                b.ToTable("NordetiaImage");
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

                b.ToTable("NordetiaImageKeyword");
            });

        // The key is the string Key, limited to 100 characters, rather than a numeric Id. Value
        // allows up to 1024 characters.
        modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
            {
                b.Property<string>("Key")
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(100);

                b.Property<int>("Type");

                b.Property<string>("Value")
                    .HasMaxLength(1024);

                b.HasKey("Key");

                b.ToTable("UpgradeSetting");
            });

        // Calling Entity again with a name configured above adds relationships to that same entity
        // rather than creating a new one. Face's two optional relationships set no OnDelete, so EF
        // Core's default for optional relationships applies instead of the cascades used
        // elsewhere.
        modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
            {
                b.HasOne("Nordetia.Repository.Models.Person", "Person")
                    .WithMany("Faces")
                    .HasForeignKey("PersonId");

                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("Faces")
                    .HasForeignKey("NordetiaImageId");
            });

        modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
            {
                // Deleting a LibraryFolder deletes its FileTypeRules along with it.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                    .WithMany("FileTypeRules")
                    .HasForeignKey(Strings.GetResourceString(195636))
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
            {
                // An ImageFile is removed when either its Library or its NordetiaImage is deleted,
                // because both links cascade.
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
                b.HasOne("Nordetia.Repository.Models.Library", "Library")
                    .WithMany("LibraryFolders")
                    .HasForeignKey("LibraryId")
                    .OnDelete(DeleteBehavior.Cascade);

                // ParentId points back into LibraryFolder, and both this link and LibraryId
                // cascade. Deleting folder A therefore removes child B and B's child C, along with
                // the FileTypeRules and NamePatternRules of all three. Deleting a Library removes
                // every folder linked to it.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "Parent")
                    .WithMany("LibraryFolders")
                    .HasForeignKey("ParentId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
            {
                // Deleting a LibraryFolder also deletes its NamePatternRules, through the same
                // string-table key used by FileTypeRule.
                b.HasOne("Nordetia.Repository.Models.LibraryFolder", "LibraryFolder")
                    .WithMany("NamePatternRules")
                    .HasForeignKey(Strings.GetResourceString(195636))
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
            {
                // In a one-to-one mapping either side could hold the key, so HasForeignKey names
                // Suggestion as the side that holds it.
                b.HasOne("Nordetia.Repository.Models.Face", "Face")
                    .WithOne("Suggestion")
                    .HasForeignKey("Nordetia.Repository.Models.Suggestion", Strings.GetResourceString(194576))
                    .OnDelete(DeleteBehavior.Cascade);

                // A Suggestion cascades from Face, Person and NordetiaImage, so deleting any one of the
                // three removes it.
                b.HasOne("Nordetia.Repository.Models.Person", "Person")
                    .WithMany("Suggestions")
                    .HasForeignKey("PersonId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("Nordetia.Repository.Models.NordetiaImage", "NordetiaImage")
                    .WithMany("Suggestions")
                    .HasForeignKey("NordetiaImageId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

        // NordetiaImageKeyword is a join row with its own Id. Deleting either its Keyword or its
        // NordetiaImage removes the join rows and leaves the other side untouched.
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
