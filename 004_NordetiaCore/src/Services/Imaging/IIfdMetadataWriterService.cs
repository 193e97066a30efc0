using System;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Platform-neutral adapter over <see cref="IFD.IMetadataTagWriter"/> that exposes
    /// the subset of metadata-write behavior needed by the core (image attributes and
    /// in-camera rotation). Implementations are responsible for handling RIFF-backed
    /// formats by temporarily converting them to TIFF-backed for the edit and converting back.
    /// </summary>
    public interface IIfdMetadataWriterService
    {
        /// <summary>
        /// Begin editing metadata on the image referenced in a previous call to
        /// <see cref="IImageMetadataReader.Initialize"/>. Returns false if the
        /// opened image has no writable IFD-metadata interface (e.g. RIFF source that
        /// could not be converted).
        /// </summary>
        bool StartMetadataWriteOperation();

        /// <summary>
        /// Commit edited metadata values to the image. RIFF-backed sources are
        /// converted to TIFF-backed before the IFD write, then converted back to RIFF
        /// after the IFD commit. Returns true on success.
        /// </summary>
        bool CommitToImage(string imageFilePath);

        // ----- Setter stubs mirroring the IFD-backed sGet/sSet pattern -----
        // Implementations decide how to route each call (RIFF metadata chunk write vs. IFD write).

        void SetTitle(string title);
        void SetAuthor(string author);
        void SetCopyright(string copyright);
        /// <summary>
        /// Each setter routes to a RIFF metadata chunk or an IFD tag depending on the opened
        /// source; none of them touch disk until CommitToImage.
        /// </summary>
        void SetDescription(string description);
        /// <summary>
        /// A null value is accepted by the signature, so implementations must decide whether null
        /// clears the stored date or leaves it alone.
        /// </summary>
        void SetDateTimeTaken(DateTime? dateTimeTaken);

        /// <summary>RIFF-backed sources currently drop keywords.</summary>
        void SetKeywords(string[] keywords);

        /// <summary>
        /// Position and address travel together so one call can set both coordinates and the
        /// readable place fields.
        /// </summary>
        void SetLocationCreated(GpsPosition gpsPosition, Address address);
        /// <summary>
        /// Only changes the orientation tag; pixel data is not rotated here.
        /// </summary>
        void SetOrientation(MetadataEnums.Orientations orientation);
    }
}
