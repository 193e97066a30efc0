using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Import;
using System.Linq;
using Nordetia.Repository.Enums;
namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Image records, their files and faces, processing status and bulk metadata flags.
    /// </summary>
    public interface INordetiaImageService : IEntityService<NordetiaImage>
    {
        NordetiaImage GetNordetiaImage(string filePath);
        NordetiaImage GetNordetiaImage(long libraryId, string filePath);
        NordetiaImage GetNordetiaImage(Library library, string filePath);
        Task<NordetiaImage> GetNordetiaImageDeepLoad(long id);
        /// <summary>
        /// Several images can share a pixel hash, so the orientation overload narrows it to one.
        /// </summary>
        List<NordetiaImage> GetNordetiaImagesWithHash(string pixelHash);
        NordetiaImage GetNordetiaImageWithHashAndOrientation(string pixelHash, int orientation);

        /// <summary>
        /// Returns all ImageFiles within the library and folder path specified. 
        /// Optionally can include sub folders files.
        /// </summary>
        /// <param name="libraryId"></param>
        /// <param name="folderPath"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        IQueryable<ImageFile> GetNordetiaImageFilesInFolder(long libraryId, string folderPath, bool includeSubFolders);

        /// <summary>
        /// Returns a list of folder paths of all the distinct parent folders of image files directly contained 
        /// in the given folderPath. This includes eg. Folder, OtherFolder, OtherFolder\WithSubFolder, 
        /// </summary>
        /// <param name="libraryId"></param>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        Task<List<string>> LoadDistinctChildFoldersOfImages(long libraryId, string folderPath);

        /// <summary>
        /// Overloads take a library id or entity and either a path with hash or an ImportableImage.
        /// </summary>
        Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, string filePath, string pixelHash);
        Task<NordetiaImage> CreateNewNordetiaImage(Library library, string filePath, string pixelHash);
        Task<NordetiaImage> CreateNewNordetiaImage(long libraryId, ImportableImage importableImage);
        Task<NordetiaImage> CreateNewNordetiaImage(Library library, ImportableImage importableImage);
        /// <summary>
        /// Updates the pixel hash, width and height of an existing NordetiaImage, after the image has been rotated.
        /// </summary>
        /// <param name="existingImage"></param>
        /// <param name="newPixelHash"></param>
        /// <param name="newAttributes"></param>
        /// <returns></returns>
        Task UpdateNordetiaImageAttributes(NordetiaImage existingImage, string newPixelHash, ImageAttributes newAttributes);

        /// <summary>
        /// Loads the NordetiaImage record (does not load any associated Faces or Metadata). 
        /// Loads the second layer in the NordetiaImage.ImageFile collection and the files themselves.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<NordetiaImage> GetNordetiaImageFiles(long id);

        /// <summary>
        /// Batch variant of <see cref="GetNordetiaImageFiles"/>. Returns the NordetiaImages with the
        /// given Ids with their ImageFiles pre-loaded via a single Include chain (no lazy
        /// per-id loads). Intended for bulk consumers (e.g. stamping all files of an image
        /// for force-rescan) where calling the single-Id variant per Id would round-trip the
        /// DB and serialize on WriteLock.
        /// </summary>
        Task<List<NordetiaImage>> GetNordetiaImagesWithFiles(IReadOnlyCollection<long> ids);

        /// <summary>
        /// Loads the NordetiaImage record (does not load any associated Metadata). 
        /// Loads the second layer in the NordetiaImage.ImageFile collection.
        /// Loads the Faces collection.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<NordetiaImage> GetNordetiaImageFaces(long id);

        /// <summary>
        /// Removes all the NordetiaImage records that belong to the specified library.
        /// </summary>
        /// <param name="libraryId"></param>
        /// <returns></returns>
        Task RemoveAllImagesForLibrary(long libraryId);

        /// <summary>
        /// TIFF files are no longer supported, but any existing TIFF image records in 
        /// libraries need to be removed so that they can be recategorized.
        /// </summary>
        /// <returns></returns>
        Task RemoveAllRAWImages();
        /// <summary>
        /// Images in the given processing status.
        /// </summary>
        Task<List<NordetiaImage>> GetImagesWithStatus(NordetiaImageStatus nordetiaImageStatus);
        Task<int> GetMetadataDirtyImagesCount();
        Task<List<NordetiaImage>> GetMetadataDirtyImages();
        /// <summary>
        /// Ids of libraries that still have images waiting to be processed.
        /// </summary>
        Task<List<long>> GetLibraryIdsWithPendingProcessing();

        /// <summary>
        /// Sets Status=Processed for an existing NordetiaImage without touching anything else. Used by the
        /// canary's no-image-change fast path so a brand-new file with no current metadata doesn't spin
        /// the FileScanningTask retry loop waiting for Status to transition past Read.
        /// </summary>
        /// <param name="nordetiaImageId"></param>
        /// <returns>True if a row was found and updated; false if the image row does not exist.</returns>
        Task<bool> FinishPendingProcessingAsync(long nordetiaImageId);

        /// <summary>
        /// Stamps DateLastProcessed=1 on every NordetiaImage in the given folder that has no
        /// Face rows. The metadata reconciler's daemon query (GetMetadataDirtyImages) keys
        /// off `q.DateLastProcessed != 1`, so the stamp drops these images from the queue
        /// without writing anything to disk — the XMP sidecars/embedded for these photos
        /// are already correct (the user just reversed an ML-path face-delete and modern
        /// delete no longer enqueues them). Single bulk SQL UPDATE; images with faces are
        /// skipped and will be reconciled normally on the next daemon cycle.
        /// </summary>
        /// <param name="libraryId"></param>
        /// <param name="folderPath"></param>
        /// <param name="skipImageIds">Images to leave alone (typically the work items already enqueued by DeleteImages)</param>
        /// <param name="includeSubFolders">If true, also covers descendants</param>
        /// <returns>Number of NordetiaImage rows that had DateLastProcessed stamped</returns>
        Task<int> StampUnprocessedImagesInFolderForForceRescan(long libraryId, string folderPath, IReadOnlyCollection<long> skipImageIds, bool includeSubFolders = false);

        /// <summary>
        /// Marks every NordetiaImage across all libraries as MetadataDirty=true and clears WriteAttempts, so the
        /// metadata writer will rediscover them on its next throttled query. Used by Reset Recognition Data.
        /// </summary>
        Task FlagAllImagesAsMetadataDirty();

        /// <summary>
        /// Marks every NordetiaImage with at least one non-deleted Face as MetadataDirty=true.
        /// Used by bulk person-assignment to ensure offline-queued persons with
        /// deferred XMP writes get their sidecars/embedded metadata updated.
        /// </summary>
        Task FlagAllImagesWithFacesAsDirty();

        /// <summary>
        /// Returns a queryable of NordetiaImages that have at least one non-deleted Face assigned
        /// to the specified person. Used by the ComfyUI generation pipeline.
        /// </summary>
        Task<IQueryable<NordetiaImage>> GetNordetiaImagesForPerson(long personId);
    }
}
