/*
 * Base for metadata writers, which set values through the Update methods and write them through
 * three Commit methods: into the image's embedded XMP, into an XMP sidecar file, or as EXIF. The
 * Update methods take no file path; only the Commit methods name a target file. The file utilities
 * passed to the constructor are kept for subclasses.
 */
using System;
using System.IO;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Imaging;

namespace Nordetia.Core.Services.Imaging
{
    public abstract class ImageMetadataWriterBase : ServiceBase, IImageMetadataWriter
    {
        protected Stream ImageStream { get; private set; }
        protected IImageFileUtilities ImageFileUtilities { get; private set; }

        public ImageMetadataWriterBase(IImageFileUtilities imageFileUtilities, string loggerName) : base(loggerName)
        {
            this.ImageFileUtilities = imageFileUtilities;
        }

        public abstract bool CommitXMPInPlace(
            string imageFilePath,
            bool hadExifMetadataChanges,
            DateTime metadataDate
        );

        public abstract bool CommitXmpSidecar(
            string sidecarFilePath,
            bool hadExifMetadataChanges,
            DateTime metadataDate
        );

        /// <summary>
        /// CommitExif reports two results, the return value and the out flag changesApplied, whose
        /// value can be passed to the hadExifMetadataChanges parameter of either XMP commit.
        /// </summary>
        public abstract bool CommitExif(string imageFilePath, out bool changesApplied);

        public abstract void UpdateFaceRegions(MwgRegions regions);
        public abstract void UpdateGpsLocation(GpsPosition location, Address address);
        public abstract void UpdateLocationTitle(string locationTitle);
        public abstract void UpdateKeywords(string[] keywords);
        public abstract void UpdateDateTimeTaken(DateTime? dateTimeTaken);
        public abstract void UpdateTitle(string title);
        public abstract void UpdateDescription(string description);
        public abstract void UpdateAuthor(string author);
        public abstract void UpdateCopyright(string copyright);
        /// <summary>
        /// Orientation can be set either as an absolute enum value here or through
        /// UpdateRotationDirection below.
        /// </summary>
        public abstract void UpdateOrientation(MetadataEnums.Orientations orientation);
        public abstract void UpdateRotationDirection(Commands.Special.RotationDirection rotationDirection);
    }
}
