/*
 * Adds the key constraints to the face region table that the InitialCreate migration creates: a
 * primary key on Id and foreign keys from PersonId and NordetiaImageId, with names looked up in
 * the string table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using ColumnBuilder = Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>;

namespace Nordetia.Repository.Migrations
{
    using FaceRegionColumns = App.FaceRegions.FaceRegion<ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder, ColumnBuilder>;

    public partial class InitialCreate : Migration {
        private sealed partial class ColumnDefinitions {
            /// <summary>
            /// Stops the JIT from inlining Configure into its caller.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Configure(CreateTableBuilder<FaceRegionColumns> table) {
                table.PrimaryKey(StringTable.StringTable.GetResourceString(197088), x => x.Id);
                // Arguments follow ForeignKey's order: name, column, principal table, principal
                // column, null schema for the default, on update, on delete; a referenced row
                // can't be deleted while this row points at it.
                table.ForeignKey(
                    StringTable.StringTable.GetResourceString(197106),
                    x => x.PersonId,
                    StringTable.StringTable.GetResourceString(173698),
                    StringTable.StringTable.GetResourceString(197156),
                    null,
                    ReferentialAction.NoAction,
                    ReferentialAction.Restrict);
                // Uses the same principal column key as the PersonId key but a different principal
                // table.
                table.ForeignKey(
                    StringTable.StringTable.GetResourceString(197164),
                    x => x.NordetiaImageId,
                    StringTable.StringTable.GetResourceString(194182),
                    StringTable.StringTable.GetResourceString(197156),
                    null,
                    ReferentialAction.NoAction,
                    ReferentialAction.Restrict);
            }
        }
    }
}
