using System.Drawing;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Thumbnail = Nordetia.Repository.Models.Thumbnail;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Stores, regenerates and exports face thumbnails at the 500px and 100px sizes.
    /// </summary>
    public interface IThumbnailService : IEntityService<Thumbnail>
    {
        Task<Thumbnail> GetThumbnailAsync(long thumbnailId);
        Task SaveThumbnail(Thumbnail thumbnail);
        /// <summary>
        /// Rebuilds the stored thumbnails for the given faces from their source images.
        /// </summary>
        Task RegenerateFaceThumbnails(long[] faceIds);
        /// <summary>
        /// Exports one person's face thumbnails, with that person's name used for naming.
        /// </summary>
        Task ExportFaceThumbnails(long[] faceIds, string personName, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.LastNameFirst);
        /// <summary>
        /// Exports thumbnails for several people, with names written in the given format.
        /// </summary>
        Task ExportFaceThumbnails(long[] peopleIds, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.LastNameFirst);
        /// <summary>
        /// Exports one identifying thumbnail per person; its default name format is first name
        /// first, unlike the other export calls.
        /// </summary>
        Task ExportFaceIdentifyingThumbnails(long[] peopleIds, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.AsIs);
        Task RegenerateFaceThumbnail(Face face, NordetiaImage nordetiaImage);
        /// <summary>
        /// Produces a face-sized thumbnail from a file path, orientation and rectangle.
        /// </summary>
        Thumbnail GenerateScaledFaceThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle);
        /// <summary>
        /// Generates a thumbnail from the specified Photo and FaceRegion. Adjusts the 
        /// rectangle using the ImageFile orientation (see overloaded method).
        /// Crops and downsamples to a target size of 500px (thumbnail size).
        /// </summary>
        /// <param name="nordetiaImage"></param>
        /// <param name="imageFile"></param>
        /// <param name="face"></param>
        /// <returns></returns>
        Thumbnail GenerateScaledFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, Face face);

        /// <summary>
        /// Generates a thumbnail from the specified Photo and MetadataFaceRegion. Adjusts the 
        /// rectangle using the ImageFile orientation (see overloaded method).
        /// Crops and downsamples to a target size of 500px (thumbnail size).
        /// </summary>
        /// <param name="nordetiaImage"></param>
        /// <param name="imageFile"></param>
        /// <param name="metadataFaceRegion"></param>
        /// <returns></returns>
        Thumbnail GenerateScaledFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, MetadataFaceRegion metadataFaceRegion);

        /// <summary>
        /// Generates a thumbnail from the specified path to a photo and rectangle area of the photo. 
        /// Rotates the rectangle using the specified ExifOrientation. 
        /// Crops and downsamples to the specified target size.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="exifOrientation"></param>
        /// <param name="rectangle"></param>
        /// <param name="targetSize"></param>
        /// <returns></returns>
        Thumbnail GenerateScaledThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle, Size targetSize);
        /// <summary>
        /// Generates a thumbnail from the specified path to a photo and rectangle area of the photo. 
        /// Rotates the rectangle using the specified ExifOrientation.
        /// Crops and downsamples to a target size of 100px (tagging thumbnail size).
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="exifOrientation"></param>
        /// <param name="rectangle"></param>
        /// <returns></returns>
        Thumbnail GenerateThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle);
        /// <summary>
        /// Unlike GenerateScaledFaceThumbnail, these take no target size; the size used is up to
        /// the implementation.
        /// </summary>
        Thumbnail GenerateFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, Face face);
        Thumbnail GenerateFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, MetadataFaceRegion metadataFaceRegion);
        /// <summary>
        /// Synchronous form of GetThumbnailAsync.
        /// </summary>
        Thumbnail GetThumbnail(long thumbnailId);
    }
}
