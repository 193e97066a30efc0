/*
 * Builds the report lines and image ids for the statistics view's metadata write failure lists.
 * Each query opens a read-only database scope, left-joins images to their files and groups the
 * rows back to one entry per image. One list covers normal-status images flagged for the sidecar
 * fallback. The other covers normal-status images flagged as failed writes, newest first. Both
 * return a MetadataWriteFailureQueryResult.
 */
using Zejji.Entity;
using MvvmCross.Commands;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Action = System.Action;

namespace Nordetia.ViewModels.Stats
{
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        /// <summary>
        /// Every image returned here counts as a maker-notes case, so the result's flag is set to
        /// true without looking at any row.
        /// </summary>
        private async Task<MetadataWriteFailureQueryResult> GetImagesWithSidecarFallbackAsync(
            CancellationToken cancellationToken)
        {
            using (IDbContextReadOnlyScope scope = DbContextScopeFactory.CreateReadOnly())
            {
                // SelectMany over DefaultIfEmpty works as a left join. An image with two files
                // gives two rows. An image with no files still gives one row, with LibraryId 0 and
                // a null path.
                var result = await imageService.GetQueryable()
                    .AsNoTracking()
                    .Where(t => t.MetadataSidecarFallback &&
                                t.Status == NordetiaImageStatus.Normal)
                    .SelectMany(t => t.ImageFiles.DefaultIfEmpty(), (t, f) => new
                    {
                        t.Id,
                        t.Name,
                        LibraryId = f != null ? f.LibraryId : 0,
                        RelativePath = f != null ? f.Path : null
                    })
                    .ToListAsync(cancellationToken);

                List<string> details = new List<string>();
                List<long> ids = new List<long>();

                // Grouping by Id puts an image with several files back into one report line and
                // one id. The first file's path stands for the image.
                foreach (var group in result.GroupBy(r => r.Id))
                {
                    var first = group.First();
                    ids.Add(first.Id);

                    // When ToAbsoluteImagePath returns null, the line shows the placeholder text
                    // in place of a path.
                    string absolutePath = ToAbsoluteImagePath(first.LibraryId, first.RelativePath) ?? $"<no image file>";
                    string displayName = string.IsNullOrWhiteSpace(first.Name)
                        ? $"Image #{first.Id}"
                        : first.Name;
                    details.Add($"{displayName} — XMP sidecar next to JPEG — {absolutePath}");
                }

                return new MetadataWriteFailureQueryResult
                {
                    Details = details,
                    ImageIds = ids,
                    HasMakerNotesWriteFailures = true
                };
            }
        }

        /// <summary>
        /// Returns one line per image, newest failure first. The maker-notes flag is derived from
        /// the failure data.
        /// </summary>
        private async Task<MetadataWriteFailureQueryResult> GetImagesWithWriteFailedAsync(
            CancellationToken cancellationToken)
        {
            using (IDbContextReadOnlyScope scope = DbContextScopeFactory.CreateReadOnly())
            {
                var result = await imageService.GetQueryable()
                    .AsNoTracking()
                    .Where(t => t.MetadataWriteFailed &&
                                t.Status == NordetiaImageStatus.Normal)
                    .OrderByDescending(t => t.MetadataWriteFailedOn)
                    .SelectMany(t => t.ImageFiles.DefaultIfEmpty(), (t, f) => new
                    {
                        t.Id,
                        t.MetadataWriteFailureCategory,
                        t.MetadataWriteFailureMessage,
                        t.MetadataWriteFailedSections,
                        LibraryId = f != null ? f.LibraryId : 0,
                        RelativePath = f != null ? f.Path : null
                    })
                    .ToListAsync(cancellationToken);

                List<string> details = new List<string>();
                List<long> ids = new List<long>();
                // The flag is true if any row has the category MalformedMakerNotes, or a message
                // containing MakerNotes or Maker notes. All three checks ignore case. Rows
                // repeated by the join cannot change the answer.
                bool hasMakerNotes = result.Any(r =>
                    string.Equals(r.MetadataWriteFailureCategory, "MalformedMakerNotes", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(r.MetadataWriteFailureMessage) &&
                     (r.MetadataWriteFailureMessage.IndexOf("MakerNotes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      r.MetadataWriteFailureMessage.IndexOf("Maker notes", StringComparison.OrdinalIgnoreCase) >= 0)));

                // GroupBy keeps its groups in the order their first rows arrive, so the query's
                // date ordering carries over to details and ids.
                foreach (var group in result.GroupBy(r => r.Id))
                {
                    var first = group.First();
                    ids.Add(first.Id);

                    string absolutePath = ToAbsoluteImagePath(first.LibraryId, first.RelativePath) ?? $"<no image file>";
                    string category = string.IsNullOrWhiteSpace(first.MetadataWriteFailureCategory)
                        ? "MetadataWriteFailed"
                        : first.MetadataWriteFailureCategory;
                    string sections = FormatFailedMetadataSections(first.MetadataWriteFailedSections);
                    string message = CompactExifToolFailureMessage(first.MetadataWriteFailureMessage);
                    string sectionPart = string.IsNullOrEmpty(sections) ? string.Empty : $" [{sections}]";
                    // For example, image 7 with no category and no sections gives "Image #7:
                    // MetadataWriteFailed - message - path".
                    details.Add($"Image #{first.Id}: {category}{sectionPart} - {message} - {absolutePath}");
                }

                return new MetadataWriteFailureQueryResult
                {
                    Details = details,
                    ImageIds = ids,
                    HasMakerNotesWriteFailures = hasMakerNotes
                };
            }
        }
    }

    /// <summary>
    /// Both fields start as empty lists, so readers never get null lists even when no image
    /// matches.
    /// </summary>
    internal class MetadataWriteFailureQueryResult
    {
        public List<string> Details { get; set; } = new List<string>();
        public List<long> ImageIds { get; set; } = new List<long>();
        public bool HasMakerNotesWriteFailures { get; set; }
    }
}
