/*
 * Keeps a catalog of NordetiaImage rows and their ImageFile rows in step with image files on disk,
 * on top of the generic entity service's database scopes and ambient context. Creation reads the
 * image attributes from disk or takes them from an ImportableImage cache, builds one ImageFile
 * with a library-relative path, and adds the image with its Version raised. Processing and
 * metadata writing find pending work by comparing Version with Processed and MetadataVersion with
 * MetadataProcessed. Lookup turns a file path into a library and relative path, and falls back to
 * physical-file matching that rewrites short-name rows. Methods that call GetAmbientDbContext
 * directly need a scope opened by the caller, while the Execute... helpers open their own.
 */
namespace Nordetia.Core.Services.Entities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Core.Services.Import;
    using Core.Services.Imaging;
    using global::Nordetia.Repository;
    using global::Nordetia.Repository.Enums;
    using global::Nordetia.Repository.Models;

    using Microsoft.EntityFrameworkCore;

    using NLog;

    using Utility;

    using Zejji.Entity;

    /// <summary>
    /// Entity service for NordetiaImage that adds path-based lookup, hash lookup, pending-work
    /// queries and bulk status or version stamping to the generic add and update operations.
    /// </summary>
    public class NordetiaImageService : GenericEntityService<NordetiaImage, NordetiaDataContext>, INordetiaImageService
    {
        /// <summary>
        /// The reader holds the file it was initialized with: Initialize takes the path and returns
        /// the file type, and ReadImageAttributes takes no path, so the two calls must run in that
        /// order for the same file.
        /// </summary>
        private readonly IImageMetadataReader imageMetadataReader;
        private readonly ILibraryService libraryService;
        private readonly IImageFileUtilities imageFileUtilities;

        public NordetiaImageService(
            IDbContextScopeFactory dbContextScopeFactory,
            IAmbientDbContextLocator ambientDbContextLocator,
            IImageMetadataReader imageMetadataReader,
            ILibraryService libraryService,
            IImageFileUtilities imageFileUtilities)
            : base(dbContextScopeFactory, ambientDbContextLocator, nameof(NordetiaImageService))
        {
            this.imageMetadataReader = imageMetadataReader;
            this.libraryService = libraryService;
            this.imageFileUtilities = imageFileUtilities;
        }

        public Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, string filePath, string pixelHash)
        {
            // Resolves the library by id and hands off to the Library overload, so both overloads
            // share the same path handling and validation.
            Library library = libraryService.GetLibrary(libraryId);
            return CreateNewNordetiaImage(library, filePath, pixelHash);
        }

        public async Task<NordetiaImage> CreateNewNordetiaImage(Library library, string filePath, string pixelHash)
        {
            Logger.Debug("CreateNewImageFile() Begin. Path=> '{0}'", filePath);
            // The path is normalized in two steps: any long-path prefix is stripped, and the
            // result goes through GetLongPathIfAvailable. The stored relative path and name come
            // from this normalized form, while disk access uses the adjusted form on the next
            // line.
            string normalizedFilePath = IOUtilities.GetLongPathIfAvailable(PathAdapter.StripLongPathPrefix(filePath));
            string ioFilePath = PathAdapter.GetAdjustedPath(normalizedFilePath);
            // Initialize must run before ReadImageAttributes below; the file type it returns is
            // checked before any attributes are read.
            var fileType = imageMetadataReader.Initialize(ioFilePath);

            // Unsupported types stop the import here, before any attributes are read or any row is
            // built.
            if (!fileType.IsSupportedFileType()) throw new Exception($"Unsupported file format {fileType}");

            // Read the metadata, via the loaded metadata extractor library
            // The instantiation in the application code base should already have determined the
            // correct and most performant libary to read the metadata attributes
            var imageAttributes = imageMetadataReader.ReadImageAttributes();

            // A zero width or height is treated as an unreadable image; the exception stops
            // creation, so no ImageFile or NordetiaImage row is added.
            if (imageAttributes.Width == 0 || imageAttributes.Height == 0)
                throw new InvalidOperationException($"Unable to read width or height from image! " +
                                                    $"Width={imageAttributes.Width}, Height={imageAttributes.Height}");

            // The ImageFile stores its path relative to the library root. For example, library
            // path C:\Photos and file C:\Photos\Trips\a.jpg give a Path of Trips\a.jpg and a Name
            // of a.jpg, and the two file timestamps are read from disk through the adjusted path.
            var imageFile = new ImageFile
            {
                LibraryId = library.Id,
                Path = IOUtilities.MakeRelativePath(normalizedFilePath, library.Path),
                Name = Path.GetFileName(normalizedFilePath),
                FileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(ioFilePath),
                FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(ioFilePath),
            };

            // ProcessedDate starts null and Status starts Normal, which lets the
            // pending-processing query below find the new image once its Version exceeds
            // Processed.
            NordetiaImage nordetiaImage = new NordetiaImage
            {
                // Populate the NordetiaImage attributes
                Name = imageFile.Name,
                Type = fileType,
                Width = imageAttributes.Width,
                Height = imageAttributes.Height,
                ExifOrientation = (int)imageAttributes.Orientation,
                ImageDate = imageAttributes.DateTaken,
                ImageDatePrecision = InferDatePrecision(imageAttributes.DateTaken),
                ImageMetadataDate = imageAttributes.MetadataDate,
                FileSize = imageAttributes.FileSize,
                PixelHash = pixelHash,
                CreatedOn = DateTime.Now,
                ProcessedDate = null,
                Status = NordetiaImageStatus.Normal
            };
            nordetiaImage.Version += 1; // Trigger a metadata sync to read Titles and Keywords
            // The new image owns exactly one ImageFile at creation; both are added together by
            // AddAsync.
            nordetiaImage.ImageFiles.Add(imageFile);

            // AddAsync persists the image, so the Id written to the log below is the one assigned
            // on insert.
            await AddAsync(nordetiaImage);
            Logger.Debug(
                "CreateNewNordetiaImage created image Id={0}, PixelHash={1}, ImageDate={2}, ImageMetadataDate={3}",
                nordetiaImage.Id,
                nordetiaImage.PixelHash,
                nordetiaImage.ImageDate.HasValue ? nordetiaImage.ImageDate.Value.ToString("o") : "<null>",
                nordetiaImage.ImageMetadataDate.HasValue ? nordetiaImage.ImageMetadataDate.Value.ToString("o") : "<null>");
            // The returned entity is the same instance that was added, with its single ImageFile
            // attached.
            return nordetiaImage;
        }

        /// <summary>
        /// Hydration counterpart of CreateNewNordetiaImage(Library, filePath, pixelHash). Reads
        /// everything from the supplied ImportableImage cache (attributes, file path, timestamps).
        /// </summary>
        public Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, ImportableImage importableImage)
        {
            // Same hand-off pattern as the path-based overload: resolve the library by id, then
            // delegate.
            Library library = libraryService.GetLibrary(libraryId);
            return CreateNewNordetiaImage(library, importableImage);
        }

        public async Task<NordetiaImage> CreateNewNordetiaImage(Library library, ImportableImage importableImage)
        {
            // The stored path is taken from the cached ImportableImage with only the long-path
            // prefix stripped. No metadata reader is used on this path: the type, size, dates and
            // orientation all come from the cache.
            string normalizedImportPath = PathAdapter.StripLongPathPrefix(importableImage.Path);
            string ioImportPath = PathAdapter.GetAdjustedPath(normalizedImportPath);

            // Only the file creation and last-write timestamps are read from disk, through the
            // adjusted path.
            var imageFile = new ImageFile
            {
                LibraryId = library.Id,
                Path = IOUtilities.MakeRelativePath(normalizedImportPath, library.Path),
                Name = Path.GetFileName(normalizedImportPath),
                FileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(ioImportPath),
                FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(ioImportPath),
            };

            // The width and height check happens after the ImageFile object is built but before
            // anything is added, so a failure here still leaves the database untouched.
            if (importableImage.ImageAttributes.Width == 0 || importableImage.ImageAttributes.Height == 0)
                throw new InvalidOperationException($"Unable to read width or height from image! " +
                    $"Width={importableImage.ImageAttributes.Width}, Height={importableImage.ImageAttributes.Height}");

            // The pixel hash is the cached hash bytes formatted as a hex string through
            // FormatAsHexString, so it must match the format used by the path-based overload's
            // pixelHash argument for hash lookups to agree.
            var nordetiaImage = new NordetiaImage
            {
                Name = imageFile.Name,
                Type = importableImage.ImageAttributes.FileType,
                Width = importableImage.ImageAttributes.Width,
                Height = importableImage.ImageAttributes.Height,
                ExifOrientation = (int)importableImage.ImageAttributes.Orientation,
                ImageDate = importableImage.ImageAttributes.DateTaken,
                ImageDatePrecision = InferDatePrecision(importableImage.ImageAttributes.DateTaken),
                ImageMetadataDate = importableImage.ImageAttributes.MetadataDate,
                FileSize = importableImage.ImageAttributes.FileSize,
                PixelHash = importableImage.Hash.FormatAsHexString(),
                CreatedOn = DateTime.Now,
                ProcessedDate = null,
                Status = NordetiaImageStatus.Normal
            };
            // Raising Version here has the same effect as in the path-based overload: the image
            // counts as pending for processing.
            nordetiaImage.Version += 1;
            nordetiaImage.ImageFiles.Add(imageFile);

            await AddAsync(nordetiaImage);
            return nordetiaImage;
        }

        /// <summary>
        /// Updates an existing NordetiaImage's attributes using pre-populated ImageAttributes,
        /// avoiding a second full metadata read when BuildImageMetadata is reused.
        /// </summary>
        public async Task UpdateNordetiaImageAttributes(
            NordetiaImage existingImage,
            string newPixelHash,
            ImageAttributes newAttributes)
        {
            // Mutates the tracked entity in place and saves it with UpdateAsync; the width and
            // height check below runs first, so invalid attributes leave the entity unchanged.
            Logger.Debug("UpdateNordetiaImageAttributes() Begin. ImageId: {0}", existingImage.Id);

            if (newAttributes.Width == 0 || newAttributes.Height == 0)
                throw new InvalidOperationException($"Unable to read width or height from image! " +
                    $"Width={newAttributes.Width}, Height={newAttributes.Height}");

            // The old dates and version are captured before being overwritten, because they are
            // only needed for the debug log written after the update.
            DateTime? oldMetadataDate = existingImage.ImageMetadataDate;
            DateTime? oldImageDate = existingImage.ImageDate;
            int oldVersion = existingImage.Version;
            // Every attribute read from the file is replaced, including the pixel hash and the
            // date precision. The date precision is derived again from the new DateTaken rather
            // than kept from before.
            existingImage.Width = newAttributes.Width;
            existingImage.Height = newAttributes.Height;
            existingImage.ExifOrientation = (int)newAttributes.Orientation;
            existingImage.ImageMetadataDate = newAttributes.MetadataDate;
            existingImage.ImageDate = newAttributes.DateTaken;
            existingImage.ImageDatePrecision = InferDatePrecision(newAttributes.DateTaken);
            existingImage.FileSize = newAttributes.FileSize;
            existingImage.PixelHash = newPixelHash;
            // Raising Version and clearing ProcessedDate puts the image back into the
            // pending-processing set found by GetLibraryIdsWithPendingProcessing.
            existingImage.Version += 1;
            existingImage.ProcessedDate = null;

            // Clear the failure record so the image can be retried.
            existingImage.MetadataWriteFailed = false;
            // The failure category, message and time are cleared together with the flag set just
            // above, so the metadata-dirty queries no longer treat this image as a recorded
            // failure.
            existingImage.MetadataWriteFailureCategory = null;
            existingImage.MetadataWriteFailureMessage = null;
            existingImage.MetadataWriteFailedOn = null;
            // Resetting the failure source timestamp as well means the dirty queries fall back to
            // the plain MetadataVersion > MetadataProcessed test for this image.
            existingImage.MetadataWriteFailedSections = MetadataSections.None;
            existingImage.MetadataWriteFailureSourceLastWriteTimeUtc = null;

            Logger.Debug(
                "UpdateNordetiaImageAttributes updated image Id={0}: OldMetadataDate={1}, NewMetadataDate={2}, OldImageDate={3}, NewImageDate={4}, OldVersion={5}, NewVersion={6}",
                existingImage.Id,
                oldMetadataDate.HasValue ? oldMetadataDate.Value.ToString("o") : "<null>",
                existingImage.ImageMetadataDate.HasValue ? existingImage.ImageMetadataDate.Value.ToString("o") : "<null>",
                oldImageDate.HasValue ? oldImageDate.Value.ToString("o") : "<null>",
                existingImage.ImageDate.HasValue ? existingImage.ImageDate.Value.ToString("o") : "<null>",
                oldVersion,
                existingImage.Version);

            // UpdateAsync persists every change made above in one update.
            await UpdateAsync(existingImage);
        }

