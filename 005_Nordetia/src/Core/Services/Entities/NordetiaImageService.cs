/*
 * Creates, updates, looks up and bulk-flags image records in the database, each a NordetiaImage
 * row with one or more ImageFile rows located by library id and library-relative path. The create
 * methods either read file type, size and dates from disk through the metadata reader, or take
 * attributes already gathered in an ImportableImage. Both refuse a zero width or height, then hand
 * the new record to AddAsync. Lookups by path convert an absolute path to a library-relative one
 * and match it without regard to case. The metadata-dirty queries select rows whose
 * MetadataVersion is above MetadataProcessed, and the two Flag methods raise MetadataVersion in
 * bulk to put rows into that set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Import;
using Nordetia.Logging;
using Nordetia.NLogNamedLogger;
using Nordetia.Repository;
using Nordetia.Repository.Extensions;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Image records are NordetiaImage rows with one or more ImageFile rows whose paths are stored
    /// relative to their library's root.
    /// </summary>
    public class NordetiaImageService : GenericEntityService<NordetiaImage, NordetiaDataContext>, INordetiaImageService, IEntityService<NordetiaImage>
    {
        /// <summary>
        /// The reader holds state between calls: Initialize takes the file path and returns its
        /// type, and the argument-less ReadImageAttributes reads the file set up by Initialize, so
        /// the two must be called in that order.
        /// </summary>
        private readonly IImageMetadataReader _imageMetadataReader;
        private readonly IImageFileUtilities _imageFileUtilities;
        private readonly ILibraryService _libraryService;


        /// <summary>
        /// Resolves the library by id and delegates to the Library overload, which does all the
        /// work.
        /// </summary>
        public async Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, string filePath, string pixelHash)
        {
            var folder = _libraryService.GetLibrary(libraryId);

            return await CreateNewNordetiaImage(folder, filePath, pixelHash);
        }


        public async Task<NordetiaImage> CreateNewNordetiaImage(Library library, string filePath, string pixelHash)
        {
            Logger.Debug("Creating NordetiaImage for: {0}", filePath);

            // Initialize must run before ReadImageAttributes below, and an unsupported type is
            // rejected before any attributes are read.
            var fileType = _imageMetadataReader.Initialize(filePath);
            if (!fileType.IsSupportedFileType())
            {
                throw new Exception($"File type {fileType} is not supported.");
            }

            var attributes = _imageMetadataReader.ReadImageAttributes();

            // A zero width or height means the attributes could not be read; the record is refused
            // rather than stored with an unusable size. The same rule holds in the other create
            // path and in UpdateNordetiaImageAttributes.
            if (attributes.Width == 0 || attributes.Height == 0)
            {
                throw new InvalidOperationException(
                    $"Failed to get width or height.  Width={attributes.Width} Height={attributes.Height}");
            }

            // The stored path is relative to the library root, so the same library under a
            // different root still matches. Name is only the file name and becomes the image's
            // display name too.
            var imageFile = new ImageFile
            {
                LibraryId = library.Id,
                Path = filePath.MakeRelativePath(library.Path),
                Name = System.IO.Path.GetFileName(filePath),
                FileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(filePath),
                FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(filePath)
            };

            var nordetiaImage = new NordetiaImage
            {
                Name = imageFile.Name,
                Type = fileType,
                Width = attributes.Width,
                Height = attributes.Height,
                ExifOrientation = (int)attributes.Orientation,
                ImageDate = attributes.DateTaken,
                ImageMetadataDate = attributes.MetadataDate,
                FileSize = attributes.FileSize,
                PixelHash = pixelHash,
                CreatedOn = DateTime.Now,
                ProcessedDate = null,
                Status = NordetiaImageStatus.Normal,
                ImageFiles = {imageFile}
            };
            // A new record is given a version one above the entity's initial value, just as each
            // update below adds one.
            nordetiaImage.Version += 1;

            await AddAsync(nordetiaImage);

            return nordetiaImage;
        }

        /// <summary>
        /// Same as the path overload: resolves the library by id and delegates.
        /// </summary>
        public async Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, ImportableImage importableImage)
        {
            var folder = _libraryService.GetLibrary(libraryId);

            return await CreateNewNordetiaImage(folder, importableImage);
        }


        /// <summary>
        /// Builds the record from attributes and hash that the importer has already computed, so
        /// the file is not opened again here; only its creation and last-write times are read from
        /// disk. The binary hash is stored as a hex string.
        /// </summary>
        public async Task<NordetiaImage> CreateNewNordetiaImage(Library library, ImportableImage importableImage)
        {
            var imageFile = new ImageFile
            {
                LibraryId = library.Id,
                Path = importableImage.Path.MakeRelativePath(library.Path),
                Name = System.IO.Path.GetFileName(importableImage.Path),
                FileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(importableImage.Path),
                FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(importableImage.Path)
            };

            if (importableImage.ImageAttributes.Width == 0 || importableImage.ImageAttributes.Height == 0)
            {
                throw new InvalidOperationException(
                    $"Failed to get width or height.  Width={importableImage.ImageAttributes.Width} Height={importableImage.ImageAttributes.Height}");
            }

            var nordetiaImage = new NordetiaImage
            {
                Name = imageFile.Name,
                Type = importableImage.ImageAttributes.FileType,
                Width = importableImage.ImageAttributes.Width,
                Height = importableImage.ImageAttributes.Height,
                ExifOrientation = (int)importableImage.ImageAttributes.Orientation,
                ImageDate = importableImage.ImageAttributes.DateTaken,
                ImageMetadataDate = importableImage.ImageAttributes.MetadataDate,
                FileSize = importableImage.ImageAttributes.FileSize,
                PixelHash = importableImage.Hash.FormatAsHexString(),
                CreatedOn = DateTime.Now,
                ProcessedDate = null,
                Status = NordetiaImageStatus.Normal,
                ImageFiles = { imageFile }
            };
            nordetiaImage.Version += 1;

            await AddAsync(nordetiaImage);

            return nordetiaImage;
        }


        /// <summary>
        /// Overwrites the size, orientation, dates, file size and pixel hash of an existing record
        /// in place. Name, Type and the attached files stay as they were.
        /// </summary>
        public async Task UpdateNordetiaImageAttributes(NordetiaImage existingImage, string newPixelHash, ImageAttributes newAttributes)
        {
            Logger.Debug("Updating NordetiaImage: {0}", existingImage.Id);

            if (newAttributes.Width == 0 || newAttributes.Height == 0)
            {
                throw new InvalidOperationException(
                    $"Failed to get width or height.  Width={newAttributes.Width} Height={newAttributes.Height}");
            }

            existingImage.Width = newAttributes.Width;
            existingImage.Height = newAttributes.Height;
            existingImage.ExifOrientation = (int) newAttributes.Orientation;
            existingImage.ImageMetadataDate = newAttributes.MetadataDate;
            existingImage.ImageDate = newAttributes.DateTaken;
            existingImage.FileSize = newAttributes.FileSize;
            existingImage.PixelHash = newPixelHash;
            // Bumped on every attribute change, so a record updated twice carries a version two
            // higher than before.
            existingImage.Version = existingImage.Version + 1;
            // Cleared, leaving the record in the same unprocessed state as a freshly created one.
            existingImage.ProcessedDate = null;

            await UpdateAsync(existingImage);
        }


        /// <summary>
        /// Finds the library whose root contains the path. A path in no library gives a null
        /// library, which the overload below rejects with ArgumentNullException.
        /// </summary>
        public NordetiaImage GetNordetiaImage(string filePath)
        {
            var library = _libraryService.FindLibraryFromPath(filePath);

            return GetNordetiaImage(library, filePath);
        }


        public NordetiaImage GetNordetiaImage(long libraryId, string filePath)
        {
            var library = _libraryService.GetLibrary(libraryId);

            return GetNordetiaImage(library, filePath);
        }


        /// <summary>
        /// Returns the record, with its files, that owns the ImageFile at this path, or null when
        /// no file matches. Two queries run: one finds the file row, the other loads the image by
        /// the file's NordetiaImageId.
        /// </summary>
        public NordetiaImage GetNordetiaImage(Library library, string filePath)
        {
            if (library == null)
            {
                throw new ArgumentNullException(nameof(library));
            }

            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var filePathRelativeToLibrary = filePath.MakeRelativePath(library.Path);

            var dbContext = GetAmbientDbContext();

            ImageFile imageFile = null;

            // For a .cr2 path, any stored file with the same base name matches, whatever its
            // extension. Example: "2020\IMG_01.cr2" is cut by three characters to "2020\IMG_01.",
            // and a stored "2020\img_01.jpg" cut after its last dot gives "2020\img_01.", which
            // matches without regard to case.
            if (System.IO.Path.GetExtension(filePath) == ".cr2")
            {
                filePathRelativeToLibrary = filePathRelativeToLibrary.Substring(0, filePathRelativeToLibrary.Length - 3);

                try
                {
                    // For a stored path with no dot, LastIndexOf gives -1. Math.Max turns the cut
                    // length into 1 instead of 0, so only its first character is compared, and
                    // that never equals a prefix ending in a dot.
                    imageFile = dbContext.ImageFiles.Where(f => f.LibraryId == library.Id &&
                                                                f.Path.Substring(0, Math.Max(1, f.Path.LastIndexOf('.') + 1)).Equals(filePathRelativeToLibrary, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }
                catch { }
            }
            else
            {
                // Any other extension needs an exact, case-insensitive match of the whole relative
                // path.
                imageFile = dbContext.ImageFiles
                    .Where(f => f.LibraryId == library.Id && f.Path.Equals(filePathRelativeToLibrary, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            }

            NordetiaImage image = null;

            if (imageFile != null)
            {
                image = dbContext.NordetiaImages
                    .Include(i => i.ImageFiles)
                    .Where(i => i.Id == imageFile.NordetiaImageId).FirstOrDefault();
            }

            return image;
        }


        /// <summary>
        /// Returns an unexecuted query of files with their images. With subfolders it matches every
        /// path that starts with the folder prefix. Without them, a file matches only if its path
        /// is the folder plus its own name, so files in deeper folders drop out. Example: folder
        /// "2020" becomes "2020\"; "2020\a.jpg" matches in both modes, while "2020\x\b.jpg" matches
        /// only with subfolders.
        /// </summary>
        public IQueryable<ImageFile> GetNordetiaImageFilesInFolder(long libraryId, string folderPath, bool includeSubFolders)
        {
            // An empty folder path gets no separator. Without subfolders, it then matches files at
            // the library root, where Path equals Name; with subfolders, every path starts with
            // the empty string, so it matches the whole library.
            if (!string.IsNullOrEmpty(folderPath))
            {
                folderPath = folderPath.WithEnding("\\");
            }

            var dbContext = GetAmbientDbContext();

            if (includeSubFolders)
            {
                return dbContext.ImageFiles
                    .Include(f => f.NordetiaImage)
                    .Where(f => f.LibraryId == libraryId && f.Path.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase));
            }
                
            return dbContext.ImageFiles
                .Include(f => f.NordetiaImage)
                .Where(f => f.LibraryId == libraryId && f.Path.Equals(folderPath + f.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives the distinct directories of all images at or below the folder, relative to the
        /// library root. Root-level files give the empty string, because GetDirectoryName returns
        /// an empty string for a bare file name.
        /// </summary>
        public async Task<List<string>> LoadDistinctChildFoldersOfImages(long libraryId, string folderPath)
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async a =>
            {
                var queryable = GetNordetiaImageFilesInFolder(libraryId, folderPath, true);

                return await queryable
                    .Select(f => string.IsNullOrEmpty(f.Path) ? string.Empty : System.IO.Path.GetDirectoryName(f.Path))
                    .Distinct()
                    .ToListAsync();
            });
        }

        /// <summary>
        /// Several records can share one pixel hash, so this returns all of them with their files.
        /// The method below narrows the match by orientation and returns only the first.
        /// </summary>
        public List<NordetiaImage> GetNordetiaImagesWithHash(string pixelHash)
        {
            return GetQueryable()
                .Include(i => i.ImageFiles)
                .Where(i => i.PixelHash == pixelHash)
                .ToList();
        }

        public NordetiaImage GetNordetiaImageWithHashAndOrientation(string pixelHash, int orientation)
        {
            return GetQueryable()
                .Include(i => i.ImageFiles)
                .Where(i => i.PixelHash == pixelHash && i.ExifOrientation == orientation)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs the query synchronously on the ambient context and wraps the result in an already
        /// completed Task.
        /// </summary>
        public Task<NordetiaImage> GetNordetiaImageFiles(long id)
        {
            var dbContext = GetAmbientDbContext();

            var image = dbContext.NordetiaImages.Where(i => i.Id == id)
                .Include(i => i.ImageFiles)
                .FirstOrDefault();

            return Task.FromResult(image);
        }

        /// <summary>
        /// Loads one image with its files, faces, suggestions and keywords in a read-only scope. It
        /// returns null when the id is unknown.
        /// </summary>
        public async Task<NordetiaImage> GetNordetiaImageDeepLoad(long id)
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async a =>
            {
                var dbContext = a;

                var image = await dbContext.NordetiaImages.Where(i => i.Id == id)
                    .Include(i => i.ImageFiles)
                    .Include(i => i.Faces)
                    .Include(i => i.Suggestions)
                    .Include(i => i.NordetiaImageKeywords)
                    .FirstOrDefaultAsync();

                return image;
            });
        }

        /// <summary>
        /// Rows are never deleted; images are only marked Removed. An image that also has files in
        /// another library is left untouched, so it stays visible through those other files.
        /// </summary>
        public async Task RemoveAllImagesForLibrary(long libraryId)
        {
            await ExecuteInDbContextScope(a =>
            {
                foreach (var image in a.NordetiaImages
                    .Include(i => i.ImageFiles)
                    .Where(i => i.ImageFiles.Any(f => f.LibraryId == libraryId)))
                {
                    if (image.ImageFiles.All(f => f.LibraryId == libraryId))
                    {
                        image.Status = NordetiaImageStatus.Removed;
                        a.Update(image);
                    }
                }
            });
        }

        /// <summary>
        /// Flags every image of the Raw type as Removed, across all libraries.
        /// </summary>
        public async Task RemoveAllRAWImages()
        {
            await ExecuteInDbContextScope(a =>
            {
                foreach (var image in a.NordetiaImages
                    .Where(i => i.Type == ImageFileType.Raw))
                {
                    image.Status = NordetiaImageStatus.Removed;
                    a.Update(image);
                }
            });
        }

        public async Task<List<NordetiaImage>> GetImagesWithStatus(NordetiaImageStatus nordetiaImageStatus)
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async a =>
            {
                return await a.NordetiaImages.Where(i => i.Status == nordetiaImageStatus).ToListAsync();
            });
        }

        /// <summary>
        /// Runs synchronously like GetNordetiaImageFiles, but loads only the faces.
        /// </summary>
        public Task<NordetiaImage> GetNordetiaImageFaces(long id)
        {
            var dbContext = GetAmbientDbContext();

            var image = dbContext.NordetiaImages.Where(i => i.Id == id)
                .Include(i => i.Faces)
                .FirstOrDefault();

            return Task.FromResult(image);
        }

        /// <summary>
        /// Counts the same set that GetMetadataDirtyImages returns: rows whose MetadataVersion is
        /// above MetadataProcessed, which the Flag methods below create.
        /// </summary>
        public async Task<int> GetMetadataDirtyImagesCount()
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async a =>
            {
                var count = await a.NordetiaImages
                    .Where(i => i.MetadataVersion > i.MetadataProcessed)
                    .CountAsync();

                return count;
            });

        }

        public async Task<List<NordetiaImage>> GetMetadataDirtyImages()
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async a =>
            {
                var list = await a.NordetiaImages
                    .Where(i => i.MetadataVersion > i.MetadataProcessed)
                    .ToListAsync();

                return list;
            });
        }

        /// <summary>
        /// Returns an unexecuted query, so it runs only when enumerated and needs the ambient
        /// context still open then. Faces that are deleted or have no person assigned do not count.
        /// </summary>
        public async Task<IQueryable<NordetiaImage>> GetNordetiaImagesForPerson(long personId)
        {
            var dbContext = GetAmbientDbContext();

            var result = dbContext.NordetiaImages
                .Include(i => i.ImageFiles)
                .Where(i => i.Faces.Any(f => !f.Deleted 
                                             && f.PersonId.HasValue 
                                             && f.PersonId.Value == personId));

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Raw SQL raises MetadataVersion on every row whose Status is not 5, without loading any
        /// entities. A row with MetadataVersion 3 and MetadataProcessed 3 moves to 4 and so becomes
        /// metadata-dirty.
        /// </summary>
        public async Task FlagAllImagesAsMetadataDirty()
        {
            var sql = $"UPDATE NordetiaImages SET MetadataVersion = MetadataVersion + 1 WHERE Status != 5";

            await ExecuteInReadOnlyDbContextScopeAsync(async dbContext =>
            {
                await dbContext.Database.ExecuteSqlCommandAsync(sql);
            });
        }

        /// <summary>
        /// Same as above, but limited to images with at least one face whose Deleted is 0. DISTINCT
        /// keeps an image with several faces from being listed more than once in the subquery.
        /// </summary>
        public async Task FlagAllImagesWithFacesAsDirty()
        {
            var sql = $"UPDATE NordetiaImages SET MetadataVersion = MetadataVersion + 1 WHERE Status != 5 AND ID IN (SELECT DISTINCT NordetiaImageId FROM Faces WHERE Deleted = 0)";

            await ExecuteInReadOnlyDbContextScopeAsync(async dbContext =>
            {
                await dbContext.Database.ExecuteSqlCommandAsync(sql);
            });
        }
    }
}
