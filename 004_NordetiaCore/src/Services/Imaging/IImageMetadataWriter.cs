using System;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Image metadata write path. Caches per-property fields via Update* setters,
    /// then materializes them when a Commit* method that writes to disk is called.
    /// </summary>
    public interface IImageMetadataWriter
    {
        // Caching setters — store fields; do not touch disk
        void UpdateKeywords(string[] keywords);
        /// <summary>
        /// Null is accepted, so the cached value may represent an absent date.
        /// </summary>
        void UpdateDateTimeTaken(DateTime? dateTimeTaken);
        /// <summary>
        /// These setters only cache values; nothing reaches disk until a Commit method is called.
        /// </summary>
        void UpdateTitle(string title);
        /// <summary>
        /// Cached until commit, like the other Update setters.
        /// </summary>
        void UpdateDescription(string description);
        /// <summary>
        /// Cached until commit, like the other Update setters.
        /// </summary>
        void UpdateAuthor(string author);
        /// <summary>
        /// Cached until commit, like the other Update setters.
        /// </summary>
        void UpdateCopyright(string copyright);

        /// <summary>
        /// Write the cached XMP fields to the in-place XMP packet in <paramref name="imageFilePath"/>.
        /// </summary>
        bool CommitXMPInPlace(string imageFilePath, bool hadExifMetadataChanges, DateTime metadataDate);

        /// <summary>
        /// Write the cached XMP fields to the sibling sidecar file at <paramref name="sidecarFilePath"/>.
        /// </summary>
        bool CommitXmpSidecar(string sidecarFilePath, bool hadExifMetadataChanges, DateTime metadataDate);

        /// <summary>
        /// Write the cached EXIF fields to disk (no XMP).
        /// </summary>
        bool CommitExif(string imageFilePath, out bool changesApplied);

        // Other caching setters
        void UpdateFaceRegions(MwgRegions regions);
        /// <summary>
        /// Coordinates and address are cached together so they are committed as one location.
        /// </summary>
        void UpdateGpsLocation(GpsPosition location, Address address);
        /// <summary>
        /// Location title is cached separately from the GPS position and address.
        /// </summary>
        void UpdateLocationTitle(string locationTitle);
        /// <summary>
        /// Caches only the orientation tag value.
        /// </summary>
        void UpdateOrientation(MetadataEnums.Orientations orientation);
        /// <summary>
        /// Rotation direction is cached apart from orientation so both values can reach the commit.
        /// </summary>
        void UpdateRotationDirection(RotationDirection rotationDirection);
    }
}