/// <summary>
/// Resolves the library from the path itself, for callers that do not know which library holds the
/// file.
/// </summary>
public NordetiaImage GetNordetiaImage(string filePath)
{
    // A null path is rejected up front; an unresolvable library returns null instead of throwing.
    if (filePath == null) throw new ArgumentNullException(nameof(filePath));

    string normalizedFilePath = PathAdapter.StripLongPathPrefix(filePath);
    var library = libraryService.FindLibraryFromPath(normalizedFilePath);

    if (library == null)
    {
        // Less confusing than an NRE. Caller should have decided which library this file belongs to first.
        Logger.Debug("GetNordetiaImage('{0}') could not resolve a library from the path. Returning null.", normalizedFilePath);
        return null;
    }
    // The already-stripped path is passed on, and the Library overload strips and normalizes it
    // again before matching.
    return GetNordetiaImage(library, normalizedFilePath);
}

        public NordetiaImage GetNordetiaImage(long libraryId, string filePath)
        {
            // Resolves the library by id and then uses the same lookup as the other overloads.
            Library library = libraryService.GetLibrary(libraryId);
            return GetNordetiaImage(library, filePath);
        }

        /// <summary>
        /// Attempts to find a NordetiaImage in a specified library that has previously been imported, or returns the
        /// matching image that has since been moved. Returns NULL if no match is found in the database.
        /// </summary>
