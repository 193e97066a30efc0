/*
 * Base for metadata readers, where Initialize records a file path and detects its image type
 * through the injected file utilities, and subclasses implement the three load methods. FilePath
 * and ImageFileType have private setters and are assigned only in Initialize, so they hold
 * defaults until it runs.
 */
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Services.Imaging
{
    public abstract class ImageMetadataReaderBase : ServiceBase, IImageMetadataReader
    {
        protected string FilePath { get; private set; }
        protected ImageFileType ImageFileType { get; private set; }
        protected IImageFileUtilities ImageFileUtilities { get; private set; }

        public ImageMetadataReaderBase(IImageFileUtilities imageFileUtilities, string loggerName) : base(loggerName)
        {
            this.ImageFileUtilities = imageFileUtilities;
        }

        public ImageFileType Initialize(string filePath)
        {
            Logger.Trace("Initialize() Begin");


            FilePath = filePath;

            // Files with natively supported extensions are typed from their header bytes, giving
            // Unsupported if the file cannot be read; all others are typed by extension alone.
            ImageFileType = ImageFileUtilities.GetImageFileType(filePath);
            Logger.Trace("FileType: {0}", ImageFileType);

            return ImageFileType;
        }

        public abstract ImageAttributes ReadImageAttributes();

        public abstract ImageMetadata LoadAllMetadata();

       /// <summary>
       /// Load only IFD metadata from EXIF tags without XMP supplementation.
       /// This returns the authoritative binary metadata directly from the image file.
       /// </summary>
       public abstract ImageIfdMetadata LoadIfdMetadata();
    }
}
