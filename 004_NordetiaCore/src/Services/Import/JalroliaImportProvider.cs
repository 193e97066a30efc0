using System;
using System.IO;
using System.Drawing;
using System.Xml;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Models;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import;

/// <summary>
/// Import images from a Jalrolia library. 
/// Reads in library.xml and the photos in the library.
/// </summary>
public class JalroliaImportProvider : IImageImportProvider
{
  /// <summary>
  /// Import classes, logs the library being checked and the numeric result.
  /// </summary>
  private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

  public const string JALROLIA_DATA_PATH = "Jalrolia Data";

  private XmlTextReader reader;
  private string jalroliaLibraryPath;

  private readonly IImageMetadataReader imageMetadataReader;
  private readonly ILibraryService libraryService;
  private readonly IImageFileManagerService imageFileManagerService;

  public JalroliaImportProvider()
  {
    imageMetadataReader = Mvx.IoCProvider.Resolve<IImageMetadataReader>();
    libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
    imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
  }

  /// <summary>
  /// Returns 0 when the folder can be imported, otherwise the first failing check's code: missing
  /// folder, not a valid library, or no Jalrolia data subfolder. Later checks run only while the
  /// result is still 0.
  /// </summary>
  public int CanImportLibrary(string libraryPath)
  {
    this.logger.Trace("CanImportLibrary() => '{0}'", libraryPath);

    int returnValue = 0;

    if (!Directory.Exists(libraryPath))
      returnValue = ErrorCodes.ERR_FOLDER_NOT_EXIST;

    if (returnValue == 0)
    {
      bool result = libraryService.PathIsValidLibrary(libraryPath);
      if (!result)
        returnValue = ErrorCodes.ERR_INVALID_LIBRARY_PATH;
    }

    if (returnValue == 0)
    {
      if (!Directory.Exists(GetPathToJalroliaDataFolder(libraryPath)))
        returnValue = ErrorCodes.ERR_INVALID_JALROLIA_LIBRARY_PATH;
    }

    this.logger.Debug("CanImportLibrary() => {0}", returnValue);
    return returnValue;
  }

  public bool MoveNextImage()
  {
    return this.reader.Read();
  }

  /// <summary>
  /// Must be called before MoveNextImage, ReadImage or TotalImages, since they all read through
  /// this reader. XmlResolver is null, so no external entities or DTDs in library.xml are fetched.
  /// </summary>
  public void Open(string libraryPath)
  {
    this.jalroliaLibraryPath = libraryPath;
    this.reader = new XmlTextReader(this.GetPathToJalroliaXmlFile(libraryPath)) { XmlResolver = null };
  }

  /// <summary>
  /// Safe to call twice; the null check and the reset to null let a closed provider be reopened
  /// with Open.
  /// </summary>
  public void Close()
  {
    if (null != this.reader)
    {
      this.reader.Close();
      this.reader.Dispose();
      this.reader = null;
    }
  }

