/*
 * Builds the initial database schema as an EF Core migration: Up creates eleven tables and then
 * nine indexes over them. Every table name, index name and indexed column name is fetched at run
 * time from StringTable.GetResourceString by a numeric id, so a table's id must resolve to the
 * same text in CreateTable and in each CreateIndex that targets it. Column layouts and key
 * constraints are supplied as method groups on the shared ColumnDefinitions.Instance, which
 * MigrationBuilder invokes while building each CreateTable operation. All tables are created
 * before any index because each index refers to a table made earlier in this method.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181015210408_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// EF Core orders migrations by the id in the Migration attribute and records it in the
        /// history table, so Up runs once per database when this migration is applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns delegate receives a ColumnsBuilder and returns an object whose
            // properties become columns. The constraints delegate is typed by that object, so each
            // constraints method must accept the column type its paired columns method returns.
            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194072),
                columns: ColumnDefinitions.Instance.BuildIdAndTwoStringColumns,
                constraints: ColumnDefinitions.Instance.ConfigureIdPrimaryKey);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194098),
                columns: ColumnDefinitions.Instance.BuildIdStringAndDateColumns,
                constraints: ColumnDefinitions.Instance.ConfigureIdStringDatePrimaryKey);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194116),
                columns: ColumnDefinitions.Instance.BuildIdStringSizedDateColumns,
                constraints: ColumnDefinitions.Instance.ConfigureSizedDatePrimaryKey);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(173698),
                columns: ColumnDefinitions.Instance.BuildSixColumnSet,
                constraints: ColumnDefinitions.Instance.ConfigureSixColumnKeys);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194134),
                columns: ColumnDefinitions.Instance.BuildSixColumns,
                constraints: ColumnDefinitions.Instance.ApplyIdPrimaryKeyOnEight);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194162),
                columns: ColumnDefinitions.Instance.BuildFourColumns,
                constraints: ColumnDefinitions.Instance.ApplyIdPrimaryKeyOnFour);

            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194182),
                columns: ColumnDefinitions.Instance.BuildColumns12,
                constraints: ColumnDefinitions.Instance.ConfigurePrimaryKey);

            // Table 59286 receives two plain indexes below, on columns 194318 and 194378.
            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(59286),
                columns: ColumnDefinitions.Instance.BuildColumns,
                constraints: ColumnDefinitions.Instance.ConfigureFaceRegionKeys);

            // Table 194202 gets a plain index on 194378 and a unique composite index on 194510 and
            // 138242, so no two of its rows may share that pair of values.
            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194202),
                columns: ColumnDefinitions.Instance.DefineColumns2,
                constraints: ColumnDefinitions.Instance.ConfigureKeys);

            // Table 194224 is indexed below on columns 194752 and 194378.
            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194224),
                columns: ColumnDefinitions.Instance.DefineLibraryColumns,
                constraints: ColumnDefinitions.Instance.AddKeyConstraints);

            // Table 194258 gets three indexes below, one of them unique on column 194576.
            migrationBuilder.CreateTable(
                name: StringTable.StringTable.GetResourceString(194258),
                columns: ColumnDefinitions.Instance.DefineColumns,
                constraints: ColumnDefinitions.Instance.CreateFaceImageTable);

            // CreateIndex needs its table to exist already, which is why the indexes follow all
            // the tables. Without unique, an index allows duplicate values.
            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194282),
                table: StringTable.StringTable.GetResourceString(59286),
                column: StringTable.StringTable.GetResourceString(194318));

            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194338),
                table: StringTable.StringTable.GetResourceString(59286),
                column: StringTable.StringTable.GetResourceString(194378));

            // Column id 194378 is indexed on four tables, so the same resolved column name must
            // exist in each of them.
            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194402),
                table: StringTable.StringTable.GetResourceString(194202),
                column: StringTable.StringTable.GetResourceString(194378));

            // The order in columns sets the key order of the index: 194510 first, then 138242.
            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194452),
                table: StringTable.StringTable.GetResourceString(194202),
                columns: new[] { StringTable.StringTable.GetResourceString(194510), StringTable.StringTable.GetResourceString(138242) },
                unique: true);

            // With unique set, inserting a row whose value in this column already exists in the
            // table fails.
            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194532),
                table: StringTable.StringTable.GetResourceString(194258),
                column: StringTable.StringTable.GetResourceString(194576),
                unique: true);

            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194592),
                table: StringTable.StringTable.GetResourceString(194258),
                column: StringTable.StringTable.GetResourceString(194318));

            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194640),
                table: StringTable.StringTable.GetResourceString(194258),
                column: StringTable.StringTable.GetResourceString(194378));

            // These last two indexes on table 194224 complete the schema. Nothing after them
            // depends on their order.
            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194692),
                table: StringTable.StringTable.GetResourceString(194224),
                column: StringTable.StringTable.GetResourceString(194752));

            migrationBuilder.CreateIndex(
                name: StringTable.StringTable.GetResourceString(194774),
                table: StringTable.StringTable.GetResourceString(194224),
                column: StringTable.StringTable.GetResourceString(194378));
        }
    }
}