public NordetiaImage GetNordetiaImage(Library library, string filePath)
{
    // Both arguments are required. Because the context used below is the ambient one, the caller
    // must already have opened a scope.
    if (library == null) throw new ArgumentNullException(nameof(library));
    if (filePath == null) throw new ArgumentNullException(nameof(filePath));

    // Normalization matches CreateNewNordetiaImage(Library, ...), so a relative path computed here
    // compares equal to the Path stored at creation.
    string normalizedFilePath = IOUtilities.GetLongPathIfAvailable(PathAdapter.StripLongPathPrefix(filePath));
    string relativePath = IOUtilities.MakeRelativePath(normalizedFilePath, library.Path);
    
    var dbContext = GetAmbientDbContext();
    // Matching is case-insensitive: the relative path is lowercased here, and the stored paths are
    // lowercased inside each query.
    string relativePathLower = relativePath.ToLower();
    ImageFile imageFile = null;

    // A sidecar .xmp path is matched against its image file rather than against a row of its own.
    // The extension comparison is ordinal, so only the exact text ".xmp" takes this branch.
    if (Path.GetExtension(normalizedFilePath) == ".xmp")
    {
        // Dropping the last three characters keeps the trailing dot. For example, trips\a.xmp
        // becomes trips\a. and is compared with each stored path cut just after its last dot, so
        // trips\a.jpg also gives trips\a. and matches.
        relativePathLower = relativePathLower.Substring(0, relativePathLower.Length - 3);

        // Streamlined: Looking for previously or currently imported image files
        try
        {
            // For a stored path with no dot, LastIndexOf returns -1, so the cut length is Max(1,
            // 0) = 1 and only the first character is compared. Any exception from this query is
            // swallowed and leaves imageFile null.
            imageFile = dbContext.ImageFiles
                .Where(i => i.LibraryId == library.Id &&
                            i.Path.Substring(0, Math.Max(1, i.Path.LastIndexOf('.') + 1)).ToLower() == relativePathLower)
                .FirstOrDefault();
        }
        catch
        {
            // Gracefully ignore and continue on if one of the XMP Files added names in unexpected manner
        }
    }
    else
    {
        // Prefer exact relative-path match first
        imageFile = dbContext.ImageFiles
            .Where(i => i.LibraryId == library.Id && i.Path.ToLower() == relativePathLower)
            .FirstOrDefault();

        // Fallback: same physical file, different relative path representation (e.g. 8dot3 short name).
        // A short-name catalog row is corrected so future scans use the long path.
        if (imageFile == null)
        {
            // Match by filename, then test for the same physical file.
            string fileNameLower = Path.GetFileName(normalizedFilePath).ToLower();

            // Candidates are every row in the library with the same file name, ignoring case. They
            // are loaded into memory because the physical-file test below runs on the loaded list.
            List<ImageFile> sameName = dbContext.ImageFiles
                .Where(i => i.LibraryId == library.Id && i.Name.ToLower() == fileNameLower)
                .ToList();

            // The first candidate whose library-rooted path points at the same physical file as
            // the requested path wins, even if its stored text differs.
            imageFile = sameName.FirstOrDefault(i =>
                IOUtilities.PathsReferToSamePhysicalFile(Path.Combine(library.Path, i.Path), normalizedFilePath));

            // The stored row is rewritten only when it looks like a DOS 8.3 short name; a physical
            // match on any other path text is returned without changes.
            if (imageFile != null && IOUtilities.LooksLikeDos8Dot3Path(imageFile.Path))
            {
                // Other rows that claim the target path, or the same physical file, are removed
                // first. Only then can the kept row take the relative path without clashing with
                // another row in the same library.
                VacateConflictingImageFilePaths(
                    dbContext,
                    library,
                    imageFile,
                    relativePath,
                    normalizedFilePath);

                // The path and name changes are made on a tracked entity of the ambient context.
                // This method does not save them; they are written when that context is saved.
                imageFile.Path = relativePath;
                imageFile.Name = Path.GetFileName(normalizedFilePath);
            }
        }
    }

    // Add .Include eager loads
    return imageFile != null
        ? dbContext.NordetiaImages
            .Include(t => t.ImageFiles)
            .FirstOrDefault(t => t.Id == imageFile.NordetiaImageId)
        : null;
}

        /// <summary>
        /// Removes the ImageFile rows, other than keep, that would collide with keep taking
        /// desiredRelativePath, and marks images that lose their last file as Removed. It only
        /// changes tracked entities and never saves.
        /// </summary>
        private static void VacateConflictingImageFilePaths(
            NordetiaDataContext dbContext,
            Library library,
            ImageFile keep,
            string desiredRelativePath,
            string absolutePath)
        {
            // Missing arguments or a blank desired path make this a silent no-op, so the caller's
            // path rewrite still goes ahead.
            if (dbContext == null || library == null || keep == null || string.IsNullOrWhiteSpace(desiredRelativePath))
                return;

            var desiredLower = desiredRelativePath.ToLowerInvariant();
            var nameLower = Path.GetFileName(desiredRelativePath).ToLowerInvariant();

            // The database query is a broad prefilter on the same relative path, the same file
            // name, or any path containing a tilde. The owning image and its files are included so
            // the status check below can see every remaining file.
            List<ImageFile> conflicting = dbContext.ImageFiles
                .Include(f => f.NordetiaImage)
                .ThenInclude(t => t.ImageFiles)
                .Where(f => f.LibraryId == library.Id &&
                            f.Id != keep.Id &&
                            (f.Path.ToLower() == desiredLower ||
                             f.Name.ToLower() == nameLower ||
                             f.Path.Contains("~")))
                .ToList();

            foreach (ImageFile other in conflicting)
            {
                // The final test runs in memory: a candidate is removed only if it has the same
                // path text ignoring case, or resolves to the same physical file as absolutePath.
                // Other prefiltered rows are skipped.
                bool samePath = string.Equals(other.Path, desiredRelativePath, StringComparison.OrdinalIgnoreCase);
                bool sameFile = IOUtilities.PathsReferToSamePhysicalFile(Path.Combine(library.Path, other.Path), absolutePath);
                if (!samePath && !sameFile)
                    continue;

                // LibraryId + Path is unique. Free the slot — do not wire both rows to one short name.
                other.Path = "__alias_removed_" + other.Id;
                // The row is taken out of its image's ImageFiles collection before being removed
                // from the set, so the Any() check below sees the updated collection.
                other.NordetiaImage?.ImageFiles.Remove(other);
                dbContext.ImageFiles.Remove(other);

                // An image whose last file row was removed here is marked Removed rather than
                // deleted, so its catalog data stays in place.
                if (other.NordetiaImage != null && !other.NordetiaImage.ImageFiles.Any() &&
                    other.NordetiaImage.Status != NordetiaImageStatus.Removed)
                    other.NordetiaImage.Status = NordetiaImageStatus.Removed;
            }
        }

        

        /// <summary>
        /// Returns an IQueryable containing all of the Images database file objects links
        /// at the specified path for the specified library, including subfolders or not.
        /// </summary>
        /// <returns>ALL imported ImageFiles
        /// that exist at the specified path.</returns>
        public IQueryable<ImageFile> GetNordetiaImageFilesInFolder(long libraryId, string folderPath, bool includeSubFolders)
        {
            // A non-empty folder path gets a backslash ending through WithEnding and is
            // lowercased, to match the lowercased stored relative paths. An empty folder path
            // stays empty and so refers to the library root.
            if (!string.IsNullOrEmpty(folderPath))
                folderPath = folderPath.WithEnding(@"\").ToLower();

            // The returned query is bound to the ambient context and is not executed here, so it
            // must be enumerated while the caller's scope is still open.
            var dbContext = GetAmbientDbContext();
            if (includeSubFolders)
            {
                // The prefix test covers nested folders. With folder trips\, both trips\a.jpg and
                // trips\2020\b.jpg match, and with an empty folder every file in the library
                // matches.
                return dbContext.ImageFiles
                    .Include(f => f.NordetiaImage)
                    .Where(f => f.LibraryId == libraryId &&
                                f.Path.ToLower().StartsWith(folderPath)); // Includes subfolders
            }
            else
            {
                // Here the stored path must equal the folder plus the file's own name, so with
                // folder trips\ only trips\a.jpg matches, not trips\2020\b.jpg; an empty folder
                // gives only files at the library root.
                return dbContext.ImageFiles
                    .Include(f => f.NordetiaImage)
                    .Where(f => f.LibraryId == libraryId &&
                                f.Path.ToLower() == (folderPath + f.Name.ToLower())); // No subfolders
            }
        }

        public Task<List<string>> LoadDistinctChildFoldersOfImages(long libraryId, string folderPath)
        {
            // The read-only scope supplies the ambient context that GetNordetiaImageFilesInFolder
            // needs.
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                IQueryable<ImageFile> imageFiles = GetNordetiaImageFilesInFolder(libraryId, folderPath, true);
                // Only the paths are fetched; folder names are derived in memory. For example,
                // trips\2020\b.jpg gives trips\2020 and a.jpg gives an empty string, and Distinct
                // then collapses repeats.
                return (await imageFiles.Select(f => f.Path).ToListAsync())
                    .Select(p => string.IsNullOrEmpty(p) ? string.Empty : Path.GetDirectoryName(p))
                    .Distinct()
                    .ToList();
            });
        }

        /// <summary>
        /// Returns every image with exactly this hash together with its files, as a possibly empty
        /// list. Unlike GetNordetiaImageWithHashAndOrientation, it ignores orientation.
        /// </summary>
        public List<NordetiaImage> GetNordetiaImagesWithHash(string pixelHash)
        {
            return GetQueryable()
                .Include(i => i.ImageFiles)
                .Where(i => i.PixelHash == pixelHash)
                .ToList();
        }

        /// <summary>
        /// Finds a NordetiaImage catalog entry on the same exact hash of its pixel data,
        /// and same rotatational orientation. Two entries with an equal pixel hash,
        /// but different orientations are duplicate representations of the same image.
        /// Must match the same hash algorithm used inside the image import process
        /// </summary>
        /// <param name="pixelHash">
        ///     The hash of the image's pixel data
        /// </param>
        /// <param name="orientation">
        ///     The rotatational orientation specified by an EXIF Orientation tag
        /// </param>
        /// <returns>the NordetiaImage whose pixel hash and orientation are identical</returns>
        public NordetiaImage GetNordetiaImageWithHashAndOrientation(string pixelHash, int orientation)
        {
            // Returns the first image whose hash and stored EXIF orientation both match, or null
            // if none do.
            return GetQueryable()
                .Include(i => i.ImageFiles)
                .FirstOrDefault(i => i.PixelHash == pixelHash && i.ExifOrientation == orientation);
        }

        public Task<NordetiaImage> GetNordetiaImageFiles(long id)
        {
            // Runs synchronously on the ambient context and wraps the result, or null, in a
            // completed task, so it needs a caller-opened scope.
            var dbContext = GetAmbientDbContext();
            NordetiaImage nordetiaImage = dbContext.NordetiaImages
                .Where(i => i.Id == id)
                .Include(i => i.ImageFiles)
                .FirstOrDefault();

            return Task.FromResult(nordetiaImage);
        }

        /// <summary>
        /// Bulk-loads images by primary key, including ImageFiles, in chunks of 400 ids
        /// to keep the number of query parameters bounded.
        /// </summary>
        public async Task<List<NordetiaImage>> GetNordetiaImagesWithFiles(IReadOnlyCollection<long> ids)
        {
            // A null or empty id collection returns an empty list without opening a scope.
            if (ids == null || ids.Count == 0)
                return new List<NordetiaImage>();

            // Duplicate ids are dropped before chunking, so each image is loaded once. For
            // example, 1000 distinct ids give chunks starting at 0, 400 and 800 with sizes 400,
            // 400 and 200, each loaded in its own read-only scope.
            var idList = ids.Distinct().ToList();
            var results = new List<NordetiaImage>(idList.Count);
            for (var i = 0; i < idList.Count; i += 400)
            {
                var chunk = idList.Skip(i).Take(400).ToList();
                var part = await ExecuteInReadOnlyDbContextScopeAsync(db =>
                    db.NordetiaImages
                        .Include(t => t.ImageFiles)
                        .Where(t => chunk.Contains(t.Id))
                        .ToListAsync());
                // Results are appended chunk by chunk, so any id with no row is simply absent from
                // the result.
                results.AddRange(part);
            }

            return results;
        }

        public Task<NordetiaImage> GetNordetiaImageDeepLoad(long id)
        {
            // Loads one image with its files, faces, suggestions and keyword links in its own
            // read-only scope; null if the id is unknown.
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
                db.NordetiaImages
                    .Include(t => t.ImageFiles)
                    .Include(t => t.Faces)
                    .Include(t => t.Suggestions)
                    .Include(t => t.NordetiaImageKeywords)
                    .FirstOrDefaultAsync(t => t.Id == id));
        }

        public Task RemoveAllImagesForLibrary(long libraryId)
        {
            // The images and changes belong to the scope opened here, and the status updates are
            // applied when that scope completes.
            return ExecuteInDbContextScope(db =>
            {
                // The query selects every image that has at least one file in this library; files
                // are included so the all-files test below can see every library involved.
                IQueryable<NordetiaImage> nordetiaImages = db.NordetiaImages
                    .Include(t => t.ImageFiles)
                    .Where(t => t.ImageFiles.Select(f => f.LibraryId).Contains(libraryId));

                foreach (NordetiaImage nordetiaImage in nordetiaImages)
                {
                    // Images that still have a file in another library are left Normal; only
                    // images wholly inside this library are marked Removed. Rows are marked,
                    // not deleted.
                    if (nordetiaImage.ImageFiles.All(f => f.LibraryId == libraryId))
                    {
                        nordetiaImage.Status = NordetiaImageStatus.Removed;
                        db.Update(nordetiaImage);
                    }
                }
            });
        }

        public Task RemoveAllRAWImages()
        {
            // Every image whose type is Raw is selected, whatever its library or current status.
            return ExecuteInDbContextScope(db =>
            {
                IQueryable<NordetiaImage> nordetiaImages = db.NordetiaImages
                    .Where(t => t.Type == ImageFileType.Raw);

                foreach (NordetiaImage nordetiaImage in nordetiaImages)
                {
                    // RAW images are marked Removed rather than deleted.
                    nordetiaImage.Status = NordetiaImageStatus.Removed;
                    db.Update(nordetiaImage);
                }
            });
        }

        public Task<List<NordetiaImage>> GetImagesWithStatus(NordetiaImageStatus nordetiaImageStatus)
        {
            // Returns every image with the given status in its own read-only scope, without
            // including any related rows.
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
            {
                var nordetiaImages = db.NordetiaImages.Where(t => t.Status == nordetiaImageStatus);
                return nordetiaImages.ToListAsync();
            });
        }

        public Task<NordetiaImage> GetNordetiaImageFaces(long id)
        {
            // Same pattern as GetNordetiaImageFiles, but includes Faces instead of ImageFiles; it
            // needs a caller-opened scope.
            var dbContext = GetAmbientDbContext();
            NordetiaImage nordetiaImage = dbContext.NordetiaImages
                .Where(i => i.Id == id)
                .Include(i => i.Faces)
                .FirstOrDefault();
            return Task.FromResult(nordetiaImage);
        }

        /// <summary>
        /// This predicate must stay identical to the one in GetMetadataDirtyImages so the count
        /// matches the list.
        /// </summary>
        public Task<int> GetMetadataDirtyImagesCount()
        {
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
            {
                // An image counts when MetadataVersion exceeds MetadataProcessed and either no
                // write failure is recorded, or the failure has no source timestamp, or one of its
                // files or sidecars was written after that timestamp. For example, a failure
                // stamped at 10:00 is counted again once a file's last write reads 10:05.
                return db.NordetiaImages.CountAsync(t => t.MetadataVersion > t.MetadataProcessed &&
                    (!t.MetadataWriteFailed ||
                     t.ImageFiles.Any(f => !t.MetadataWriteFailureSourceLastWriteTimeUtc.HasValue
                         || f.FileLastWriteTimeUtc > t.MetadataWriteFailureSourceLastWriteTimeUtc.Value
                         || (f.SidecarFileLastWriteTimeUtc.HasValue &&
                             f.SidecarFileLastWriteTimeUtc.Value > t.MetadataWriteFailureSourceLastWriteTimeUtc.Value))));
            });
        }

        public Task<List<NordetiaImage>> GetMetadataDirtyImages()
        {
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
            {
                // Same dirty predicate as GetMetadataDirtyImagesCount, with ImageFiles included
                // for the writer that consumes the list.
                var nordetiaImages = db.NordetiaImages
                    .Where(t => t.MetadataVersion > t.MetadataProcessed &&
                        (!t.MetadataWriteFailed ||
                         t.ImageFiles.Any(f => !t.MetadataWriteFailureSourceLastWriteTimeUtc.HasValue
                             || f.FileLastWriteTimeUtc > t.MetadataWriteFailureSourceLastWriteTimeUtc.Value
                             || (f.SidecarFileLastWriteTimeUtc.HasValue &&
                                 f.SidecarFileLastWriteTimeUtc.Value > t.MetadataWriteFailureSourceLastWriteTimeUtc.Value))))
                    .Include(t => t.ImageFiles);
                return nordetiaImages.ToListAsync();
            });
        }

        public Task<IQueryable<NordetiaImage>> GetNordetiaImagesForPerson(long personId)
        {
            // Returns an unexecuted query on the ambient context, so the caller must enumerate it
            // inside an open scope. An image qualifies through any non-deleted face assigned to
            // this person.
            var dbContext = GetAmbientDbContext();
            IQueryable<NordetiaImage> nordetiaImages = dbContext.NordetiaImages.Include(ti => ti.ImageFiles)
                .Where(ti => ti.Faces.Any(f => !f.Deleted && f.PersonId.HasValue && f.PersonId.Value == personId));
            return Task.FromResult(nordetiaImages);
        }

        public Task<List<long>> GetLibraryIdsWithPendingProcessing()
        {
            // Pending means a Normal image whose Version exceeds Processed. Each library id
            // appears once, however many pending files it holds.
            return ExecuteInReadOnlyDbContextScopeAsync(db =>
                db.ImageFiles
                  .Where(f => f.NordetiaImage != null &&
                              f.NordetiaImage.Status == NordetiaImageStatus.Normal &&
                              f.NordetiaImage.Version > f.NordetiaImage.Processed)
                  .Select(f => f.LibraryId)
                  .Distinct()
                  .ToListAsync());
        }

        public async Task<bool> FinishPendingProcessingAsync(long nordetiaImageId)
        {
            // The flag is set inside the scope callback and returned after the scope has
            // completed.
            bool updated = false;
            await ExecuteInDbContextScope(db =>
            {
                // Returns false for an unknown id, a non-Normal image, or an image with nothing
                // pending. Otherwise Processed catches up to Version, which removes the image from
                // the pending set.
                var image = db.NordetiaImages.Find(nordetiaImageId);
                if (image == null) return;
                if (image.Status != NordetiaImageStatus.Normal) return;
                if (image.Version <= image.Processed) return;

                image.Processed = image.Version;
                image.ProcessedDate = DateTime.Now;
                updated = true;
            });
            return updated;
        }

        public async Task<int> StampUnprocessedImagesInFolderForForceRescan(
            long libraryId,
            string folderPath,
            IReadOnlyCollection<long> skipImageIds,
            bool includeSubFolders = false)
        {
            // A null or empty skip list means nothing is skipped; otherwise a HashSet gives
            // constant-time membership tests.
            var skip = skipImageIds is { Count: > 0 }
                ? new HashSet<long>(skipImageIds)
                : null;
            var stamped = 0;

            await ExecuteInDbContextScope(db =>
            {
                // The folder query uses the ambient context of the scope opened just above and is
                // loaded into memory here.
                List<ImageFile> files = GetNordetiaImageFilesInFolder(libraryId, folderPath, includeSubFolders).ToList();
                IEnumerable<long> ids = files.Select(f => f.NordetiaImageId).Distinct();
                if (skip != null)
                    ids = ids.Where(id => !skip.Contains(id));

                var idList = ids.ToList();
                if (idList.Count == 0)
                    return;

                // Only Normal images that are not already pending are selected, so images that are
                // already pending are not stamped twice.
                List<NordetiaImage> images = db.NordetiaImages
                    .Where(t => idList.Contains(t.Id) &&
                                t.Status == NordetiaImageStatus.Normal &&
                                t.Version <= t.Processed)
                    .ToList();

                foreach (NordetiaImage image in images)
                {
                    // A single increment makes Version exceed Processed, so the image is picked up
                    // again as pending processing.
                    image.Version++;
                }

                // The returned count covers only images that were actually incremented, not
                // skipped or already-pending ones.
                stamped = images.Count;
            });

            return stamped;
        }

        public Task FlagAllImagesAsMetadataDirty()
        {
            // A single raw UPDATE raises MetadataVersion on every row and sets
            // DirtyMetadataSections to a fixed value, so every image with no recorded write
            // failure becomes metadata-dirty.
            string SQL = "UPDATE [NordetiaImage] SET [MetadataVersion] = [MetadataVersion] + 1, [DirtyMetadataSections] = 447";
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                await db.Database.ExecuteSqlRawAsync(SQL);
            });
        }

        /// <summary>
        /// Infers precision from the time-of-day convention of the stored date. For example,
        /// 2020-01-01 12:00:00 gives YearOnly, 2020-03-05 00:00:00 gives DateOnly, 2020-01-01
        /// 00:00:00 also gives DateOnly because the hour is not 12, and anything else gives
        /// FullDateTime; null stays null.
        /// </summary>
        private static DatePrecision? InferDatePrecision(DateTime? value)
        {
            if (!value.HasValue) return null;

            var dt = value.Value;
            if (dt.Month == 1 && dt.Day == 1 && dt.Hour == 12 && dt.Minute == 0 && dt.Second == 0)
                return DatePrecision.YearOnly;
            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
                return DatePrecision.DateOnly;
            return DatePrecision.FullDateTime;
        }

        public Task FlagAllImagesWithFacesAsDirty()
        {
            // just included in whatever this SQL statment is to be sure no deleted faces or images are included
            string SQL = $"UPDATE [NordetiaImage] SET [MetadataVersion] = [MetadataVersion] + 1 WHERE [Id] IN (Select DISTINCT[NordetiaImage].[Id] from[NordetiaImage] INNER JOIN[Face] ON[Face].[NordetiaImageId] = [NordetiaImage].[Id] INNER JOIN[Person] ON[Face].[PersonId] = [Person].[Id] WHERE [Face].[Deleted] != 1 AND [Person].[IdentificationStatus] = 1 AND [Face].[NordetiaImageId] = [NordetiaImage].[Id])";
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                await db.Database.ExecuteSqlRawAsync(SQL);
            });
        }
    }
}
