using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Image metadata read path. Initialize once with a file path, then call any of
    /// the Read*/Load* methods.
    /// </summary>
    public interface IImageMetadataReader
    {
        /// <summary>
        /// Open an image for reading and prepare it for any following Read*/Load* call.
        /// </summary>
        ImageFileType Initialize(string filePath);

        /// <summary>
        /// All three require a prior Initialize call on the same reader instance.
        /// </summary>
        ImageAttributes ReadImageAttributes();
        /// <summary>
        /// Returns only the IFD-backed portion, lighter than LoadAllMetadata.
        /// </summary>
        ImageIfdMetadata LoadIfdMetadata();
        /// <summary>
        /// Returns the full metadata set for the file opened by Initialize.
        /// </summary>
        ImageMetadata LoadAllMetadata();
    }
}
