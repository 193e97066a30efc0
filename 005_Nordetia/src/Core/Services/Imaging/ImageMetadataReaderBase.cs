/*
 * Gives image metadata readers a shared first step. Initialize stores the file path and asks the
 * injected file utilities for the file's type. The three abstract read methods are then overridden
 * per format and can use those protected values. Initialize has to run first, because nothing else
 * here sets FilePath or ImageFileType.
 */
using Nordetia.Core.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Imaging
{
  public abstract class ImageMetadataReaderBase : ServiceBase, IImageMetadataReader
  {
    #region Constructors

    public ImageMetadataReaderBase(IImageFileUtilities imageFileUtilities, string loggerName) : base(loggerName)
    {
      ImageFileUtilities = imageFileUtilities;
    }

    #endregion Constructors

    #region Properties

    protected IImageFileUtilities ImageFileUtilities { get; private set; }

    protected string FilePath { get; private set; }

    protected ImageFileType ImageFileType { get; private set; }

    #endregion Properties

    #region Methods (IImageMetadataReader)

    public ImageFileType Initialize(string filePath)
    {
      Logger.Debug("ImageMetadataReaderBase.Initialize()");

      FilePath = filePath;
      // The type found here is both stored and returned, so the caller can decide from the result
      // how to go on.
      ImageFileType = ImageFileUtilities.GetImageFileType(filePath);
      Logger.Debug("ImageFileType='{0}'", ImageFileType);

      return ImageFileType;
    }

    public abstract ImageAttributes ReadImageAttributes();
    public abstract Core.Models.ImageMetadata LoadAllMetadata();
    public abstract ImageIfdMetadata LoadIfdMetadata();

    #endregion Methods (IImageMetadataReader)
  }
}
