/*
 * Configures an Entity Framework Core model for a migration: each method takes an
 * EntityTypeBuilder and declares one entity's columns, primary key, indexes and table, or one
 * entity's navigations and foreign keys. Every column and table name is looked up at run time
 * through StringTable.StringTable.GetResourceString by number, so entries that recur across
 * methods name the same column. The entity methods each declare the generated long key before
 * HasKey names it, and the relation methods refer by name to foreign-key columns that the entity
 * methods declare as long properties.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Nordetia.Repository.Migrations
{
    public partial class InitialCreate : Migration
    {
        private sealed partial class ColumnDefinitions
        {
            /// <summary>
            /// Declares the Person columns, where a DateTime or int column is non-nullable and a
            /// string or long? column accepts null, then keys and maps the table.
            /// </summary>
            internal void ConfigurePersonEntity(EntityTypeBuilder b)
            {
                // Entry 197156 is the key column in every entity method here; ValueGeneratedOnAdd
                // lets the database assign its value on insert, so new rows leave it unset.
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));
                b.Property<string>(StringTable.StringTable.GetResourceString(198006));
                b.Property<int>(StringTable.StringTable.GetResourceString(198044));
                // Entry 10644 also appears in the Library and NordetiaImage methods, where
                // IsRequired is added; here it is capped at 255 characters but may be null.
                b.Property<string>(StringTable.StringTable.GetResourceString(10644)).HasMaxLength(255);
                // A long? column gives an optional numeric value, so a row with no value stores
                // null rather than zero.
                b.Property<long?>(StringTable.StringTable.GetResourceString(197900));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                b.ToTable(StringTable.StringTable.GetResourceString(173698));
            }

            /// <summary>
            /// Declares the Library columns, three of which are optional DateTime? values.
            /// </summary>
            internal void ConfigureLibraryEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<string>(StringTable.StringTable.GetResourceString(198088));
                b.Property<int>(StringTable.StringTable.GetResourceString(198106)).HasMaxLength(100);
                b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198124));
                b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198162));
                // Entry 194510 is also the foreign-key name used when Library is linked to an
                // image in ConfigureLibraryImageRelations.
                b.Property<long?>(StringTable.StringTable.GetResourceString(194510));
                // IsRequired makes this string column non-nullable and HasMaxLength caps it at 255
                // characters.
                b.Property<string>(StringTable.StringTable.GetResourceString(10644)).IsRequired().HasMaxLength(255);
                b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198192));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                b.ToTable(StringTable.StringTable.GetResourceString(194134));
            }

            /// <summary>
            /// Declares a table of two bool columns and one int column beside the generated key.
            /// </summary>
            internal void ConfigureBooleanFlagsEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<bool>(StringTable.StringTable.GetResourceString(198244));
                b.Property<int>(StringTable.StringTable.GetResourceString(198286));
                b.Property<bool>(StringTable.StringTable.GetResourceString(198324));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                b.ToTable(StringTable.StringTable.GetResourceString(194162));
            }

            /// <summary>
            /// Declares three non-nullable long columns that ConfigureSuggestionRelations uses as
            /// foreign keys to Face, Person and NordetiaImage.
            /// </summary>
            internal void ConfigureSuggestionEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));
                b.Property<long>(StringTable.StringTable.GetResourceString(194576));
                b.Property<long>(StringTable.StringTable.GetResourceString(194318));
                b.Property<long>(StringTable.StringTable.GetResourceString(194378));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                // The unique index on entry 194576 allows at most one row per value, which backs
                // the one-to-one Face relation declared later on the same column; a second row
                // with that value fails on insert.
                b.HasIndex(StringTable.StringTable.GetResourceString(194576)).IsUnique();
                // Non-unique indexes on the Person and image foreign keys let many rows share a
                // value and speed lookups by either side.
                b.HasIndex(StringTable.StringTable.GetResourceString(194318));
                b.HasIndex(StringTable.StringTable.GetResourceString(194378));
                b.ToTable(StringTable.StringTable.GetResourceString(194258));
            }

            /// <summary>
            /// Declares the widest entity: four optional strings capped at 255 characters, a
            /// required string, non-nullable int, long and DateTime columns, and nullable double
            /// and DateTime columns.
            /// </summary>
            internal void ConfigureNordetiaImageEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<string>(StringTable.StringTable.GetResourceString(198370)).HasMaxLength(255);
                b.Property<string>(StringTable.StringTable.GetResourceString(198396)).HasMaxLength(255);
                b.Property<string>(StringTable.StringTable.GetResourceString(198428)).HasMaxLength(255);
                b.Property<string>(StringTable.StringTable.GetResourceString(198454)).HasMaxLength(255);
                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));
                b.Property<int>(StringTable.StringTable.GetResourceString(198484));
                b.Property<long>(StringTable.StringTable.GetResourceString(198518));
                // Both double? columns allow null, so a row can lack either value independently of
                // the other.
                b.Property<double?>(StringTable.StringTable.GetResourceString(198538));
                b.Property<double?>(StringTable.StringTable.GetResourceString(198584));
                b.Property<int>(StringTable.StringTable.GetResourceString(197848));
                b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198630));
                b.Property<int>(StringTable.StringTable.GetResourceString(198652));
                b.Property<int>(StringTable.StringTable.GetResourceString(198690));
                // This entry is the same 10644 column as in Person and Library, required here.
                b.Property<string>(StringTable.StringTable.GetResourceString(10644)).IsRequired().HasMaxLength(255);
                b.Property<string>(StringTable.StringTable.GetResourceString(198724));
                b.Property<int>(StringTable.StringTable.GetResourceString(198746));
                b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198768));
                b.Property<int>(StringTable.StringTable.GetResourceString(198798));
                b.Property<int>(StringTable.StringTable.GetResourceString(55696));
                b.Property<int>(StringTable.StringTable.GetResourceString(46130));
                b.Property<int>(StringTable.StringTable.GetResourceString(197926));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                b.ToTable(StringTable.StringTable.GetResourceString(194182));
            }

            /// <summary>
            /// Declares a two-foreign-key row, with entry 194752 linking to Keyword and entry
            /// 194378 linking to NordetiaImage as ConfigureKeywordImageRelations sets up.
            /// </summary>
            internal void ConfigureImageKeywordEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156)).ValueGeneratedOnAdd();
                b.Property<long>(StringTable.StringTable.GetResourceString(194752));
                b.Property<long>(StringTable.StringTable.GetResourceString(194378));
                b.HasKey(StringTable.StringTable.GetResourceString(197156));
                // Each foreign key gets its own non-unique index, so one keyword can map to many
                // images and one image to many keywords.
                b.HasIndex(StringTable.StringTable.GetResourceString(194752));
                b.HasIndex(StringTable.StringTable.GetResourceString(194378));
                b.ToTable(StringTable.StringTable.GetResourceString(194224));
            }

            /// <summary>
            /// Links a builder's entity to Person and to NordetiaImage, both through the collection
            /// named by entry 198814 on the other side.
            /// </summary>
            internal void ConfigurePersonImageRelations(EntityTypeBuilder b)
            {
                // No OnDelete is set on either relation here, so EF Core's default delete behavior
                // for these foreign keys applies, unlike in the methods below.
                b.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                    .WithMany(StringTable.StringTable.GetResourceString(198814))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194318));
                b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                    .WithMany(StringTable.StringTable.GetResourceString(198814))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194378));
            }

            /// <summary>
            /// Links the builder's entity to Library and to NordetiaImage, both through the
            /// collection named by entry 198828.
            /// </summary>
            internal void ConfigureLibraryImageRelations(EntityTypeBuilder b)
            {
                // OnDelete with Cascade deletes these rows when the referenced Library row is
                // deleted, and the same holds for the image relation that follows.
                b.HasOne("Nordetia.Repository.Models.Library", StringTable.StringTable.GetResourceString(194116))
                    .WithMany(StringTable.StringTable.GetResourceString(198828))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                    .OnDelete(DeleteBehavior.Cascade);
                b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                    .WithMany(StringTable.StringTable.GetResourceString(198828))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                    .OnDelete(DeleteBehavior.Cascade);
            }

            /// <summary>
            /// Wires the three Suggestion foreign keys declared in ConfigureSuggestionEntity, each
            /// with cascading delete.
            /// </summary>
            internal void ConfigureSuggestionRelations(EntityTypeBuilder b)
            {
                // WithOne makes Face to Suggestion one-to-one; HasForeignKey names Suggestion
                // explicitly because a one-to-one relation needs the dependent type to know which
                // side holds the key.
                b.HasOne("Nordetia.Repository.Models.Face", StringTable.StringTable.GetResourceString(59286))
                    .WithOne(StringTable.StringTable.GetResourceString(194258))
                    .HasForeignKey("Nordetia.Repository.Models.Suggestion", StringTable.StringTable.GetResourceString(194576))
                    .OnDelete(DeleteBehavior.Cascade);
                // Person and NordetiaImage each expose a collection named by entry 27744, so one
                // person or image can have many suggestions, and deleting either removes them.
                b.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                    .WithMany(StringTable.StringTable.GetResourceString(27744))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194318))
                    .OnDelete(DeleteBehavior.Cascade);
                b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                    .WithMany(StringTable.StringTable.GetResourceString(27744))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                    .OnDelete(DeleteBehavior.Cascade);
            }

            /// <summary>
            /// Wires the Keyword and NordetiaImage foreign keys declared in
            /// ConfigureImageKeywordEntity, both reached from the collection named by entry 198852.
            /// </summary>
            internal void ConfigureKeywordImageRelations(EntityTypeBuilder b)
            {
                b.HasOne("Nordetia.Repository.Models.Keyword", StringTable.StringTable.GetResourceString(194098))
                    .WithMany(StringTable.StringTable.GetResourceString(198852))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194752))
                    .OnDelete(DeleteBehavior.Cascade);
                // Deleting an image removes its keyword links through this cascade, just as
                // deleting a keyword does through the relation above.
                b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                    .WithMany(StringTable.StringTable.GetResourceString(198852))
                    .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                    .OnDelete(DeleteBehavior.Cascade);
            }
        }
    }
}
