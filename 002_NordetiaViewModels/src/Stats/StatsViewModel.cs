/*
 * Builds parts of the Stats page's data-quality reports: it trims long detail and image-id lists
 * to preview sizes, appends full file paths to export lines and sorts them, and finds overlapping
 * faces and likely duplicate people in memory. Export enrichment runs in three steps: every image
 * id is gathered from all items, their absolute paths are fetched in one batched lookup, and then
 * each item's lines are rewritten and reordered. Lines, ExportImageIds and MergeGroups are treated
 * as parallel lists matched by index. Duplicate detection writes its results into
 * DuplicatePeopleNames and DuplicatePeopleCount.
 */
using System.Collections.ObjectModel;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using System.Threading;
using Zejji.Entity;
using NLog;
using Nordetia.Core;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;

namespace Nordetia.ViewModels.Stats
{
    /// <summary>
    /// ViewModel for the Stats page
    /// </summary>
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        private ObservableCollection<string> PreviewDetails(IReadOnlyList<string> all)
        {
            // Always returns a new collection, so the UI never holds the caller's list. A null or
            // empty input gives an empty collection, and longer lists keep only their first
            // UiDetailPreviewCount entries.
            if (all == null || all.Count == 0) return new ObservableCollection<string>();
            if (all.Count <= UiDetailPreviewCount) return new ObservableCollection<string>(all);
            return new ObservableCollection<string>(all.Take(UiDetailPreviewCount));
        }

        private List<long> PreviewImageIds(IReadOnlyList<long> all)
        {
            // Works the same way as PreviewDetails, with UiReviewImagePreviewCount as the cap. The
            // result is always a fresh list.
            if (all == null || all.Count == 0) return new List<long>();
            if (all.Count <= UiReviewImagePreviewCount) return all.ToList();
            return all.Take(UiReviewImagePreviewCount).ToList();
        }

        private static string FormatDataQualityDate(DateTime? value)
            => value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "<none>";

        /// <summary>
        /// Prefers the export lines, which may have been enriched with paths, when there is at
        /// least one. Otherwise it falls back to the plain Details.
        /// </summary>
        private static IList<string> GetReportDetails(DataQualityItem item)
            => (item.ExportDetails is { Count: > 0 }) ? item.ExportDetails : item.Details;

        private async Task EnrichExportDetailsWithFullPathsAsync(IList<DataQualityItem> items, CancellationToken cancellationToken)
        {
            // Ids from every item go into one set so that the path lookup runs once for all items
            // rather than once per item.
            if (items == null || items.Count == 0) return;

            var ids = new HashSet<long>();
            foreach (var item in items)
            {
                CollectExportImageIds(item, ids);
                if (item.ExportDetails == null) continue;
                foreach (var line in item.ExportDetails)
                {
                    // Image ids can also appear only inside the text of a line. The first capture
                    // group of the pattern holds the number, and values that fail to parse or are
                    // not positive are skipped.
                    foreach (Match match in ImageIdInDetailLine.Matches(line ?? string.Empty))
                    {
                        if (long.TryParse(match.Groups[1].Value, out var parsedId) && parsedId > 0)
                            ids.Add(parsedId);
                    }
                }
            }

            // The full map is passed to every item. Each item then picks out only the ids tied to
            // its own lines.
            var paths = await GetFullPathsByImageIdAsync(ids, cancellationToken);
            foreach (var item in items)
                ApplyFullPathsToExportDetails(item, paths);
        }

