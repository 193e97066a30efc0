/*
 * Adds seven columns to NordetiaImage that record the state of a failed metadata write for each
 * image, plus an index on the failure flag. Non-null columns carry defaults so rows that exist
 * when Up runs get a valid value, while the nullable ones start as null. Down removes the index
 * before dropping the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations {
  /// <summary>
  /// Adds per-image metadata write failure state to NordetiaImage; Down reverses every column and the
  /// index added by Up.
  /// </summary>
  [DbContext(typeof(NordetiaDataContext))]
  [Migration("20260608170000_AddMetadataWriteFailureTracking")]
  public class AddMetadataWriteFailureTracking : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
      // Default false marks every image that already exists as having no failed write.
      migrationBuilder.AddColumn<bool>(
        name: "MetadataWriteFailed",
        table: "NordetiaImage",
        nullable: false,
        defaultValue: false);

      // Existing rows start at a count of zero, which matches the false flag above.
      migrationBuilder.AddColumn<int>(
        name: "MetadataWriteFailureCount",
        table: "NordetiaImage",
        nullable: false,
        defaultValue: 0);

      // The explicit null default leaves existing rows with no failure time.
      migrationBuilder.AddColumn<DateTime>(
        name: "MetadataWriteFailedOn",
        table: "NordetiaImage",
        nullable: true,
        defaultValue: new DateTime?());

      // The category is capped at 100 characters, and the message below is capped at 2000.
      migrationBuilder.AddColumn<string>(
        name: "MetadataWriteFailureCategory",
        table: "NordetiaImage",
        maxLength: 100,
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "MetadataWriteFailureMessage",
        table: "NordetiaImage",
        maxLength: 2000,
        nullable: true);

      // Existing rows get zero, since the column is non-null.
      migrationBuilder.AddColumn<int>(
        name: "MetadataWriteFailedSections",
        table: "NordetiaImage",
        nullable: false,
        defaultValue: 0);

      migrationBuilder.AddColumn<DateTime>(
        name: "MetadataWriteFailureSourceLastWriteTimeUtc",
        table: "NordetiaImage",
        nullable: true);

      // Indexes the flag so rows can be selected by their failure state.
      migrationBuilder.CreateIndex(
        name: "IX_NordetiaImage_MetadataWriteFailed",
        table: "NordetiaImage",
        column: "MetadataWriteFailed");
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
      // The index is dropped first because it is built on MetadataWriteFailed, which is dropped
      // next.
      migrationBuilder.DropIndex(
        name: "IX_NordetiaImage_MetadataWriteFailed",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailed",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailureCount",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailedOn",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailureCategory",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailureMessage",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailedSections",
        table: "NordetiaImage");

      migrationBuilder.DropColumn(
        name: "MetadataWriteFailureSourceLastWriteTimeUtc",
        table: "NordetiaImage");
    }
  }
}
