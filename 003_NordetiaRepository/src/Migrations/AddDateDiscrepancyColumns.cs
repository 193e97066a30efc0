/*
 * Extends NordetiaImage with three date-related columns in Up and drops them in Down, so rolling
 * back returns the table to its earlier shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Nordetia.Repository.Migrations
{
    /// <inheritdoc />
    public partial class AddDateDiscrepancyColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable int, so existing images read back with no precision set.
            migrationBuilder.AddColumn<int>(
                name: "ImageDatePrecision",
                table: "NordetiaImage",
                nullable: true);

            // The column is NOT NULL, so defaultValue false is what fills every row already in the
            // table; SQLite rejects adding a NOT NULL column without a non-null default.
            migrationBuilder.AddColumn<bool>(
                name: "HasDateDiscrepancy",
                table: "NordetiaImage",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "AlternateImageDate",
                table: "NordetiaImage",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are dropped in the reverse of the order in which Up added them.
            migrationBuilder.DropColumn(
                name: "AlternateImageDate",
                table: "NordetiaImage");

            migrationBuilder.DropColumn(
                name: "HasDateDiscrepancy",
                table: "NordetiaImage");

            migrationBuilder.DropColumn(
                name: "ImageDatePrecision",
                table: "NordetiaImage");
        }
    }
}
