/*
 * Reads an exported XML data file from a library folder and turns each image-info element into an
 * ImportableImage. Open creates one forward-only XmlTextReader that all the reading methods
 * advance. ReadImage, ReadImageFast and TotalImages therefore each go on from wherever the last
 * call left off, and Close releases the reader. ReadImage loads the image file, its metadata, a
 * pixel hash and face regions scaled to the image size. CanImportLibrary checks the folder layout,
 * and Verify opens, counts and closes in one pass.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Imaging;
using Nordetia.Core.Logging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import
{
    public class JalroliaImportProvider : IImageImportProvider
    {
        public const string JALROLIA_DATA_PATH = "Jalrolia Data";
        /// <summary>
        /// Nonzero codes returned by CanImportLibrary; 0 means every check passed.
        /// </summary>
        private const int ERROR_DIRECTORY_NOT_FOUND = 65541;
        private const int ERROR_PATH_NOT_VALID = 65552;
        private const int ERROR_IMPORT_SOURCE_INFO_MISSING = 65553;
        private NLog.ILogger _logger;
        /// <summary>
        /// Shared cursor that is null until Open and again after Close, so every reading method
        /// needs Open first.
        /// </summary>
        private XmlTextReader reader;

        private readonly IImageMetadataReader metadataReader;
        private readonly ILibraryService libraryService;
        private readonly IImageFileManagerService imageFileManagerService;

        /// <summary>
        /// Dependencies come from the MvvmCross IoC container, so they must be registered before
        /// this provider is created.
        /// </summary>
        public JalroliaImportProvider()
        {
            _logger = LogManager.GetCurrentClassLogger();
            metadataReader = Mvx.IoCProvider.Resolve<IImageMetadataReader>();
            libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
        }

        /// <summary>
        /// The checks run in order, and the first failure sets the code: the folder exists, the
        /// library service accepts it, then its library subfolder exists.
        /// </summary>
        public int CanImportLibrary(string libraryPath)
        {
            _logger.Trace("CanImport {0}", libraryPath);

            int ecode = 0;

            if (!Directory.Exists(libraryPath))
            {
                ecode = ERROR_DIRECTORY_NOT_FOUND;
            }

            if (ecode == 0)
            {
                var isValidLibrary = libraryService.PathIsValidLibrary(libraryPath);

                if (!isValidLibrary)
                {
                    ecode = ERROR_PATH_NOT_VALID;
                }
            }

            if (ecode == 0)
            {
                if (!Directory.Exists(GetLibraryFilePath(libraryPath)))
                {
                    ecode = ERROR_IMPORT_SOURCE_INFO_MISSING;
                }
            }

            _logger.Debug("CanImport ecode {o}", ecode);

            return ecode;
        }

        /// <summary>
        /// Advances one XML node of any kind, not one image, and returns false at the end of the
        /// document.
        /// </summary>
        public bool MoveNextImage()
        {
            bool result = reader.Read();
            return result;
        }

        /// <summary>
        /// The data file is read from the library subfolder of libraryPath, not from libraryPath
        /// itself.
        /// </summary>
        public void Open(string libraryPath)
        {
            reader = new XmlTextReader(GetXMLDataFilePath(libraryPath));
        }

        public void Close()
        {
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
                reader = null;
            }
        }

        /// <summary>
        /// Skips nodes until the next image-info element and builds the image from it. Returns
        /// false, with importableImage null, at the end of the document. A missing image file or an
        /// unsupported type throws, and a later call goes on from the reader's current position.
        /// </summary>
        public bool ReadImage(out ImportableImage importableImage)
        {
            importableImage = null;

            while (MoveNextImage())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == Constants.XML_IMAGEINFO)
                {
                    JalroliaFileData jalroliaData = reader.ReadJalroliaFileData();
                    // The existence check and every later read use the normalized path.
                    jalroliaData.Path = IOUtilities.NormalizePath(jalroliaData.Path);

                    if (!File.Exists(jalroliaData.Path)){
                        throw new Exception("Image file does not exist: " + jalroliaData.Path + ".");
                    }

                    _logger.Debug("Reading image {0}", jalroliaData.Path);

                    ImageFileType ftype = ImageFileType.Unsupported;
                    ImageAttributes imageAttributes = new ImageAttributes();
                    ImageMetadata imageMetaData = null;

                    // Initialize must run first, because the two read calls below take no path and
                    // act on the file given here.
                    ftype = metadataReader.Initialize(jalroliaData.Path);
                    if (!ftype.IsSupportedFileType())
                    {
                        throw new Exception(String.Format("Unsupported file type {0}", ftype));
                    }

                    imageAttributes = metadataReader.ReadImageAttributes();

                    imageMetaData = metadataReader.LoadAllMetadata();

                    byte[] hash = ImageUtils.CalculatePixelDataMD5Hash(jalroliaData.Path, ftype);

                    importableImage = new ImportableImage();
                    importableImage.ImageAttributes = imageAttributes;
                    importableImage.Path = jalroliaData.Path;
                    importableImage.Hash = hash;
                    // Face regions are scaled to the width and height read from the image file
                    // itself.
                    importableImage.FaceRegions = jalroliaData.BuildMetaDataFaceRegions(new Size(imageAttributes.Width, imageAttributes.Height));
                    importableImage.GpsPosition = imageMetaData.GpsPosition;
                    importableImage.AddressOfLocationShown = imageMetaData.AddressOfLocationShown;
                    importableImage.Description = imageMetaData.Description;
                    importableImage.Tags = imageMetaData.Tags;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds and parses the next image-info element without opening the image file; Verify uses
        /// it to count.
        /// </summary>
        public bool ReadImageFast()
        {
            while (MoveNextImage())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == Constants.XML_IMAGEINFO)
                {
                    JalroliaFileData jalroliaData = reader.ReadJalroliaFileData();
                    return true;
                }
            }

            return false;
        }

        private string GetXMLDataFilePath(string libraryPath)
        {
            string fullLibraryPath = GetLibraryFilePath(libraryPath);
            string path = System.IO.Path.Combine(fullLibraryPath, Constants.XML_DATA_FILE);
            return path;
        }

        private string GetLibraryFilePath(string libraryPath)
        {
            string path = System.IO.Path.Combine(libraryPath, Constants.LIBRARY_FOLDER);
            return path;
        }

        /// <summary>
        /// Each successful parse adds one to CountSuccess and each exception one to CountFailure,
        /// and both add one to TotalImages. Library and IsCancelled keep their defaults.
        /// </summary>
        public ImageImportResult Verify(string libraryPath)
        {
            _logger.Trace("Verify library path: {0}", libraryPath);

            ImageImportResult result = new ImageImportResult();

            Open(libraryPath);

            bool hasMore = true;
            while (hasMore)
            {
                try
                {
                    hasMore = ReadImageFast();
                    if (hasMore)
                    {
                        result.CountSuccess++;
                        result.TotalImages++;
                    }
                }
                catch (Exception e)
                {
                    result.CountFailure++;
                    result.TotalImages++;
                    _logger.Error(e, "Image Cannot be imported ");
                }
            }

            Close();

            return result;
        }

        /// <summary>
        /// Counts image-info elements from the reader's current position to the end and leaves the
        /// reader at the end of the document, so reading images afterwards needs a new Open.
        /// </summary>
        public int TotalImages()
        {
            int count = 0;

            while (MoveNextImage())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == Constants.XML_IMAGEINFO)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
