/*
 * Gathers data-quality findings for the stats workspace by running a fixed series of database
 * checks over images, faces, characters, image files and video chunks. Each check opens its own
 * read-only scope, loads the matching rows and turns each hit into a DataQualityItem through a
 * local collector that drops non-positive ids and repeats of the same category and id. Most checks
 * log a failure, add it to CaughtExceptions and let later checks run. The face check also builds
 * face thumbnails into _imageFaces and, when asked, marks duplicate faces deleted in a writable
 * scope. Results replace DataQualityItems on the dispatcher thread only after every check has
 * finished and no cancellation was requested.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Zejji.Entity;
using Application = System.Windows.Application;
using global::Nordetia.Core.Models;
using global::Nordetia.Core.Services;
using global::Nordetia.Core.Services.Entities;
using global::Nordetia.Core.Services.FileProcessing;
using global::Nordetia.Core.Services.Imaging;
using global::Nordetia.Repository.Enums;
using global::Nordetia.Repository.Models;
using ImageConverter = System.Drawing.ImageConverter;
using WindowsImage = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace Nordetia.ViewModels.Stats;

public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
{
    /// <summary>
    /// Public entry point. If a load is already running, IsLoadingStats makes this call return at
    /// once without doing any work. Because repairDuplicates defaults to true, a caller that omits
    /// it lets the face check write deletions to the database.
    /// </summary>
    public async Task LoadStatsAsync(CancellationToken token = default, bool repairDuplicates = true)
    {
        if (IsLoadingStats)
            return;

        // The flag is set before the await and cleared in finally, so a load that throws or is
        // cancelled still leaves the view model able to load again.
        IsLoadingStats = true;
        try
        {
            await LoadStatsCoreAsync(token, repairDuplicates);
        }
        finally
        {
            IsLoadingStats = false;
        }
    }

    /// <summary>
    /// Runs the checks in this order: metadata write failures, faces and characters, files without
    /// images, files with load errors, face dates, zero-size faces, duplicate files per library,
    /// and unremoved video chunk duplicates. Findings build up in a local list, and the bound
    /// collection is not touched until the end.
    /// </summary>
    private async Task LoadStatsCoreAsync(CancellationToken token, bool repairDuplicates)
    {
        var qualityItems = new List<DataQualityItem>();
        // Keys have the form "category:id". The same id may appear once under each category, but
        // never twice under one category.
        var qualityItemIds = new HashSet<string>();

        // Collects one finding. The id is the deduplication key and must be positive. The optional
        // arguments only fill the matching properties on the item. Severity defaults to "Warning",
        // and no call in this method passes another value.
        void AddQuality(string category, string description, long id, string severity = "Warning", int? count = null, long? imageId = null, long? personId = null, long? faceId = null, long? imageFileId = null, long? chunkId = null, string preview = null, int? libraryId = null)
        {
            // Ids of zero or below are dropped silently. For example, a chunk row with Id 0 never
            // reaches the list.
            if (id <= 0) return;

            var itemKey = $"{category}:{id}";

            // HashSet.Add returns false for a key it has already seen. The first call for a given
            // category and id therefore wins, and any later description for that pair is
            // discarded.
            if (!qualityItemIds.Add(itemKey)) return;

            var item = new DataQualityItem
            {
                Category = category,
                Description = description,
                Severity = severity,
                Id = id,
                ImageId = imageId,
                PersonId = personId,
                FaceId = faceId,
                ImageFileId = imageFileId,
                ChunkId = chunkId,
                Preview = preview,
                Count = count,
                LibraryId = libraryId,
            };

            // Applies any completed action's state to the new item. It is applied again when the
            // list is published, so an action that finishes during the scan is still reflected.
            ApplyCompletedQualityActionState(item);

            qualityItems.Add(item);
        }

        var settingsService = ApplicationServices.Get<IUpgradeSettingsService>();
        var upgradeSettings = settingsService.GetOrAdd();

        #region Images
        {
            // The scope is declared outside the try so that finally can dispose it. If
            // CreateReadOnly throws, scope stays null and the null-conditional call skips
            // disposal.
            IDbContextReadOnlyScope scope = null;
            List<(long Id, string MetadataWriteFailureCategory, string MetadataWriteFailureMessage)> failures;
            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // The filter and projection run in the database, so only images flagged
                // MetadataWriteFailed with Error status come back. Status is cast to int on both
                // sides so the comparison is numeric. The anonymous rows are converted to tuples
                // after ToListAsync.
                failures = (await imageService.GetQueryable()
                    .Where(t => t.MetadataWriteFailed && (int)t.Status == (int)ImageStatus.Error)
                    .Select(t => new
                    {
                        t.Id,
                        t.MetadataWriteFailureCategory,
                        t.MetadataWriteFailureMessage
                    })
                    .ToListAsync(token))
                    .Select(t => (t.Id, t.MetadataWriteFailureCategory, t.MetadataWriteFailureMessage))
                    .ToList();
            }
            finally
            {
                // This block has no catch. A failing query propagates out of LoadStatsCoreAsync
                // once the scope is disposed, and every later check is skipped.
                scope?.Dispose();
            }

            foreach (var item in failures)
            {
                // The description is the failure category, followed by " | message" only when the
                // message is not blank. For example, category "IO" with message "locked" gives "IO
                // | locked". A null category concatenates as an empty string.
                AddQuality(
                    "Failed Metadata Write",
                    item.MetadataWriteFailureCategory + (string.IsNullOrWhiteSpace(item.MetadataWriteFailureMessage) ? "" : $" | {item.MetadataWriteFailureMessage}"),
                    item.Id,
                    imageId: item.Id
                );
            }

            // Awaited after the failures have been read, so the items above come from the rows as
            // they stood before this call.
            await RepairFileMissingMetadataWriteFailuresAsync(token);
        }
        #endregion

        #region Faces

        // Holds the id of every image in the database. It is used below to spot faces whose image
        // no longer exists.
        HashSet<long> validImageIds;
        {
            IDbContextReadOnlyScope scope = null;
            List<TrackedFace> faceRows;
            // Records a thumbnail-building failure so it can be added to CaughtExceptions after
            // the scope is disposed, while the face checks carry on.
            Exception imageFileLoadException = null;

            // Blank or whitespace strings collapse to "<empty>", so null, "" and "  " compare
            // equal in the duplicate test.
            static string SerializeFaceValue(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
            }

            // Renders a region as "X,Y,Width,Height". For example, a rectangle at 10,20 sized 30
            // by 40 becomes "10,20,30,40".
            static string SerializeRectangleValue(Rectangle value)
            {
                return $"{value.X},{value.Y},{value.Width},{value.Height}";
            }

            // Turns a missing id into "<null>", so two null ids compare equal.
            static string SerializeCharacteristicId(long? value)
            {
                return value.HasValue ? value.Value.ToString() : "<null>";
            }

            // Stricter than the grouping key used below. Besides image, name, region, reference
            // size and person, it also requires equal embeddings and an equal AssignedDate. Names
            // are compared after blanks collapse.
            static bool HaveEquivalentFaceDuplicateValues(TrackedFace left, TrackedFace right)
            {
                return SerializeFaceValue(left.Name) ==  SerializeFaceValue(right.Name)
                       && SerializeRectangleValue(left.Coordinates) ==  SerializeRectangleValue(right.Coordinates)
                       && SerializeFaceValue(left.ReferenceSize) ==  SerializeFaceValue(right.ReferenceSize)
                       && SerializeCharacteristicId(left.PersonId) ==  SerializeCharacteristicId(right.PersonId)
                       && SerializeCharacteristicId(left.NordetiaImageId) ==  SerializeCharacteristicId(right.NordetiaImageId)
                       && SerializeFaceValue(left.EmbeddingsData) ==  SerializeFaceValue(right.EmbeddingsData)
                       && left.AssignedDate == right.AssignedDate;
            }

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Loads every image id into memory. Orphan detection below then checks membership
                // locally instead of issuing one query per face.
                validImageIds = new HashSet<long>(await imageService.GetQueryable()
                    .Select(t => t.Id)
                    .ToListAsync(token));

                // Loads all face rows untracked, deleted ones included. Later filters skip deleted
                // faces themselves.
                faceRows = await faceService.GetQueryable()
                    .AsNoTracking()
                    .ToListAsync(token);

                // Failures here only affect thumbnails. They are logged and kept, and the orphan
                // and duplicate checks still run on faceRows.
                try
                {
                    var imageFiles = await imageFileService.GetQueryable()
                        .AsNoTracking()
                        .ToListAsync(token);

                    NordetiaImageFileData.RefreshModels(imageFiles);

                    // Keyed by LoadedImageId, with the thumbnail and its width. ToDictionary
                    // throws on a repeated key, which lands in the catch below and skips all
                    // thumbnails.
                    var loadedImageFiles = imageFiles
                        .Where(file => file.LoadedImageId.HasValue)
                        .ToDictionary(file => file.LoadedImageId!.Value, file => (file.Thumbnail, file.Thumbnail.Width));

                    // Image objects are disposed once the thumbnails have been captured in the
                    // dictionary. The thumbnails themselves stay referenced.
                    foreach (var file in imageFiles.Where(image => image.ImageObject != null))
                        file.ImageObject.Dispose();

                    // Only a guard: the loop below repeats the same deleted and image-id filter
                    // face by face.
                    if (faceRows.Any(f => !f.Deleted && f.NordetiaImageId.HasValue))
                    {
                        foreach (var face in faceRows)
                        {
                            if (face.Deleted || !face.NordetiaImageId.HasValue) continue;
                            if (!loadedImageFiles.TryGetValue(face.NordetiaImageId.Value, out var imageData))
                                continue;
                            // Skips faces with empty, negative or out-of-bounds regions before
                            // cropping. Right is compared against the thumbnail width and Bottom
                            // against the thumbnail height.
                            if (face.Coordinates.IsEmpty || face.Coordinates.X < 0 || face.Coordinates.Y < 0 || face.Coordinates.Right > imageData.Width || face.Coordinates.Bottom > imageData.Thumbnail.Height)
                                continue;
                            // The crop receives the thumbnail width alongside the region. The
                            // result is stored on the untracked face row, and the face is cached
                            // in _imageFaces by id, replacing any earlier entry.
                            var thumbnail = thumbnailService.ExtractFaceThumbnail(imageData.Thumbnail, face.Coordinates, imageData.Width);
                            // Checked after each crop. A cancellation here is raised inside the
                            // inner try.
                            token.ThrowIfCancellationRequested();

                            face.ThumbnailData = thumbnail;
                            _imageFaces[face.Id] = face;
                        }
                    }
                }
                catch (Exception ex)
                {
                    imageFileLoadException = ex;
                    _logger.Error("Failed to load file images for face thumbnails", ex);
                }
            }
            finally
            {
                scope?.Dispose();
            }

            // Added only after the scope has been disposed.
            if (imageFileLoadException != null)
                CaughtExceptions.Add(imageFileLoadException);

            // Orphans are faces that are not deleted and either have no image id or point to an id
            // missing from validImageIds.
            var invalidFaces  = faceRows
                .Where(f => !f.Deleted && (!f.NordetiaImageId.HasValue || !validImageIds.Contains(f.NordetiaImageId.Value)))
                .ToList();

            // Faces sharing image, name, region, reference size and person form a group, and only
            // groups with more than one face count. Names are compared as stored here, so null and
            // "" fall into separate groups.
            var duplicateGroups = faceRows
                .Where(f => !f.Deleted && f.NordetiaImageId.HasValue)
                .GroupBy(f => (f.NordetiaImageId.Value, f.Name, f.Coordinates, f.ReferenceSize, f.PersonId))
                .Where(group => group.Count() > 1)
                .ToList();

            foreach (var group in duplicateGroups)
            {
                // The keeper is the earliest face by AssignedDate, falling back to FoundOn, with
                // undated faces last and ties broken by the lowest Id. For example, face 7 with a
                // date and undated face 3 keep 7 and mark 3 as extra.
                var extraFaces = group
                    .OrderBy(f => f.AssignedDate ?? f.FoundOn ?? DateTime.MaxValue)
                    .ThenBy(f => f.Id)
                    .Skip(1)
                    .ToList();

                // Each group is saved in its own writable scope. Setting Deleted on these
                // in-memory rows also feeds the Deleted filter in duplicateFaces below.
                if (repairDuplicates && extraFaces.Count > 0)
                {
                    using var scope2 = DbContextScopeFactory.Create();
                    foreach (var face in extraFaces)
                    {
                        face.Deleted = true;
                        faceService.Update(face);
                    }

                    // No token is passed, so a group's save is not cancelled by the token once it
                    // starts.
                    await scope2.SaveChangesAsync();
                }
            }

            // Lets a face already reported as orphaned be left out of the duplicate report.
            var invalidFaceIds = new HashSet<long>(invalidFaces.Select(f => f.Id));
            foreach (var f in invalidFaces)
            {
                AddQuality(
                    "Orphaned Faces (Image deleted)",
                    $"Face {f.Id} references image {f.NordetiaImageId?.ToString() ?? "<none>"}",
                    f.Id,
                    faceId: f.Id,
                    personId: f.PersonId,
                    imageId: f.NordetiaImageId
                );
            }

            // Combines every non-keeper in each group with the non-keepers that also match another
            // member under the stricter test. The second set lies within the first, and Distinct
            // collapses the overlap. The keeper is never included.
            var duplicateFaces = duplicateGroups
                .SelectMany(group => group
                    .OrderBy(f => f.AssignedDate ?? f.FoundOn ?? DateTime.MaxValue)
                    .ThenBy(f => f.Id)
                    .Skip(1))
                .Concat(duplicateGroups.SelectMany(group => group
                    .Where(f => f.Id != group.OrderBy(x => x.AssignedDate ?? x.FoundOn ?? DateTime.MaxValue).ThenBy(x => x.Id).First().Id)
                    .Where(o => group.Any(c => c.Id != o.Id && HaveEquivalentFaceDuplicateValues(c, o)))))
                .Distinct()
                .Where(f => !repairDuplicates || f.Deleted == false) // If we're actually removing them we wont be left with this state
                .ToList();

            foreach (var face in duplicateFaces)
            {
                // An orphaned face is reported only under the orphan category, even when it is
                // also a duplicate.
                if (!invalidFaceIds.Contains(face.Id))
                    AddQuality(
                        "Duplicate Faces (Image, name, and region)",
                        $"Face {face.Id} duplicates image {face.NordetiaImageId} region {face.Coordinates.X},{face.Coordinates.Y},{face.Coordinates.Width},{face.Coordinates.Height}",
                        face.Id,
                        faceId: face.Id,
                        personId: face.PersonId,
                        imageId: face.NordetiaImageId
                    );
            }

            HashSet<long> personIdsWithFaces;
            try
            {
                // Runs synchronously, outside the read-only scope disposed above. It has no
                // Deleted filter, so a person counts as having faces even when all of them are
                // deleted.
                personIdsWithFaces = faceService.GetQueryable()
                    .Where(f => f.PersonId.HasValue)
                    .Select(f => f.PersonId.Value)
                    .Distinct()
                    .ToHashSet();
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to read TrackedFaces for character presence check", ex);
                // With an empty set, every loaded person is reported in the loop below.
                personIdsWithFaces = [];
            }

            List<TrackedPerson> persons;
            Exception personLoadException = null;

            try
            {
                // Loads all persons untracked. A failure leaves the list empty, so no character
                // findings are produced.
                persons = await personService.GetQueryable()
                    .AsNoTracking()
                    .ToListAsync(token);
            }
            catch (Exception ex)
            {
                personLoadException = ex;
                _logger.Error("Failed to load TrackedPersons for orphaned character face detection", ex);
                persons = [];
            }

            if (personLoadException != null)
                CaughtExceptions.Add(personLoadException);

            // Reports persons whose id never appears as any face's PersonId.
            foreach (var person in persons.Where(p => !personIdsWithFaces.Contains(p.Id)))
            {
                AddQuality(
                    "Orphaned Faces (Character deleted)",
                    $"Character {person.Id} has no tracked faces",
                    person.Id,
                    personId: person.Id
                );
            }
        }
        #endregion


        #region Files without images
        {
            IDbContextReadOnlyScope scope = null;
            List<(long Id, string LibraryPath, string Path)> filesWithoutImages;
            Exception imageFileLoadException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Selects files that are not deleted and whose NordetiaImageId matches no image
                // row, including files with no image id. No order is applied before the cap of
                // 10,000 rows, so which rows are kept beyond that cap is up to the database.
                filesWithoutImages = (await imageFileService.GetQueryable()
                    .AsNoTracking()
                    .Where(f => !f.Deleted)
                    .Where(f => !imageService.GetQueryable()
                            .Any(image => image.Id == f.NordetiaImageId))
                    .Select(f => new
                    {
                        f.Id,
                        LibraryPath = f.Library.Path,
                        f.Path
                    })
                    .Take(10000)
                    .ToListAsync(token))
                    .Select(f => (f.Id, f.LibraryPath, f.Path))
                    .ToList();
            }
            catch (Exception ex)
            {
                imageFileLoadException = ex;
                _logger.Error("Failed to load image file stats", ex);
                filesWithoutImages = [];
            }
            finally
            {
                scope?.Dispose();
            }

            if (imageFileLoadException != null)
                CaughtExceptions.Add(imageFileLoadException);

            foreach (var file in filesWithoutImages)
            {
                AddQuality(
                    "Files Without Image",
                    file.LibraryPath +"\\"+ file.Path,
                    file.Id,
                    imageFileId: file.Id
                );
            }
        }
        #endregion

        #region Files with load issues
        {
            IDbContextReadOnlyScope scope = null;
            List<(long Id, string LibraryPath, string Path)> loadIssueFiles;
            Exception imageFileLoadException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Keeps files flagged as loaded with an error whose message is null or contains
                // none of the three listed phrases. Only the first 10,000 matches are taken.
                loadIssueFiles = (await imageFileService.GetQueryable()
                    .AsNoTracking()
                    .Where(f => !f.Deleted)
                    .Where(f => f.ImageLoadedWithError
                                && (f.ImageLoadError == null
                                    || (!f.ImageLoadError.Contains("FreeImage reported an error")
                                        && !f.ImageLoadError.Contains("unsupported image format")
                                        && !f.ImageLoadError.Contains("Image contains no image data"))))
                    .Select(f => new
                    {
                        f.Id,
                        LibraryPath = f.Library.Path,
                        f.Path
                    })
                    .Take(10000)
                    .ToListAsync(token))
                    .Select(f => (f.Id, f.LibraryPath, f.Path))
                    .ToList();
            }
            catch (Exception ex)
            {
                imageFileLoadException = ex;
                _logger.Error("Failed to load image load-error stats", ex);
                loadIssueFiles = [];
            }
            finally
            {
                scope?.Dispose();
            }

            if (imageFileLoadException != null)
                CaughtExceptions.Add(imageFileLoadException);

            foreach (var file in loadIssueFiles)
            {
                AddQuality(
                    "Files With Load Issues",
                    $"{file.LibraryPath}{Path.DirectorySeparatorChar}{file.Path}",
                    file.Id,
                    imageFileId: file.Id
                );
            }
        }
        #endregion

        #region Images missing faces
        {
            IDbContextReadOnlyScope scope = null;
            List<(long Id, DateTime? FoundOn, DateTime? AssignedDate)> impossibleFaceDates;
            Exception imageLoadException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Requires both dates to be set, AssignedDate later than now and later than
                // AppStarted, FoundOn after 1970, FoundOn later than AssignedDate, and no
                // thumbnail. Each of the three alternatives includes FoundOn > AssignedDate, and
                // the year guard holds for any such row, so the alternatives reduce to that
                // comparison. The newest 500 are kept.
                impossibleFaceDates = (await faceService.GetQueryable()
                    .AsNoTracking()
                    .Where(f => !f.Deleted)
                    .Where(f => f.AssignedDate != null
                                && f.FoundOn != null
                                && f.AssignedDate > DateTime.Now
                                && (f.FoundOn.Value.Year > 1970
                                    && ((f.FoundOn.Value.Day > 1 && f.AssignedDate.Value.Day > 1 && f.FoundOn > f.AssignedDate)
                                        || (f.FoundOn.Value.Month > 1 && f.AssignedDate.Value.Month > 1 && f.FoundOn > f.AssignedDate)
                                        || (f.FoundOn.Value.Year > 1 && f.AssignedDate.Value.Year > 1 && f.FoundOn > f.AssignedDate))
                                    && f.ThumbnailData == null)
                                && f.AssignedDate > AppStarted)
                    .OrderByDescending(f => f.AssignedDate)
                    .Take(500)
                    .Select(f => new
                    {
                        f.Id,
                        f.FoundOn,
                        f.AssignedDate
                    })
                    .ToListAsync(token))
                    .Select(f => (f.Id, f.FoundOn, f.AssignedDate))
                    .ToList();
            }
            catch (Exception ex)
            {
                imageLoadException = ex;
                _logger.Error("Failed to load NordetiaImages missing faces", ex);
                impossibleFaceDates = [];
            }
            finally
            {
                scope?.Dispose();
            }

            if (imageLoadException != null)
                CaughtExceptions.Add(imageLoadException);

            foreach (var image in impossibleFaceDates)
            {
                AddQuality(
                    "Impossible Face Dates",
                    $"{image.FoundOn}{Path.DirectorySeparatorChar}{image.AssignedDate}",
                    image.Id,
                    imageId: image.Id
                );
            }
        }
        #endregion

        #region Invalid face sizes
        {
            IDbContextReadOnlyScope scope = null;
            List<long> invalidSizes;
            Exception imageLoadException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Matches a zero width or a zero height. Negative sizes are not matched.
                invalidSizes = await faceService.GetQueryable()
                    .AsNoTracking()
                    .Where(f => !f.Deleted)
                    .Where(f => f.Coordinates.Width == 0 || f.Coordinates.Height == 0)
                    .Select(f => f.Id)
                    .ToListAsync(token);
            }
            catch (Exception ex)
            {
                imageLoadException = ex;
                _logger.Error("Failed to load faces with invalid sizes", ex);
                invalidSizes = [];
            }
            finally
            {
                scope?.Dispose();
            }

            if (imageLoadException != null)
                CaughtExceptions.Add(imageLoadException);

            foreach (var faceId in invalidSizes)
            {
                AddQuality(
                    "Invalid Face Sizes",
                    $"Face {faceId} has zero-size bounds",
                    faceId,
                    faceId: faceId
                );
            }
        }
        #endregion

        #region Duplicate files across libraries
        {
            IDbContextReadOnlyScope scope = null;
            List<IGrouping<(string IndexerHash, int LibraryId), (long Id, string IndexerHash, int LibraryId)>> duplicateFiles;
            Exception duplicateFileLoadException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Loads every file that is not deleted with its hash and library, and groups them
                // in memory. A file without a File row gets a null hash.
                var duplicateFileRows = await imageFileService.GetQueryable()
                    .AsNoTracking()
                    .Where(f => !f.Deleted)
                    .Select(f => new
                    {
                        f.Id,
                        IndexerHash = f.File == null ? null : f.File.IndexerHash,
                        f.LibraryId
                    })
                    .ToListAsync(token);

                // Groups by hash within a library, so copies in different libraries never group
                // together. Files with a null hash in the same library do group together. The cap
                // of 10,000 applies to groups, not to files.
                duplicateFiles = duplicateFileRows
                    .Select(f => (f.Id, f.IndexerHash, LibraryId: (int)f.LibraryId))
                    .GroupBy(f => (f.IndexerHash, f.LibraryId))
                    .Where(group => group.Count() > 1)
                    .Take(10000)
                    .ToList();
            }
            catch (Exception ex)
            {
                duplicateFileLoadException = ex;
                _logger.Error("Failed to load duplicate indexer hashes", ex);
                duplicateFiles = [];
            }
            finally
            {
                scope?.Dispose();
            }

            if (duplicateFileLoadException != null)
                CaughtExceptions.Add(duplicateFileLoadException);

            foreach (var group in duplicateFiles)
            {
                foreach (var file in group)
                {
                    // Every file in a group is reported, with Count set to the number of distinct
                    // ids in the group. For example, three files sharing a hash in library 2 give
                    // three items, each with Count 3.
                    AddQuality(
                        "Duplicate Files",
                        $"File hash={file.IndexerHash}",
                        file.Id,
                        count: group.Select(g => g.Id).Distinct().Count(),
                        imageFileId: file.Id,
                        libraryId: file.LibraryId
                    );
                }
            }
        }
        #endregion


        #region Existing video chunk duplicates not removed from File Archives
        {
            IDbContextReadOnlyScope scope = null;
            Exception duplicateChunkException = null;

            try
            {
                scope = DbContextScopeFactory.CreateReadOnly();
                token.ThrowIfCancellationRequested();

                // Collects the PreviousChunkId of every snapshot chunk that has no RemovedDate.
                // Chunk ids in this list are never reported below.
                var removedChunkIds = await tagTrackerSnapshotService.GetQueryable()
                    .AsNoTracking()
                    .SelectMany(snapshot => snapshot.Chunks
                        .Where(chunk => !chunk.RemovedDate.HasValue)
                        .Select(chunk => chunk.PreviousChunkId))
                    .Where(chunkId => chunkId != null)
                    .Select(chunkId => chunkId!.Value)
                    .Distinct()
                    .ToListAsync(token);

                // Keyset paging: each page starts after the highest Id of the previous one.
                long? lastChunkId = null;
                var pageSize = 1000;

                while (true)
                {
                    // Pages are ordered by Id, and the Id filter uses the cursor, so each chunk is
                    // read at most once, in up to 1,000 rows per page.
                    var identityPage = await tagTrackerChunkService.GetQueryable()
                        .AsNoTracking()
                        .OrderBy(chunk => chunk.Id)
                        .ThenBy(chunk => chunk.Watched)
                        .Where(chunk => lastChunkId == null || chunk.Id > lastChunkId.Value)
                        .Take(pageSize)
                        .Select(chunk => new
                        {
                            chunk.Id,
                            chunk.Watched,
                            chunk.PreviousChunkId
                        })
                        .ToListAsync(token);
                    // An empty page means every chunk has been read, which ends the loop.
                    if (identityPage.Count == 0)
                        break;

                    token.ThrowIfCancellationRequested();

                    // Within a page, chunks sharing a PreviousChunkId keep the first in Id order,
                    // and the rest are listed. For example, ids 5, 8 and 12 sharing previous chunk
                    // 4 list 8 and 12, unless they appear in removedChunkIds. Only chunks in the
                    // same page are compared.
                    var duplicateChunkIds = identityPage
                        .Where(chunk => chunk.PreviousChunkId.HasValue)
                        .GroupBy(chunk => chunk.PreviousChunkId!.Value)
                        .Select(group => group.Skip(1).Select(chunk => chunk.Id))
                        .SelectMany(ids => ids)
                        .Where(id => !removedChunkIds.Contains(id))
                        .ToList();

                    if (duplicateChunkIds.Count > 0)
                    {
                        // A second query fetches tag and title only for the ids being reported.
                        var chunkPage = await tagTrackerChunkService.GetQueryable()
                            .AsNoTracking()
                            .Where(chunk => duplicateChunkIds.Contains(chunk.Id))
                            .Select(chunk => new
                            {
                                chunk.Id,
                                chunk.Tag,
                                chunk.Title
                            })
                            .ToListAsync(token);

                        foreach (var chunk in chunkPage)
                        {
                            token.ThrowIfCancellationRequested();
                            AddQuality(
                                "Duplicate Video Chunks Not Removed",
                                $"Chunk {chunk.Id} with tag {chunk.Tag} and title {chunk.Title}",
                                chunk.Id,
                                chunkId: chunk.Id,
                                preview: chunk.Tag
                            );
                        }
                    }

                    // Moves the cursor to the last Id of this page.
                    lastChunkId = identityPage[^1].Id;
                }
            }
            catch (Exception ex)
            {
                duplicateChunkException = ex;
                _logger.Error("Failed to load tag tracker chunk duplicate stats", ex);
            }
            finally
            {
                scope?.Dispose();
            }

            if (duplicateChunkException != null)
                CaughtExceptions.Add(duplicateChunkException);
        }
        #endregion

        // A cancelled run publishes nothing, so the previous list stays on screen.
        if (token.IsCancellationRequested)
            return;

        // The collection is replaced on the dispatcher thread. Invoke blocks the calling thread
        // until the update finishes.
        Dispatcher.Invoke((Action)(() =>
        {
            DataQualityItems.Clear();
            foreach (var item in qualityItems)
            {
                ApplyCompletedQualityActionState(item);
                DataQualityItems.Add(item);
            }

            // Raised once, after the list has been replaced, so the total matches the published
            // items.
            RaisePropertyChanged(nameof(TotalDataQualityIssues));
        }));
    }

    /// <summary>
    /// Maps each image id to the absolute path of one of its files. Null or empty input returns an
    /// empty dictionary. Ids of zero or below and repeats are dropped, and the rest are queried in
    /// batches of 400. Exceptions propagate after the scope is disposed.
    /// </summary>
    private async Task<Dictionary<long, string>> TryBuildQualityImagePreviews(ICollection<long>? imageIds, CancellationToken cancellationToken = default)
    {
        var previews = new Dictionary<long, string>();
        if (imageIds == null || imageIds.Count == 0) return previews;

        IDbContextReadOnlyScope readOnlyScope = null;
        try
        {
            readOnlyScope = DbContextScopeFactory.CreateReadOnly();
            foreach (var chunk in imageIds.Where(id => id > 0).Distinct().Chunk(400))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkIds = chunk.ToList();
                // SelectMany pairs each image with each of its files, so an image with no files
                // yields no rows and is absent from the result.
                var rows = await imageService.GetQueryable()
                    .AsNoTracking()
                    .Where(t => chunkIds.Contains(t.Id))
                    .SelectMany(t => t.ImageFiles, (t, f) => new
                    {
                        ImageId = t.Id,
                        f.LibraryId,
                        f.Path
                    })
                    .ToListAsync(cancellationToken);

                foreach (var row in rows)
                {
                    // The first file returned for an image wins, and the query sets no order.
                    if (previews.ContainsKey(row.ImageId)) continue;
                    var absolutePath = ToAbsoluteImagePath(row.LibraryId, row.Path);
                    // Blank paths are skipped, so an image whose files all resolve to blank paths
                    // has no entry.
                    if (!string.IsNullOrWhiteSpace(absolutePath)) previews[row.ImageId] = absolutePath!;
                }
            }
        }
        finally
        {
            readOnlyScope?.Dispose();
        }

        return previews;
    }
}
