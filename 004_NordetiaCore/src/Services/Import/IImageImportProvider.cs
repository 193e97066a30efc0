using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import
{
    /// <summary>
    /// Abstraction layer for importing images from various sources (Jalrolia XML, Google Takeout JSON, etc.)
    /// </summary>
    public interface IImageImportProvider
    {
        /// <summary>
        /// Check if this provider can handle the given library path
        /// </summary>
        /// <param name="libraryPath">Path to the library root</param>
        /// <returns>0 if this provider should handle this path, larger number is a lower confidence level, 99 is can't handle. 1 is more specific than 2</returns>
        int CanImportLibrary(string libraryPath);

        /// <summary>
        /// Open the import source and prepare for reading
        /// </summary>
        /// <param name="libraryPath">Path to the library root</param>
        void Open(string libraryPath);

        /// <summary>
        /// Close the import source and release resources
        /// </summary>
        void Close();

        /// <summary>
        /// Move to the next image in the source
        /// </summary>
        /// <returns>True if there's another image, false at end of imports</returns>
        bool MoveNextImage();

        /// <summary>
        /// Read the current image data and return it
        /// <param name="importableImage">The image read</param>
        /// </summary>
        bool ReadImage(out ImportableImage importableImage);

        /// <summary>
        /// Fast path for reading the current image without the full per-image work.
        /// </summary>
        bool ReadImageFast();

        /// <summary>
        /// Get total image count in this source (for the progress bar)
        /// </summary>
        int TotalImages();

        /// <summary>
        /// Verify counts for this source and get results
        /// </summary>
        ImageImportResult Verify(string libraryPath);
    }
}
