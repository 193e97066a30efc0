/*
 * Runs a fixed sequence of data-quality checks over faces, people and images, and publishes each
 * result as a DataQualityItem row. LoadInternalStatistics either opens its own loading session
 * (progress bar plus a task-report entry) or joins one that is already showing. Each check runs in
 * its own try/catch: a failure other than cancellation is logged as a warning, and the remaining
 * checks still run. Each check writes a count property on the view model and fills local lists of
 * ids and text lines. Those lists are packed into items, enriched with full paths, and swapped
 * into DataQualityItems on the main thread. The finally block tears down the loading session only
 * when this call opened it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zejji.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Stats
{
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        /// <summary>
        /// Returns once every check has run, or throws through the cancellation path when the token
        /// fires. Count properties are assigned as each check finishes, so bound counts can change
        /// before DataQualityItems is replaced at the end. Count properties are not reset at the
        /// start, so a check that fails before assigning its count keeps the value it held before
        /// this call.
        /// </summary>
        private async Task LoadInternalStatistics(CancellationToken cancellationToken, bool loadImageFaceStats = false)
        {
            // If another loader has already set IsLoading, this call reports into that session and
            // must not reset it. startedLoading records which case applies, so the finally block
            // only undoes what this call set up.
            var startedLoading = !IsLoading;
            if (startedLoading)
            {
                // The step counter is zeroed together with LoadingProgress = 0 below, so the
                // counter and the bar start from the same point, with the bar's maximum at
                // DataQualityStepCount.
                loadingStep = 0;
                InvokeOnMainThread(() =>
                {
                    IsLoading = true;
                    IsLoadingIndeterminate = false;
                    LoadingProgress = 0;
                    LoadingProgressMax = DataQualityStepCount;
                    LoadingStatus = Resources.Strings.Stats_Loading_Statistics;
                }, true);

                // The reporter and task id are held in fields rather than locals so the finally
                // block can complete the same task. They are only created on the path where
                // startedLoading is true.
                qualityScanReporter = Mvx.IoCProvider.Resolve<ITaskReportingService>();
                qualityScanTaskId = qualityScanReporter.GetTaskId();
                qualityScanReporter.ReportOngoingEvent(
                    qualityScanTaskId,
                    Resources.Strings.Stats_Loading_Statistics,
                    Resources.Strings.Stats_Task_Category_Quality_Scan);

                // Yield once so the loading-state repaint can run.
                await Task.Yield();
            }

            try
            {
                // Checked once before any query runs, so a token that is already canceled skips
                // every check and goes straight to the finally block.
                cancellationToken.ThrowIfCancellationRequested();

                // These three lists are filled together, one entry per orphaned face, so index i
                // in each refers to the same face.
                var orphanedFaceNames = new List<string>();
                var orphanedFaceIds = new List<long>();
                var orphanedFaceImageIds = new List<long>();

                // Data quality: orphaned faces — face row points at a missing/deleted image
                try
                {
                    // Every check opens by announcing its label, with the token passed along. In
                    // each catch below, RethrowIfCanceled runs before the warning is logged, so a
                    // cancellation surfaces to the caller instead of being recorded as a failed
                    // check.
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_OrphanedFaces, cancellationToken);
                    HashSet<long> validImageIds;
                    HashSet<long> deletedImageIds;
                    // Both id sets are materialised inside the read-only scope. The face filtering
                    // after it works only on in-memory data.
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        // Images are split by Status. Normal images are valid targets. Every other
                        // status goes to deletedImageIds, which is used only to choose the wording
                        // of the reason text.
                        validImageIds = new HashSet<long>(
                            imageService.GetQueryable().Where(img => img.Status == NordetiaImageStatus.Normal).Select(img => img.Id));
                        deletedImageIds = new HashSet<long>(
                            imageService.GetQueryable().Where(img => img.Status != NordetiaImageStatus.Normal).Select(img => img.Id));
                    }
                    // A face is orphaned when it has no image id, or when its image id is not
                    // among the Normal images. Because || short-circuits, the `?? 0` is only
                    // evaluated for a non-null id, so 0 is never looked up. Example: face 7 on
                    // image 12, whose status is not Normal, is orphaned and reported as
                    // soft-deleted. Face 8 on image 99, which has no row, is orphaned and reported
                    // as missing.
                    var orphanedFaces = NordetiaDataProvider.Faces.Values
                        .Where(f => f.NordetiaImageId == null || !validImageIds.Contains(f.NordetiaImageId ?? 0))
                        .ToList();
                    // Set before the loop, so the count stays correct even if building a detail
                    // line later throws.
                    OrphanedFacesCount = orphanedFaces.Count;
                    foreach (var face in orphanedFaces)
                    {
                        orphanedFaceIds.Add(face.Id);
                        // "unnamed" means the person exists but has a null Name. "unidentified"
                        // means the face has no PersonId, or that id is absent from the People
                        // dictionary.
                        var personName = face.PersonId.HasValue && NordetiaDataProvider.People.ContainsKey(face.PersonId.Value)
                            ? NordetiaDataProvider.People[face.PersonId.Value].Name ?? "unnamed"
                            : "unidentified";
                        // Soft-deleted here means the image row exists but its status is not
                        // Normal. A face with no image id never takes this branch.
                        bool imageSoftDeleted = face.NordetiaImageId.HasValue && deletedImageIds.Contains(face.NordetiaImageId.Value);
                        string reason = imageSoftDeleted
                            ? $"image #{face.NordetiaImageId} was soft-deleted (likely after a duplicate merge)"
                            : $"missing image #{face.NordetiaImageId}";
                        orphanedFaceNames.Add($"Face #{face.Id} ({personName}) — {reason}");
                        // A face without an image id adds 0, so this list keeps exactly one entry
                        // per orphaned face.
                        orphanedFaceImageIds.Add(face.NordetiaImageId ?? 0);
                    }
                }
                catch (Exception exOrphaned)
                {
                    // If the failure happens partway through the loop, the entries added so far
                    // stay in the lists and are still published below.
                    RethrowIfCanceled(exOrphaned);
                    logger.Warn(exOrphaned, "DQ check failed: OrphanedFaces");
                }

                // Data quality: faces missing thumbnails
                var missingThumbIds = new List<long>();
                var missingThumbNames = new List<string>();
                var missingThumbImageIds = new List<long>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_MissingThumbnails, cancellationToken);
                    // Unlike the orphan check, faces flagged Deleted are excluded here. Only live
                    // faces with a null ThumbnailId are counted.
                    var missingThumbFaces = NordetiaDataProvider.Faces.Values
                        .Where(f => !f.Deleted && f.ThumbnailId == null)
                        .ToList();
                    MissingThumbnailFacesCount = missingThumbFaces.Count;
                    missingThumbIds = missingThumbFaces.Select(f => f.Id).ToList();
                    // Built from the same ordered list as missingThumbIds, with 0 for a face
                    // without an image, so both lists line up one-to-one.
                    missingThumbImageIds = missingThumbFaces.Select(f => f.NordetiaImageId ?? 0).ToList();
                    // These lines carry only the face id. The item built for this check sets no
                    // Details, so they appear only in the export.
                    missingThumbNames = missingThumbIds.Select(id => $"Face #{id}").ToList();
                }
                catch (Exception exThumb)
                {
                    RethrowIfCanceled(exThumb);
                    logger.Warn(exThumb, "DQ check failed: MissingThumbnails");
                }

                // Data quality: people with no faces linked
                var zeroFacePersonIds = new List<long>();
                var zeroFaceNames = new List<string>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_ZeroFacePeople, cancellationToken);
                    // Only non-deleted faces count as links. A person whose only faces are flagged
                    // Deleted is therefore reported as having zero faces. Example: person 5 with a
                    // single Deleted face appears in zeroFacePeople.
                    var personIdsWithFaces = new HashSet<long>(
                        NordetiaDataProvider.Faces.Values.Where(f => !f.Deleted && f.PersonId.HasValue).Select(f => f.PersonId!.Value));
                    var zeroFacePeople = NordetiaDataProvider.People.Values
                        .Where(p => !personIdsWithFaces.Contains(p.Id))
                        .ToList();
                    ZeroFacePeopleCount = zeroFacePeople.Count;
                    zeroFacePersonIds = zeroFacePeople.Select(p => p.Id).ToList();
                    // Names that are null, empty or whitespace are shown as "unnamed".
                    zeroFaceNames = zeroFacePeople
                        .Select(p => $"Person #{p.Id} ({(string.IsNullOrWhiteSpace(p.Name) ? "unnamed" : p.Name)})")
                        .ToList();
                }
                catch (Exception exZero)
                {
                    RethrowIfCanceled(exZero);
                    logger.Warn(exZero, "DQ check failed: ZeroFacePeople");
                }

                // Data quality: images still pending processing (Version > Processed)
                var pendingIds = new List<long>();
                var pendingImageIds = new List<long>();
                var pendingNames = new List<string>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_PendingProcessing, cancellationToken);
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        // An image is pending when its Version is ahead of Processed and it is
                        // still Normal. Example: Version 3 with Processed 2 is listed; Version 3
                        // with Processed 3 is not. The query runs asynchronously inside the scope
                        // and observes the token.
                        var pendingList = await imageService.GetQueryable()
                            .Where(t => t.Version > t.Processed && t.Status == NordetiaImageStatus.Normal)
                            .Select(t => t.Id)
                            .ToListAsync(cancellationToken);
                        PendingProcessingCount = pendingList.Count;
                        // The PreviewImageIds result becomes the item's AffectedImageIds, while
                        // the full list is kept for ExportImageIds and the export text.
                        pendingIds = PreviewImageIds(pendingList);
                        pendingImageIds = pendingList;
                        pendingNames = pendingList.Select(id => $"Image #{id}").ToList();
                    }
                }
                catch (Exception exPending)
                {
                    RethrowIfCanceled(exPending);
                    logger.Warn(exPending, "DQ check failed: PendingProcessing");
                }

                // Data quality: images flagged with a date discrepancy between camera/EXIF date and
                // another source.
                var dateDiscPreviewIds = new List<long>();
                var dateDiscExportImageIds = new List<long>();
                var dateDiscExportDetails = new List<string>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_DateDiscrepancies, cancellationToken);
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        // Only rows already flagged with HasDateDiscrepancy are listed; this check
                        // does not compare the dates itself. The projection loads just the id and
                        // the two dates needed for the detail line.
                        var discrepantRows = await imageService.GetQueryable()
                            .Where(t => t.HasDateDiscrepancy)
                            .Select(t => new { t.Id, t.ImageDate, t.AlternateImageDate })
                            .ToListAsync(cancellationToken);

                        DateDiscrepancyCount = discrepantRows.Count;
                        // The full id list feeds both the export and
                        // ResolveDateDiscrepancyImageIds, so the fix action covers every flagged
                        // image, not just the preview subset.
                        dateDiscExportImageIds = discrepantRows.Select(t => t.Id).ToList();
                        dateDiscPreviewIds = PreviewImageIds(dateDiscExportImageIds);
                        // One line per image shows both dates through FormatDataQualityDate, in
                        // the same order as the id list.
                        dateDiscExportDetails = discrepantRows.Select(t =>
                            $"Image #{t.Id} — camera/EXIF: {FormatDataQualityDate(t.ImageDate)}; other: {FormatDataQualityDate(t.AlternateImageDate)}").ToList();
                    }
                }
                catch (Exception exDateDisc)
                {
                    RethrowIfCanceled(exDateDisc);
                    logger.Warn(exDateDisc, "DQ check failed: DateDiscrepancies");
                }

                // Data quality: overlapping face regions on the same image
                var overlappingRegionNames = new List<string>();
                var overlappingImageIds = new List<long>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_OverlappingRegions, cancellationToken);
                    // The helper is handed both empty lists to fill, and its return value becomes
                    // the count, so the count and the list lengths can differ.
                    OverlappingRegionsCount = ComputeOverlappingRegions(overlappingRegionNames, overlappingImageIds);
                }
                catch (Exception exOverlap)
                {
                    RethrowIfCanceled(exOverlap);
                    logger.Warn(exOverlap, "DQ check failed: OverlappingRegions");
                }

                // Data quality: duplicate people
                var duplicatePeopleFaceImageIds = new List<long>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_DuplicatePeople, cancellationToken);
                    // Unlike the other checks, this item's count and text come from the
                    // DuplicatePeopleCount and DuplicatePeopleNames members when the item is
                    // built, not from locals. Only the image id list is passed in here.
                    ComputeDuplicatePeople(duplicatePeopleFaceImageIds);
                }
                catch (Exception exDuplicatePeople)
                {
                    RethrowIfCanceled(exDuplicatePeople);
                    logger.Warn(exDuplicatePeople, "DQ check failed: DuplicatePeople");
                }

                // Data quality: images with identical pixel hashes (unmerged duplicates)
                var unmergedDupNames = new List<string>();
                var unmergedDupImageIds = new List<long>();
                var mergeGroups = new List<List<long>>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_UnmergedDuplicates, cancellationToken);
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        // Only Normal images with a non-empty PixelHash take part. Rows without a
                        // hash can never be grouped as duplicates.
                        var imagesWithHash = await imageService.GetQueryable()
                            .Where(t => t.Status == NordetiaImageStatus.Normal && t.PixelHash != null && t.PixelHash != "")
                            .Select(t => new { t.Id, t.PixelHash, t.ExifOrientation })
                            .ToListAsync(cancellationToken);
                        // The grouping key pairs the hash with ExifOrientation, so the same pixels
                        // stored under different orientations are not treated as duplicates.
                        // Groups of one are dropped.
                        var dupGroups = imagesWithHash
                            .GroupBy(t => new { t.PixelHash, t.ExifOrientation })
                            .Where(g => g.Count() > 1)
                            .ToList();
                        var totalDupImages = 0;
                        foreach (var dupGroup in dupGroups)
                        {
                            // Ids are sorted ascending, so each merge group and its text line list
                            // the lowest id first.
                            var ids = dupGroup.Select(t => t.Id).OrderBy(id => id).ToList();
                            // Each group adds its size minus one, counting the surplus copies
                            // rather than all members. Example: groups {4, 9, 15} and {20, 31}
                            // give 2 + 1 = 3, while unmergedDupImageIds holds all five ids.
                            totalDupImages += ids.Count - 1;
                            // MergeGroups keeps the per-group structure that the flat id list
                            // loses; the fix action receives it through the item.
                            mergeGroups.Add(ids);
                            foreach (var id in ids)
                            {
                                if (!unmergedDupImageIds.Contains(id))
                                    unmergedDupImageIds.Add(id);
                            }
                            // One text line per group, not per image, so the line count equals the
                            // number of groups.
                            unmergedDupNames.Add($"Duplicate hash and list of image ids: [{string.Join(", ", ids)}]");
                        }
                        UnmergedDuplicateImagesCount = totalDupImages;
                    }
                }
                catch (Exception exDups)
                {
                    RethrowIfCanceled(exDups);
                    logger.Warn(exDups, "DQ check failed: UnmergedDuplicates");
                }

                // Data quality: pending photo metadata write retries
                var metadataWriteFailureNames = new List<string>();
                var metadataWriteFailurePreviewIds = new List<long>();
                var metadataWriteFailureImageIds = new List<long>();
                var metadataWriteFailuresHasMakerNotes = false;
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_MetadataWriteFailures, cancellationToken);

                    // Drop leftover FileMissing flags before querying the remaining failures.
                    var clearedLegacyRows = await RepairFileMissingMetadataWriteFailuresAsync(cancellationToken);
                    if (clearedLegacyRows > 0)
                    {
                        logger.Info("Cleared {0} leftover FileMissing metadata write failure flag(s) during data quality refresh.", clearedLegacyRows);
                    }

                    // The result bundles the detail lines, the affected image ids and a flag
                    // marking MakerNotes-related failures. The count below comes from the detail
                    // lines, not from the ids.
                    var result = await GetImagesWithWriteFailedAsync(cancellationToken);

                    MetadataWriteFailuresCount = result.Details.Count;
                    metadataWriteFailureNames.AddRange(result.Details);
                    metadataWriteFailureImageIds = result.ImageIds;
                    // The full id list goes to export and to RetryMetadataImageIds; only this
                    // preview list goes to AffectedImageIds.
                    metadataWriteFailurePreviewIds = PreviewImageIds(result.ImageIds);
                    // This flag alone decides whether the item below gets a help link and label.
                    metadataWriteFailuresHasMakerNotes = result.HasMakerNotesWriteFailures;
                }
                catch (Exception exXmp)
                {
                    RethrowIfCanceled(exXmp);
                    logger.Warn(exXmp, "DQ check failed: MetadataWriteFailures");
                }

                // Data quality: photos whose metadata was saved via the .aae sidecar fallback.
                var sidecarFallbackNames = new List<string>();
                var sidecarFallbackImageIds = new List<long>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_MetadataSidecarFallback, cancellationToken);
                    var result = await GetImagesWithSidecarFallbackAsync(cancellationToken);

                    // As with write failures, the count is the number of detail lines returned.
                    MetadataSidecarFallbackCount = result.Details.Count;
                    sidecarFallbackNames.AddRange(result.Details);
                    sidecarFallbackImageIds = result.ImageIds;
                }
                catch (Exception exSidecar)
                {
                    RethrowIfCanceled(exSidecar);
                    logger.Warn(exSidecar, "DQ check failed: MetadataSidecarFallback");
                }

                // Data quality: rotated images whose cached proxy JPEG is stale, so its displayed
                // rotation may disagree with the file metadata.
                var staleHeicProxyImageIds = new List<long>();
                var staleHeicProxyNames = new List<string>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_StaleRotatedProxies, cancellationToken);

                    // The scan only runs while no upgrade setting exists under this key. Once the
                    // setting exists, the lists stay empty and the count below is 0.
                    var upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
                    var orientationUpgradeDone = await upgradeSettingsService
                        .GetUpgradeSettingWithKey("HEIC_PROXY_ORIENTATION_FIX_2026");
                    if (orientationUpgradeDone == null)
                    {
                        var fileUtilities = Mvx.IoCProvider.Resolve<IImageFileUtilities>();
                        var jpegConverter = Mvx.IoCProvider.Resolve<IJpegImageConverter>();

                        using (DbContextScopeFactory.CreateReadOnly())
                        {
                            // ImageFiles is included because each file's library and path are
                            // needed to find it on disk. Only Normal images with orientation 6 or
                            // 8 are loaded.
                            var staleCandidates = await imageService.GetQueryable()
                                .Include(t => t.ImageFiles)
                                .Where(t => t.Status == NordetiaImageStatus.Normal
                                            && (t.ExifOrientation == 6 || t.ExifOrientation == 8))
                                .ToListAsync(cancellationToken);

                            foreach (var image in staleCandidates)
                            {
                                var stale = false;
                                // A null ImageFiles collection is treated as having no files, so
                                // the image is never flagged.
                                var files = image.ImageFiles ?? Enumerable.Empty<ImageFile>();
                                foreach (var file in files)
                                {
                                    Library library;
                                    try
                                    {
                                        // A file whose library cannot be resolved is skipped, and
                                        // the remaining files of the same image are still checked.
                                        library = libraryService.GetLibrary(file.LibraryId);
                                    }
                                    catch
                                    {
                                        continue;
                                    }

                                    var sourceFilePath = Path.Combine(library.Path, file.Path);
                                    // A source file that is not on disk cannot have its proxy
                                    // compared, so it is skipped.
                                    if (!File.Exists(sourceFilePath))
                                        continue;

                                    var proxyJpgPath = fileUtilities.GetProxyJpegFilePath(sourceFilePath);
                                    // A file counts only when its proxy exists and the converter
                                    // reports the proxy stale. The first such file ends the inner
                                    // loop, so each image is listed at most once.
                                    if (File.Exists(proxyJpgPath) && jpegConverter.IsProxyConversionStale(sourceFilePath, proxyJpgPath))
                                    {
                                        stale = true;
                                        break;
                                    }
                                }

                                if (!stale)
                                    continue;

                                staleHeicProxyImageIds.Add(image.Id);
                                // The text shows the image's first resolved path plus its
                                // orientation value.
                                staleHeicProxyNames.Add($"{ResolveFirstImagePath(image)} (orientation={image.ExifOrientation})");
                            }
                        }
                    }

                    // Assigned even when the upgrade gate skipped the scan, so the count is 0 in
                    // that case.
                    StaleRotatedHeicProxiesCount = staleHeicProxyImageIds.Count;
                }
                catch (Exception exHeicOrientation)
                {
                    RethrowIfCanceled(exHeicOrientation);
                    logger.Warn(exHeicOrientation, "DQ check failed: StaleRotatedHeicProxies");
                }

                // Data quality: implausible/corrupt metadata text in the image's text fields.
                var implausibleTextNames = new List<string>();
                var implausibleTextImageIds = new List<long>();
                try
                {
                    await ReportDataQualityCheck(Resources.Strings.DataQuality_ImplausibleMetadataText, cancellationToken);
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        // The database filter keeps only Normal images with at least one of the
                        // nine text fields non-empty. Images whose fields are all blank are never
                        // loaded.
                        var candidates = await imageService.GetQueryable()
                            .Where(t => t.Status == NordetiaImageStatus.Normal
                                        && ((t.Title != null && t.Title != "")
                                            || (t.Description != null && t.Description != "")
                                            || (t.Author != null && t.Author != "")
                                            || (t.Copyright != null && t.Copyright != "")
                                            || (t.LocationTitle != null && t.LocationTitle != "")
                                            || (t.AddressCountry != null && t.AddressCountry != "")
                                            || (t.AddressRegion != null && t.AddressRegion != "")
                                            || (t.AddressCity != null && t.AddressCity != "")
                                            || (t.AddressLine != null && t.AddressLine != "")))
                            .Select(t => new
                            {
                                t.Id,
                                t.Name,
                                t.Title,
                                t.Description,
                                t.Author,
                                t.Copyright,
                                t.LocationTitle,
                                t.AddressCountry,
                                t.AddressRegion,
                                t.AddressCity,
                                t.AddressLine
                            })
                            .ToListAsync(cancellationToken);

                        foreach (var candidate in candidates)
                        {
                            // Returns the names of the fields judged implausible. An image is
                            // listed only when at least one field is returned.
                            var suspectFields = GetImplausibleMetadataFieldNames(
                                candidate.Title, candidate.Description, candidate.Author,
                                candidate.Copyright, candidate.LocationTitle,
                                candidate.AddressCountry, candidate.AddressRegion,
                                candidate.AddressCity, candidate.AddressLine);

                            if (suspectFields.Count == 0)
                                continue;

                            implausibleTextImageIds.Add(candidate.Id);
                            // Falls back to the id when Name is blank. Example: image 42 with no
                            // name and two suspect fields gives "image #42 — " followed by those
                            // two field names.
                            var displayName = string.IsNullOrWhiteSpace(candidate.Name) ? $"image #{candidate.Id}" : candidate.Name;
                            implausibleTextNames.Add($"{displayName} — {string.Join(", ", suspectFields)}");
                        }
                    }

                    ImplausibleMetadataTextCount = implausibleTextImageIds.Count;
                }
                catch (Exception exImplausibleText)
                {
                    RethrowIfCanceled(exImplausibleText);
                    logger.Warn(exImplausibleText, "DQ check failed: ImplausibleMetadataText");
                }

                // Last progress step, reported after every check and before the items are
                // assembled.
                await ReportLoadProgressAsync(Resources.Strings.Stats_Loading_Finishing, cancellationToken);

                // Checked again here so that a cancellation arriving after the last check leaves
                // the existing DataQualityItems untouched.
                cancellationToken.ThrowIfCancellationRequested();

                // One item per check, in the same order the checks ran. Fix and delete actions are
                // enabled only when the count is above zero. Each action receives the full id list
                // gathered for its check.
                var itemsToPopulate = new List<DataQualityItem>
                {
                    new DataQualityItem
                    {
                        // Orphaned faces offer delete rather than fix, with DeleteFaceIds taken
                        // from the list aligned with the detail lines.
                        Label = Resources.Strings.DataQuality_OrphanedFaces,
                        Count = OrphanedFacesCount,
                        Details = PreviewDetails(orphanedFaceNames),
                        ExportDetails = orphanedFaceNames,
                        ExportImageIds = orphanedFaceImageIds,
                        CanDelete = OrphanedFacesCount > 0,
                        DeleteFaceIds = orphanedFaceIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_MissingThumbnails,
                        Count = MissingThumbnailFacesCount,
                        ExportDetails = missingThumbNames,
                        ExportImageIds = missingThumbImageIds,
                        CanFix = MissingThumbnailFacesCount > 0,
                        FixFaceIds = missingThumbIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_ZeroFacePeople,
                        Count = ZeroFacePeopleCount,
                        Details = PreviewDetails(zeroFaceNames),
                        ExportDetails = zeroFaceNames,
                        CanDelete = ZeroFacePeopleCount > 0,
                        DeletePersonIds = zeroFacePersonIds,
                        DeleteActionLabel = "Remove"
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_PendingProcessing,
                        Count = PendingProcessingCount,
                        AffectedImageIds = pendingIds,
                        ExportDetails = pendingNames,
                        ExportImageIds = pendingImageIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_DateDiscrepancies,
                        Count = DateDiscrepancyCount,
                        Details = PreviewDetails(dateDiscExportDetails),
                        AffectedImageIds = dateDiscPreviewIds,
                        ExportDetails = dateDiscExportDetails,
                        ExportImageIds = dateDiscExportImageIds,
                        CanFix = DateDiscrepancyCount > 0,
                        FixActionLabel = Resources.Strings.DataQuality_FixAction_ResolveDates,
                        ResolveDateDiscrepancyImageIds = dateDiscExportImageIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_OverlappingRegions,
                        Count = OverlappingRegionsCount,
                        Details = PreviewDetails(overlappingRegionNames),
                        ExportDetails = overlappingRegionNames,
                        ExportImageIds = overlappingImageIds,
                        AffectedImageIds = PreviewImageIds(overlappingImageIds)
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_DuplicatePeople,
                        Count = DuplicatePeopleCount,
                        Details = PreviewDetails(DuplicatePeopleNames),
                        ExportDetails = DuplicatePeopleNames.ToList(),
                        AffectedImageIds = duplicatePeopleFaceImageIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_UnmergedDuplicates,
                        Count = UnmergedDuplicateImagesCount,
                        Details = PreviewDetails(unmergedDupNames),
                        ExportDetails = unmergedDupNames,
                        ExportImageIds = unmergedDupImageIds,
                        AffectedImageIds = PreviewImageIds(unmergedDupImageIds),
                        CanFix = UnmergedDuplicateImagesCount > 0,
                        MergeGroups = mergeGroups
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_MetadataWriteFailures,
                        Count = MetadataWriteFailuresCount,
                        Details = PreviewDetails(metadataWriteFailureNames),
                        ExportDetails = metadataWriteFailureNames,
                        ExportImageIds = metadataWriteFailureImageIds,
                        AffectedImageIds = metadataWriteFailurePreviewIds,
                        CanFix = MetadataWriteFailuresCount > 0,
                        FixActionLabel = Resources.Strings.DataQuality_FixAction_Retry,
                        RetryMetadataImageIds = metadataWriteFailureImageIds,
                        // Failures on raw camera files are almost certainly proprietary MakerNote data
                        // that ExifTool cannot write — point users at the docs.
                        HelpUrl = metadataWriteFailuresHasMakerNotes ? "https://exiftool.sourceforge.net/faq.html#Q15" : null,
                        HelpLinkLabel = metadataWriteFailuresHasMakerNotes ? Resources.Strings.DataQuality_LearnMore_MakerNotes : null
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_MetadataSidecarFallback,
                        Count = MetadataSidecarFallbackCount,
                        Details = PreviewDetails(sidecarFallbackNames),
                        ExportDetails = sidecarFallbackNames,
                        ExportImageIds = sidecarFallbackImageIds,
                        AffectedImageIds = PreviewImageIds(sidecarFallbackImageIds),
                        // Sidecar fallbacks share the MakerNote documentation link.
                        HelpUrl = MetadataSidecarFallbackCount > 0 ? "https://exiftool.sourceforge.net/faq.html#Q15" : null,
                        HelpLinkLabel = MetadataSidecarFallbackCount > 0 ? Resources.Strings.DataQuality_LearnMore_MakerNotes : null
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_StaleRotatedProxies,
                        Count = StaleRotatedHeicProxiesCount,
                        Details = PreviewDetails(staleHeicProxyNames),
                        ExportDetails = staleHeicProxyNames,
                        ExportImageIds = staleHeicProxyImageIds,
                        AffectedImageIds = PreviewImageIds(staleHeicProxyImageIds),
                        CanFix = StaleRotatedHeicProxiesCount > 0,
                        FixActionLabel = Resources.Strings.DataQuality_FixAction_FixAndRescan,
                        StaleProxyImageIds = staleHeicProxyImageIds
                    },
                    new DataQualityItem
                    {
                        Label = Resources.Strings.DataQuality_ImplausibleMetadataText,
                        Count = ImplausibleMetadataTextCount,
                        Details = PreviewDetails(implausibleTextNames),
                        ExportDetails = implausibleTextNames,
                        ExportImageIds = implausibleTextImageIds,
                        AffectedImageIds = PreviewImageIds(implausibleTextImageIds),
                        CanFix = ImplausibleMetadataTextCount > 0,
                        FixActionLabel = Resources.Strings.DataQuality_FixAction_Clear,
                        ClearImplausibleMetadataImageIds = implausibleTextImageIds
                    }
                };

                // Runs on the complete item list before it is published, so the export text
                // already holds full paths when the rows appear.
                await EnrichExportDetailsWithFullPathsAsync(itemsToPopulate, cancellationToken);

                // Clear and AddRange run in one awaited main-thread call, so the bound collection
                // is replaced in a single dispatch and the summary log below follows it.
                await InvokeOnMainThreadAsync(() =>
                {
                    DataQualityItems.Clear();
                    DataQualityItems.AddRange(itemsToPopulate);
                }, awaitMemberAccessing: true);

                // Reads the count properties, so a check that failed before assigning its count is
                // logged with whatever value that property already held.
                logger.Info(
                    $"Data quality: Orphaned={OrphanedFacesCount}, MissingThumb={MissingThumbnailFacesCount}, " +
                    $"ZeroFace={ZeroFacePeopleCount}, Pending={PendingProcessingCount}, DateDisc={DateDiscrepancyCount}, " +
                    $"Overlapping={OverlappingRegionsCount}, DupPeople={DuplicatePeopleCount}, UnmergedDupImages={UnmergedDuplicateImagesCount}, " +
                    $"MetadataWriteFailures={MetadataWriteFailuresCount}, SidecarFallback={MetadataSidecarFallbackCount}, " +
                    $"StaleRotatedProxies={StaleRotatedHeicProxiesCount}, " +
                    $"ImplausibleMetadataText={ImplausibleMetadataTextCount}");
            }
            finally
            {
                // Runs after success, failure or cancellation alike, but only when this call
                // opened the loading session; a joined session is left for its owner to close.
                if (startedLoading)
                {
                    // Always release the task report, hourglass and status.
                    if (qualityScanReporter != null && qualityScanTaskId > 0)
                    {
                        // The fields are cleared after completing the task, so a later call that
                        // opens a session starts without a stale reporter or id.
                        qualityScanReporter.TaskCompleted(qualityScanTaskId);
                        qualityScanReporter = null;
                        qualityScanTaskId = 0;
                    }
                    // LoadingProgress and LoadingProgressMax are left as they are; only the busy
                    // flags and the status text are reset.
                    await InvokeOnMainThreadAsync(() =>
                    {
                        IsLoading = false;
                        LoadingStatus = string.Empty;
                        IsLoadingIndeterminate = false;
                    }, awaitMemberAccessing: true);
                }
            }
        }
    }
}
