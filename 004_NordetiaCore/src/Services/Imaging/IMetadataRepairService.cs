namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Abstraction over EXIF/XMP metadata repair for images whose metadata has been corrupted.
    /// </summary>
    public interface IMetadataRepairService
    {
        /// <summary>
        /// Attempts to repair the metadata of an image file in-place.
        /// </summary>
        /// <param name="imageFilePath">Full path to the image file.</param>
        /// <returns>True if the repair operation completed; false otherwise.</returns>
        bool AttemptMetadataRepair(string imageFilePath);
    }
}
