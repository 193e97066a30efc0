/*
 * Gives image metadata writers a shared base that only keeps the injected file utilities and
 * leaves every metadata operation abstract. The Update methods each take one kind of value: face
 * regions, a GPS position with an address, keywords, date taken, title, description, orientation
 * or rotation direction. The three Commit methods take a target path and return a bool. There are
 * two ways to write XMP, into the image file itself or into a separate sidecar file, plus a
 * separate EXIF write.
 */
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Repository.Models;
using System;
using System.IO;

namespace Nordetia.Core.Services.Imaging
{
  public abstract class ImageMetadataWriterBase : ServiceBase, IImageMetadataWriter
  {
    #region Constructors

    public ImageMetadataWriterBase(IImageFileUtilities imageFileUtilities, string loggerName) : base(loggerName)
    {
      ImageFileUtilities = imageFileUtilities;
    }

    #endregion Constructors

    #region Properties

    protected IImageFileUtilities ImageFileUtilities { get; private set; }

    /// <summary>
    /// A stream for the primary image file.
    /// </summary>
    protected Stream ImageStream { get; private set; }

    #endregion Properties

    #region Methods (IImageMetadataWriter)

    /// <summary>
    /// Both XMP commits also take a flag saying whether EXIF metadata changed, and the date to
    /// record as the metadata date.
    /// </summary>
    public abstract bool CommitXMPInPlace(string imageFilePath, bool hadExifMetadataChanges, DateTime metadataDate);

    public abstract bool CommitXmpSidecar(string sidecarFilePath, bool hadExifMetadataChanges, DateTime metadataDate);

    /// <summary>
    /// Unlike the XMP commits, this one also reports through an out parameter whether any changes
    /// were applied, beside its bool result.
    /// </summary>
    public abstract bool CommitExif(string imageFilePath, out bool changesApplied);

    #endregion Methods (IImageMetadataWriter)

    #region Methods (Metadata Updates)

    public abstract void UpdateFaceRegions(MwgRegions regions);

    public abstract void UpdateGpsLocation(GpsPosition location, Address address);

    public abstract void UpdateKeywords(string[] keywords);

    /// <summary>
    /// A null date is allowed by the signature, so callers can pass no date taken.
    /// </summary>
    public abstract void UpdateDateTimeTaken(DateTime? dateTimeTaken);

    public abstract void UpdateTitle(string title);

    public abstract void UpdateDescription(string description);

    public abstract void UpdateOrientation(MetadataEnums.Orientations orientation);

    public abstract void UpdateRotationDirection(RotationDirection rotationDirection);

    #endregion Methods (Metadata Updates)
  }
}
