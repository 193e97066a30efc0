/*
 * Builds part of an Entity Framework Core schema for the initial migration. One method adds the
 * primary key and three cascading foreign keys to a table being created, and the others configure
 * entity types on an EntityTypeBuilder by declaring properties, the key, indexes and the table
 * name. Every table and column name is fetched from StringTable.StringTable.GetResourceString by a
 * numeric id, so equal ids yield equal names. Each configured entity keys on id 197156, the same
 * id the foreign keys use as their principal column. None of these methods read or write shared
 * state.
 */
using System;
using Faces.Records;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace Nordetia.Repository.Migrations
{
    public partial class InitialCreate : Migration
    {
        private sealed partial class ColumnDefinitions
        {
            /// <summary>
            /// Expects a builder whose columns object exposes Id, FaceId, PersonId and
            /// NordetiaImageId, and each lambda selects one of them. Because all three foreign keys
            /// use Cascade, deleting a row from any of the three principal tables also deletes the
            /// rows here that point to it.
            /// </summary>
            internal void CreateFaceImageTable(CreateTableBuilder<FaceRecord<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
            {
                // The primary key is the single column Id, so no composite key exists on this
                // table.
                table.PrimaryKey(StringTable.StringTable.GetResourceString(197578), x => x.Id);
                // Principal table id 59286 is the same name ConfigureIndexedEntity maps its entity
                // to, so FaceId references that table's 197156 key column.
                table.ForeignKey(
                    name: StringTable.StringTable.GetResourceString(197608),
                    column: x => x.FaceId,
                    principalTable: StringTable.StringTable.GetResourceString(59286),
                    principalColumn: StringTable.StringTable.GetResourceString(197156),
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: StringTable.StringTable.GetResourceString(197662),
                    column: x => x.PersonId,
                    principalTable: StringTable.StringTable.GetResourceString(173698),
                    principalColumn: StringTable.StringTable.GetResourceString(197156),
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: StringTable.StringTable.GetResourceString(197724),
                    column: x => x.NordetiaImageId,
                    principalTable: StringTable.StringTable.GetResourceString(194182),
                    principalColumn: StringTable.StringTable.GetResourceString(197156),
                    onDelete: ReferentialAction.Cascade);
            }

            /// <summary>
            /// ValueGeneratedOnAdd lets the database assign the long key on insert. Both string
            /// columns are required and capped at 255 characters.
            /// </summary>
            internal void ConfigureNamedEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                    .ValueGeneratedOnAdd();

                b.Property<string>(StringTable.StringTable.GetResourceString(197794))
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>(StringTable.StringTable.GetResourceString(197810))
                    .IsRequired()
                    .HasMaxLength(255);

                b.HasKey(StringTable.StringTable.GetResourceString(197156));

                b.ToTable(StringTable.StringTable.GetResourceString(194072));
            }

            /// <summary>
            /// The string column has a 255 limit but no IsRequired, so it accepts null. The three
            /// long? properties are also nullable.
            /// </summary>
            internal void ConfigureIndexedEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                b.Property<string>(StringTable.StringTable.GetResourceString(194942))
                    .HasMaxLength(255);

                b.Property<int>(StringTable.StringTable.GetResourceString(197848));

                b.Property<long?>(StringTable.StringTable.GetResourceString(194318));

                b.Property<float>(StringTable.StringTable.GetResourceString(197864));

                b.Property<int>(StringTable.StringTable.GetResourceString(197884));

                b.Property<long?>(StringTable.StringTable.GetResourceString(197900));

                b.Property<long?>(StringTable.StringTable.GetResourceString(194378));

                b.Property<int>(StringTable.StringTable.GetResourceString(197926));

                b.Property<int>(StringTable.StringTable.GetResourceString(33492));

                b.Property<int>(StringTable.StringTable.GetResourceString(33498));

                b.HasKey(StringTable.StringTable.GetResourceString(197156));

                // Only two of the three nullable long columns get an index, and neither index is
                // unique, so duplicate values are allowed.
                b.HasIndex(StringTable.StringTable.GetResourceString(194318));

                b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                b.ToTable(StringTable.StringTable.GetResourceString(59286));
            }

            /// <summary>
            /// The 138242 text column here allows up to 4096 characters and is required.
            /// </summary>
            internal void ConfigureUniqueIndexedEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197940));

                b.Property<long>(StringTable.StringTable.GetResourceString(194510));

                b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                    .IsRequired()
                    .HasMaxLength(255);

                b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                    .IsRequired()
                    .HasMaxLength(4096);

                b.Property<long>(StringTable.StringTable.GetResourceString(194378));

                b.HasKey(StringTable.StringTable.GetResourceString(197156));

                b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                // The unique index covers the pair of columns: two rows may share either value,
                // but a second row with the same combination is rejected.
                b.HasIndex(StringTable.StringTable.GetResourceString(194510), StringTable.StringTable.GetResourceString(138242))
                    .IsUnique();

                b.ToTable(StringTable.StringTable.GetResourceString(194202));
            }

            /// <summary>
            /// The string column has neither IsRequired nor HasMaxLength, so it is nullable and
            /// uses the provider's default length.
            /// </summary>
            internal void ConfigureSimpleEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                b.Property<string>(StringTable.StringTable.GetResourceString(45534));

                b.HasKey(StringTable.StringTable.GetResourceString(197156));

                b.ToTable(StringTable.StringTable.GetResourceString(194098));
            }

            /// <summary>
            /// Unlike ConfigureUniqueIndexedEntity, this maps column id 138242 to another table
            /// with an 8192-character limit; each table carries its own limit.
            /// </summary>
            internal void ConfigureTextEntity(EntityTypeBuilder b)
            {
                b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                    .IsRequired()
                    .HasMaxLength(8192);

                // Only the key is declared here, with no indexes, so lookups on the other columns
                // have no index.
                b.HasKey(StringTable.StringTable.GetResourceString(197156));

                b.ToTable(StringTable.StringTable.GetResourceString(194116));
            }
        }
    }
}