        /// <summary>
        /// Gathers the positive ids from each id list an item carries, plus every member of each
        /// merge group. Null lists and null groups are skipped, and the set removes duplicates.
        /// </summary>
        private static void CollectExportImageIds(DataQualityItem item, HashSet<long> ids)
        {
            if (item.ExportImageIds != null)
                foreach (var id in item.ExportImageIds)
                    if (id > 0) ids.Add(id);
            if (item.RetryMetadataImageIds != null)
                foreach (var id in item.RetryMetadataImageIds)
                    if (id > 0) ids.Add(id);
            if (item.StaleProxyImageIds != null)
                foreach (var id in item.StaleProxyImageIds)
                    if (id > 0) ids.Add(id);
            if (item.ClearImplausibleMetadataImageIds != null)
                foreach (var id in item.ClearImplausibleMetadataImageIds)
                    if (id > 0) ids.Add(id);
            if (item.MergeGroups == null) return;
            foreach (var group in item.MergeGroups)
            {
                if (group == null) continue;
                foreach (var id in group)
                    if (id > 0) ids.Add(id);
            }
        }

        private static void ApplyFullPathsToExportDetails(DataQualityItem item, IReadOnlyDictionary<long, string> paths)
        {
            // When an item has ids but no lines, one "Image #id" line is made per id. This keeps
            // the lines aligned by index with ExportImageIds.
            var details = item.ExportDetails ?? new List<string>();
            var lineIds = item.ExportImageIds ?? new List<long>();
            if (details.Count == 0 && lineIds.Count > 0)
                details = lineIds.Select(id => $"Image #{id}").ToList();
            if (details.Count == 0) return;

            var enriched = new List<string>(details.Count);
            for (var i = 0; i < details.Count; i++)
            {
                var line = details[i] ?? string.Empty;
                var groupIds = new List<long>();
                // A line's own merge group takes priority over its single ExportImageIds entry.
                // Ids parsed from the line text are added in either case.
                if (item.MergeGroups != null &&
                    i < item.MergeGroups.Count &&
                    item.MergeGroups[i] != null)
                    groupIds.AddRange(item.MergeGroups[i].Where(id => id > 0));
                else if (i < lineIds.Count && lineIds[i] > 0)
                    groupIds.Add(lineIds[i]);

                foreach (Match match in ImageIdInDetailLine.Matches(line))
                {
                    if (long.TryParse(match.Groups[1].Value, out var parsedId) && parsedId > 0)
                        groupIds.Add(parsedId);
                }

                // Each path is added only once and only if the line does not already contain it,
                // ignoring case. For example, "Image #7" with the map {7: "C:\a\b.jpg"} becomes
                // "Image #7 — C:\a\b.jpg". A second pass over the same line adds nothing because
                // the path is now present.
                var fullPaths = groupIds
                    .Distinct()
                    .Select(id => paths.TryGetValue(id, out var path) ? path : null)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Where(path => line.IndexOf(path, StringComparison.OrdinalIgnoreCase) < 0)
                    .ToList();
                if (fullPaths.Count > 0)
                    line = $"{line} — {string.Join(" ; ", fullPaths)}";
                enriched.Add(line);
            }

            item.ExportDetails = enriched;
            // Sorting happens after enrichment because the sort key comes from the paths that were
            // just appended.
            SortExportDetailsByPathThenFileName(item);
        }

        /// <summary>
        /// Sorts export lines (and parallel export metadata) by primary full file path,
        /// then file name, then line text (case-insensitive), for consistent report ordering.
        /// </summary>
        private static void SortExportDetailsByPathThenFileName(DataQualityItem item)
        {
            var details = item?.ExportDetails;
            // Zero or one line needs no reordering.
            if (details == null || details.Count <= 1) return;

            var lineIds = item.ExportImageIds;
            var groups = item.MergeGroups;
            // The parallel lists are reordered only when their length matches the line count. A
            // list of any other length is left untouched.
            var alignedLineIds = lineIds != null && lineIds.Count == details.Count;
            var alignedMergeGroups = groups != null && groups.Count == details.Count;

            // Lines that contain a path come before lines without one. They are then ordered by
            // directory, file name, full path and line text, all ignoring case. The original index
            // breaks any remaining ties, so the result is the same on every run.
            var order = Enumerable
                .Range(0, details.Count)
                .Select(i => new
                {
                    Index = i,
                    Key = GetExportPathSortKey(details[i])
                })
                .OrderBy(x => x.Key.HasPath ? 0 : 1)
                .ThenBy(x => x.Key.Directory, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Key.FileName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Key.Path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => details[x.Index], StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Index)
                .Select(x => x.Index)
                .ToList();

            item.ExportDetails = order.Select(i => details[i]).ToList();

            if (alignedLineIds)
                item.ExportImageIds = order.Select(i => lineIds![i]).ToList();
            if (alignedMergeGroups)
                item.MergeGroups = order.Select(i => groups![i]).ToList();
        }

