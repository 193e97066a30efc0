using Faces.Records;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using System;
using System.Runtime.CompilerServices;
using Tagging.Keywords;

namespace Nordetia.Repository.Migrations
{
    public partial class InitialCreate : Migration
    {
        private sealed partial class ColumnDefinitions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void AddKeyConstraints(CreateTableBuilder<ImageKeywordKey<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
            {
                table.PrimaryKey(StringTable.GetResourceString(197382), g => g.Id);
                table.ForeignKey(StringTable.GetResourceString(197422), g => g.KeywordId, principalTable: StringTable.GetResourceString(194098), principalColumn: StringTable.GetResourceString(197156), onDelete: ReferentialAction.Cascade);
                table.ForeignKey(StringTable.GetResourceString(197498), g => g.NordetiaImageId, principalTable: StringTable.GetResourceString(194182), principalColumn: StringTable.GetResourceString(197156), onDelete: ReferentialAction.Cascade);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal FaceRecord<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> DefineColumns(ColumnsBuilder columns)
            {
                return new FaceRecord<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>(columns.Column<long>(nullable: false).Annotation(StringTable.GetResourceString(196856), true), columns.Column<long>(nullable: false), columns.Column<long>(nullable: false), columns.Column<long>(nullable: false), columns.Column<DateTime>(nullable: false));
            }
        }
    }
}
