/*
 * Creates two non-unique indexes on NordetiaImage when applied and drops them by name when rolled
 * back. The matching Designer partial supplies the DbContext and Migration attributes, and its
 * target model declares the same two HasIndex entries, so the snapshot and the schema agree after
 * this step.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Add non-unique indexes to Status and (PixelHash, ExifOrientation) on
    /// NordetiaImage for duplicate-detection queries.
    /// </summary>
    public partial class AddDuplicateDetectionIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_NordetiaImage_Status",
                table: "NordetiaImage",
                column: "Status");

            // Column order matters: with PixelHash first, the index can serve filters on PixelHash
            // alone or on PixelHash plus ExifOrientation, but not on ExifOrientation alone.
            migrationBuilder.CreateIndex(
                name: "IX_NordetiaImage_PixelHash_ExifOrientation",
                table: "NordetiaImage",
                columns: new[] { "PixelHash", "ExifOrientation" });
        }

        /// <summary>
        /// Names must match those used in Up exactly, or the drop fails on rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_NordetiaImage_Status",
                table: "NordetiaImage");

            migrationBuilder.DropIndex(
                name: "IX_NordetiaImage_PixelHash_ExifOrientation",
                table: "NordetiaImage");
        }
    }
}
