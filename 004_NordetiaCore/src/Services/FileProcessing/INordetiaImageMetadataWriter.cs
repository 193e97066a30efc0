using System.Threading.Tasks;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Conditionally writes XMP metadata for a NordetiaImage by loading the image,
    /// comparing freshly-computed XMP against the sidecar on disk, and only
    /// committing the sidecar when something actually changed.
    /// </summary>
    public interface INordetiaImageMetadataWriter
    {
        /// <summary>
        /// Loads the <see cref="Nordetia.Repository.Models.NordetiaImage"/> identified by <paramref name="nordetiaImageId"/>
        /// inside its own EF scope with relationships preloaded, so the write can be scheduled
        /// out-of-band from any other consumer's EF context (e.g. a Job worker thread).
        /// </summary>
        /// <returns>
        /// <c>true</c> if a sidecar XMP file was actually written; <c>false</c> if the row is
        /// missing, the image has no metadata changes, or the on-disk sidecar already matches.
        /// </returns>
        Task<bool> ConditionallyWriteImageMetadata(long nordetiaImageId);
    }
}
