namespace Nordetia.Core.Services
{
    /// <summary>
    /// Specifies the type of modification made to an image file
    /// </summary>
    public enum ImageFileModificationType
    {
        /// <summary>
        /// None means no change was found. The other values name what changed: the hash, the
        /// orientation, the metadata date, or something else.
        /// </summary>
        None,
        Hash,
        Orientation,
        MetadataDate,
        Other
    }

    /// <summary>
    /// Specifies the type of image file operation
    /// </summary>
    public enum ImageFileOperationType
    {
        /// <summary>
        /// Might be appropriate of the contents were modified externally
        /// </summary>
        CreatedNewImage,

        /// <summary>
        /// Probably appropriate when a (usually resized) image.
        /// </summary>
        CreatedNewFile,

        /// <summary>
        /// Appropriate when the file changed to reflect different metadata
        /// </summary>
        Changed,

        /// <summary>
        /// Appropriate when a file was moved (perhaps an image was created
        /// due to metadata change and then immediately deleted from Windows)
        /// </summary>
        Moved,

        /// <summary>
        /// Appropriate when a file is identified as deleted by the file monitor
        /// </summary>
        Removed
    }
}