  /// <summary>
  /// Prepare an <see cref="ImportableImage"/> from the <see cref="JalroliaFileData"/>.
  /// </summary>
  /// <param name="importableImage">prepared image</param>
  /// <returns>Success</returns>
  public bool ReadImage(out ImportableImage importableImage)
  {
    // Scans forward to the next FileData element and builds one image from it. It returns false
    // only when the XML is exhausted. A missing or unsupported file throws rather than being
    // skipped.
    importableImage = default;

    while (MoveNextImage())
    {
      if (reader.NodeType == XmlNodeType.Element && reader.Name == "FileData")
      {
        JalroliaFileData jalroliaFileData = reader.ReadJalroliaFileData();
        // Full path may differ from the Jalrolia export; resolve it against the library folder.
        jalroliaFileData.Path = ResolveExistingImagePath(jalroliaFileData.Path, this.jalroliaLibraryPath);

        if(!File.Exists(jalroliaFileData.Path))
        {
          // shouldn't ever happen, since we verified the library first, or why are you importing!?
          throw new Exception($"File not found: '{jalroliaFileData.Path}'");
        }

        this.logger.Debug("Importing file '{0}'", jalroliaFileData.Path);

        ImageFileType imageFileType = ImageFileType.Unsupported;
        ImageAttributes imageAttributes = default;
        ImageMetadata metadata = null!;

        imageFileType = this.imageMetadataReader.Initialize(jalroliaFileData.Path);

        if (!imageFileType.IsSupportedFileType())
        {
          // shouldn't ever happen, since we verified the library first, or why are you importing!?
          throw new Exception($"Unsupported file format {imageFileType}");
        }

        imageAttributes = this.imageMetadataReader.ReadImageAttributes();
        metadata = this.imageMetadataReader.LoadAllMetadata();

        // Hash is over pixel data, so the same photo with edited metadata hashes the same.
        byte[] md5Hash = ImageUtils.CalculatePixelDataMD5Hash(jalroliaFileData.Path, imageFileType);

        importableImage = new ImportableImage();
        importableImage.ImageAttributes = imageAttributes;
        importableImage.Path = jalroliaFileData.Path;
        importableImage.Hash = md5Hash;
        // Face regions from the XML are scaled to the actual pixel size read from the file, so the
        // attributes must be read first.
        importableImage.FaceRegions = jalroliaFileData.BuildMetaDataFaceRegions(new Size(imageAttributes.Width, imageAttributes.Height));
        importableImage.GpsPosition = metadata.GpsPosition;
        importableImage.AddressOfLocationShown = metadata.AddressOfLocationShown;
        importableImage.Description = metadata.Description;
        importableImage.Tags = metadata.Tags;

        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Quick scan of XML, not reading the photo files or creating <see cref="ImportableImage"/>.
  /// </summary>
  /// <returns>Success</returns>
  public bool ReadImageFast()
  {
    // Advances past the next FileData element without touching the photo file. It shares the
    // reader position with ReadImage and Verify.
    while (MoveNextImage())
    {
      if (reader.NodeType == XmlNodeType.Element && reader.Name == "FileData")
      {
        JalroliaFileData jalroliaFileData = reader.ReadJalroliaFileData();

        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Maps a path from the XML to a file that exists, trying these in order: the path as written;
  /// the part under the library root; the part after a folder named like the library; and finally
  /// just the file name under the root. If nothing exists, the normalized input is returned
  /// unchanged. Comparisons assume '\' separators and ignore case.
  /// </summary>
  internal static string ResolveExistingImagePath(string xmlPath, string libraryRoot)
  {
    if (string.IsNullOrWhiteSpace(xmlPath))
      return xmlPath;

    string normalized = IOUtilities.NormalizePath(xmlPath);
    if (File.Exists(normalized))
      return Path.GetFullPath(normalized);

    if (string.IsNullOrWhiteSpace(libraryRoot))
      return normalized;

    // Trailing separators are trimmed so that the root plus "\" prefix test and the Substring
    // offsets line up. For example, root "D:\Lib\" gives "D:\Lib", and "D:\Lib\a\b.jpg" gives
    // relative "a\b.jpg".
    string normalizedRoot = Path.GetFullPath(IOUtilities.NormalizePath(libraryRoot).TrimEnd('\\'));
    string relative;

    if (Path.IsPathRooted(normalized))
    {
      string rootPrefix = normalizedRoot + "\\";
      if (normalized.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ||
          normalized.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
      {
        relative = normalized.Length > normalizedRoot.Length
          ? normalized.Substring(normalizedRoot.Length).TrimStart('\\')
          : string.Empty;
      }
      else
      {
        // For a path from another machine, such as "C:\Users\x\Lib\2010\p.jpg" with root "E:\Lib",
        // the text after "\Lib\" ("2010\p.jpg") is retried under the new root.
        string libName = Path.GetFileName(normalizedRoot);
        string marker = "\\" + libName + "\\";
        int idx = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        relative = idx >= 0
          ? normalized.Substring(idx + marker.Length)
          : Path.GetFileName(normalized);
      }
    }
    else
    {
      relative = normalized.TrimStart('\\');
    }

    // Path equal to the root itself, nothing to combine.
    if (string.IsNullOrEmpty(relative))
      return normalized;

    string candidate = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
    return File.Exists(candidate) ? candidate : normalized;
  }

  private string GetPathToJalroliaXmlFile(string jalroliaLibrary)
  {
    string datapath = this.GetPathToJalroliaDataFolder(jalroliaLibrary);

    return Path.Combine(datapath, "library.xml");
  }

  private string GetPathToJalroliaDataFolder(string jalroliaLibrary)
  {
    return Path.Combine(jalroliaLibrary, JALROLIA_DATA_PATH);
  }

  /// <inheritdoc/>
  /// <remarks>
  /// Avoid reading images into memory, fully scanning, etc., since this should be very rapid, returning only totals and errors
  /// Used to catch link errors on the XML before starting to import 1000s of files
  /// </remarks>
  public ImageImportResult Verify(string libraryPath)
  {
    this.logger.Trace("VerifyImportFile() => '{0}'", libraryPath);

    ImageImportResult result = new();
    this.Open(libraryPath);

    while (true)
    {
      try
      {
        if (this.ReadImageFast())
        {
          result.CountSuccess++;
          result.TotalImages++;
        }
        else
        {
          break;
        }
      }
      catch (Exception ex)
      {
        result.CountFailure++;
        result.TotalImages++;
        this.logger.Error(ex, "Unexpected error parsing files!");
      }
    }

    this.Close();

    return result;
  }

  /// <inheritdoc/>
  public int TotalImages()
  {
    // Consumes the reader to the end, so the provider must be reopened before reading images
    // afterwards.
    int returnValue = 0;

    while (MoveNextImage())
    {
      if (reader.NodeType == XmlNodeType.Element && reader.Name == "FileData")
      {
        returnValue++;
      }
    }

    return returnValue;
  }
}
