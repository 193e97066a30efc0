namespace Nordetia.Core.Services
{
    /// <summary>
    /// Specifies the type of a file system change
    /// </summary>
    public enum FileSystemChangeType
    {
        /// <summary>
        /// Moved and Renamed are separate values, matching FileMoved and FileRenamed on the image
        /// file manager.
        /// </summary>
        Created,
        Renamed,
        Modified,
        Moved,
        Removed
    }
}
