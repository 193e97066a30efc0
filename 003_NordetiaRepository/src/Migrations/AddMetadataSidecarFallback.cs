using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations {
  /// <summary>
  ///   Adds the persisted sticky metadata-sidecar-fallback flag
  ///   to <c>NordetiaImage</c>.
  ///
  ///   <para>
  ///     The schema change is non-null + default 0 (false).
  ///   </para>
  ///
  ///   <para>
  ///     The migration also runs a one-shot Up-method backfill:
  ///     existing NordetiaImage rows that already carry a non-null
  ///     <c>ImageFile.SidecarFileLastWriteTimeUtc</c> are marked
  ///     as sticky, unless a Settings row has
  ///     <c>NonDestructiveMetadataMode = 1</c>.
  ///   </para>
  /// </summary>
  [DbContext(typeof(NordetiaDataContext))]
  [Migration("20260913180000_AddMetadataSidecarFallback")]
  public class AddMetadataSidecarFallback : Migration {
    /// <summary>
    /// The column must exist before the backfill UPDATE below sets it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) {
      migrationBuilder.AddColumn<bool>(
        name: "MetadataSidecarFallback",
        table: "NordetiaImage",
        nullable: false,
        defaultValue: false);

      // Backfill: rows of type 1 and status 0 that have a non-null
      // ImageFile.SidecarFileLastWriteTimeUtc on any file are
      // flagged, skipped entirely when a Settings row stores
      // NonDestructiveMetadataMode = 1.
      migrationBuilder.Sql(@"
UPDATE NordetiaImage
SET MetadataSidecarFallback = 1
WHERE Type = 1
  AND Status = 0
  AND EXISTS (
    SELECT 1 FROM ImageFile f
    WHERE f.NordetiaImageId = NordetiaImage.Id
      AND f.SidecarFileLastWriteTimeUtc IS NOT NULL)
  AND NOT EXISTS (
    SELECT 1 FROM Settings s
    WHERE s.NonDestructiveMetadataMode = 1);");
    }

    /// <summary>
    /// Down drops only the column; the backfilled flags are lost and are recomputed only by running
    /// Up again.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
      migrationBuilder.DropColumn(
        name: "MetadataSidecarFallback",
        table: "NordetiaImage");
    }
  }
}