        /// <summary>
        /// When a line holds several paths, the key uses the one that sorts first by directory and
        /// then by file name. For example, with "C:\b\x.jpg" and "C:\a\y.jpg" it picks
        /// "C:\a\y.jpg".
        /// </summary>
        private static (bool HasPath, string Directory, string FileName, string Path) GetExportPathSortKey(string line)
        {
            string bestPath = null;
            string bestDir = null;
            string bestName = null;

            foreach (Match match in WindowsFilePathRegex.Matches(line ?? string.Empty))
            {
                // Trailing spaces, dots, commas and semicolons are stripped so that separators
                // such as " ; " do not become part of the path. Anything shorter than 3 characters
                // after trimming is ignored.
                var path = match.Value.TrimEnd(' ', '.', ',', ';');
                if (path.Length < 3) continue;

                string dir;
                string name;
                try
                {
                    dir = Path.GetDirectoryName(path) ?? string.Empty;
                    name = Path.GetFileName(path) ?? string.Empty;
                }
                catch
                {
                    // If the path cannot be split into parts, the whole string is used as the
                    // directory so that it can still be sorted.
                    dir = path;
                    name = string.Empty;
                }

                if (bestPath == null ||
                    string.Compare(dir, bestDir, StringComparison.OrdinalIgnoreCase) < 0 ||
                    (string.Equals(dir, bestDir, StringComparison.OrdinalIgnoreCase) &&
                     string.Compare(name, bestName, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    bestDir = dir;
                    bestName = name;
                    bestPath = path;
                }
            }

            // When no path is found, HasPath is false and the key strings are empty, so the line
            // sorts after all lines that have a path.
            return bestPath == null
                ? (false, string.Empty, string.Empty, string.Empty)
                : (true, bestDir, bestName, bestPath);
        }

        private async Task<Dictionary<long, string>> GetFullPathsByImageIdAsync(ICollection<long> imageIds, CancellationToken cancellationToken)
        {
            var result = new Dictionary<long, string>();
            if (imageIds == null || imageIds.Count == 0) return result;

            // Ids are queried in batches of 500 to limit the size of the Contains list in each
            // query. Cancellation is checked before each batch, and each batch opens its own
            // read-only scope.
            const int batchSize = 500;
            var orderedIds = imageIds.Where(id => id > 0).Distinct().ToList();
            for (var offset = 0; offset < orderedIds.Count; offset += batchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batchIds = orderedIds.Skip(offset).Take(batchSize).ToList();
                using var _ = DbContextScopeFactory.CreateReadOnly();
                var images = imageService.GetQueryable()
                    .Where(t => batchIds.Contains(t.Id))
                    .SelectMany(t => t.ImageFiles, (t, f) => new { t.Id, f.LibraryId, RelativePath = f.Path })
                    .ToList();
                foreach (var image in images)
                {
                    // An image can have several files. TryAdd keeps only the first path returned
                    // for each id.
                    result.TryAdd(image.Id, ToAbsoluteImagePath(image.LibraryId, image.RelativePath));
                }
            }

            return result;
        }

        private string ToAbsoluteImagePath(long libraryId, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            try
            {
                // A rooted path is normalised as it is. If it contains characters the path API
                // rejects, the exception is swallowed and the library-relative route below is
                // tried.
                if (Path.IsPathRooted(relativePath))
                    return Path.GetFullPath(relativePath);
            }
            catch
            {
                // fall through to library-relative resolution below
            }

            string libraryPath = null;
            try
            {
                libraryPath = libraryService.GetLibrary(libraryId)?.Path;
            }
            catch
            {
                // ignore and fallback to path as-is
            }

            // If the library or its path is unavailable, the stored relative path is returned with
            // '/' converted to the platform separator. It is not made absolute.
            if (string.IsNullOrWhiteSpace(libraryPath))
                return relativePath.Replace('/', Path.DirectorySeparatorChar);

            try
            {
                // If normalising fails, the combined path is returned without normalisation
                // instead of being dropped.
                return Path.GetFullPath(Path.Combine(libraryPath, relativePath));
            }
            catch
            {
                return Path.Combine(libraryPath, relativePath);
            }
        }

        /// <summary>
        /// In-memory overlap detection between face regions in the same image.
        /// </summary>
        private int ComputeOverlappingRegions(List<string> details, List<long> imageIds)
        {
            var count = 0;
            // People missing from the name map are shown as "?". A person whose name is null is
            // shown as "Person #id".
            var personNameMap = NordetiaDataProvider.People.Values
                .ToDictionary(p => p.Id, p => p.Name ?? $"Person #{p.Id}");
            // Only non-deleted faces that have both an image and a person are considered, and only
            // images with at least two such faces can produce a pair.
            var facesByImage = NordetiaDataProvider.Faces.Values
                .Where(f => !f.Deleted && f.NordetiaImageId.HasValue && f.PersonId.HasValue)
                .GroupBy(f => f.NordetiaImageId.Value)
                .Where(g => g.Count() > 1);

            foreach (var imageGroup in facesByImage)
            {
                var faces = imageGroup.ToList();
                for (var a = 0; a < faces.Count; a++)
                {
                    var rectA = faces[a].ToRectangle();
                    var areaA = (double)rectA.Width * rectA.Height;
                    if (areaA == 0) continue;

                    for (var b = a + 1; b < faces.Count; b++)
                    {
                        // Two regions for the same person are not counted as a conflict.
                        if (faces[a].PersonId == faces[b].PersonId) continue;

                        var rectB = faces[b].ToRectangle();
                        var areaB = (double)rectB.Width * rectB.Height;
                        if (areaB == 0) continue;

                        var intersection = rectA;
                        intersection.Intersect(rectB);
                        if (intersection.Width == 0 || intersection.Height == 0) continue;

                        var intersectionArea = (double)intersection.Width * intersection.Height;
                        // The intersection is divided by the smaller area, so a small face lying
                        // mostly inside a larger one counts. For example, a 40×40 face fully
                        // inside a 100×100 face gives 1600 / 1600 = 100%, which passes the 0.5
                        // threshold.
                        var overlap = intersectionArea / Math.Min(areaA, areaB);
                        if (overlap >= 0.5)
                        {
                            count++;
                            var nameA = personNameMap.ContainsKey(faces[a].PersonId.Value) ? personNameMap[faces[a].PersonId.Value] : "?";
                            var nameB = personNameMap.ContainsKey(faces[b].PersonId.Value) ? personNameMap[faces[b].PersonId.Value] : "?";
                            details.Add($"Image #{imageGroup.Key}: \"{nameA}\" overlaps \"{nameB}\" ({overlap:P0})");
                            if (!imageIds.Contains(imageGroup.Key))
                                imageIds.Add(imageGroup.Key);
                            // After face a finds its first qualifying partner, the inner loop
                            // stops. The count therefore adds at most one per face a, not one per
                            // overlapping pair.
                            break;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// In-memory duplicate-people detection by name similarity.
        /// </summary>
        private void ComputeDuplicatePeople(List<long> affectedImageIds = null)
        {
            // The list is rebuilt from scratch on every call.
            DuplicatePeopleNames.Clear();
            var namedPeople = NordetiaDataProvider.People.Values
                .Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified && !string.IsNullOrEmpty(p.Name))
                .OrderBy(p => p.Name)
                .ToList();
            var duplicateIds = new HashSet<long>();
            int count = 0;

            // Build image lists per person (from normal-status images only)
            Dictionary<long, List<long>> imagesByPerson = null;
            HashSet<long> reviewImageIdSet = null;
            // Review images are gathered only when the caller passes a list. That list is appended
            // to in place, and its current contents seed the set used for the cap.
            if (affectedImageIds != null)
            {
                HashSet<long> normalImageIds;
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    normalImageIds = new HashSet<long>(imageService.GetQueryable()
                        .Where(t => t.Status == NordetiaImageStatus.Normal)
                        .Select(t => t.Id));
                }

                // For each person, this maps to the sorted, distinct ids of Normal-status images
                // in which they have a non-deleted face.
                imagesByPerson = NordetiaDataProvider.Faces.Values
                    .Where(f => !f.Deleted && f.PersonId.HasValue && f.NordetiaImageId.HasValue &&
                                normalImageIds.Contains(f.NordetiaImageId.Value))
                    .GroupBy(f => f.PersonId.Value, f => f.NordetiaImageId.Value)
                    .ToDictionary(g => g.Key, g => g.Distinct().OrderBy(id => id).ToList());
                reviewImageIdSet = new HashSet<long>(affectedImageIds);
            }

            for (int i = 0; i < namedPeople.Count; i++)
            {
                // Matching is greedy: once a person has been paired, they are skipped in all later
                // comparisons. Because people are ordered by name, each person joins at most one
                // reported pair.
                if (duplicateIds.Contains(namedPeople[i].Id)) continue;
                for (int j = i + 1; j < namedPeople.Count; j++)
                {
                    if (duplicateIds.Contains(namedPeople[j].Id)) continue;
                    // Pairs that PersonGroupNaming reports as distinct auto-assigned group members
                    // are never compared.
                    if (PersonGroupNaming.AreDistinctAutoAssignedGroupPeople(namedPeople[i].Name, namedPeople[j].Name)) continue;
                    var sim = FuzzyNameMatcher.CalculateSimilarity(namedPeople[i].Name, namedPeople[j].Name);
                    if (sim >= 0.9)
                    {
                        DuplicatePeopleNames.Add($"#{namedPeople[i].Id} {namedPeople[i].Name}  ↔  #{namedPeople[j].Id} {namedPeople[j].Name}  ({sim:P0})");
                        duplicateIds.Add(namedPeople[i].Id);
                        duplicateIds.Add(namedPeople[j].Id);
                        count++;

                        // Only images in which both people appear are added, and new images stop
                        // being added once the set reaches MaxDuplicatePeopleReviewImages. Pairs
                        // are still counted after the cap is reached.
                        if (affectedImageIds != null && imagesByPerson != null && reviewImageIdSet != null &&
                            reviewImageIdSet.Count < MaxDuplicatePeopleReviewImages)
                        {
                            var imagesPersonOne = imagesByPerson.TryGetValue(namedPeople[i].Id, out var ids1)
                                ? ids1
                                : new List<long>();
                            var imagesPersonTwo = imagesByPerson.TryGetValue(namedPeople[j].Id, out var ids2)
                                ? ids2
                                : new List<long>();
                            var personTwoImageIdSet = new HashSet<long>(imagesPersonTwo);
                            var pairedImageIds = imagesPersonOne.Where(id => personTwoImageIdSet.Contains(id));
                            AddReviewImageIds(pairedImageIds, affectedImageIds, reviewImageIdSet, MaxDuplicatePeopleReviewImages);
                        }
                    }
                }
            }

            if (reviewImageIdSet != null && reviewImageIdSet.Count >= MaxDuplicatePeopleReviewImages)
            {
                logger.Info("Duplicate people review list capped at {0} images.", MaxDuplicatePeopleReviewImages);
            }

            DuplicatePeopleCount = count;
        }
    }
}
