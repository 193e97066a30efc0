/*
 * Builds an import list from a folder tree by pairing each JSON sidecar with an image in the same
 * directory, then serves those pairs one by one through a cursor. Open scans the tree and parses
 * each sidecar once, MoveNextImage advances the index, and ReadImage reads the current image's
 * attributes, embedded metadata and pixel hash before merging the sidecar's description, location,
 * people and album into the result. Close drops the list and resets the index, so Open must come
 * before any cursor call. Verify runs its own Open and Close, which replaces and then clears any
 * list opened earlier.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Models;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Repository.Models;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Import;

/// <summary>
/// Import images from a Google Takeout archive containing photos with JSON metadata.
/// Each photo has a corresponding JSON file with metadata including people names.
/// </summary>
public class GoogleTakeoutImportProvider : IImageImportProvider
{
  private readonly NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

  private readonly IImageMetadataReader imageMetadataReader;
  private readonly ILibraryService libraryService;
  private readonly IImageFileManagerService imageFileManagerService;

  /// <summary>
  /// Null until Open and again after Close; every cursor method checks for null before indexing.
  /// </summary>
  private List<GoogleTakeoutPhotoFile>? photoFiles;
  /// <summary>
  /// Starts one before the first entry because MoveNextImage increments before it tests, so the
  /// first call moves to index 0.
  /// </summary>
  private int currentIndex = -1;
  private string? takeoutRootPath;

  /// <summary>
  /// Dependencies come from the MvvmCross container at construction time, so they must be
  /// registered before this provider is created.
  /// </summary>
  public GoogleTakeoutImportProvider()
  {
    imageMetadataReader = Mvx.IoCProvider.Resolve<IImageMetadataReader>();
    libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
    imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
  }

  /// <summary>
  /// Returns 0 when the folder can be imported, otherwise the code of the first failing check:
  /// missing folder, not a valid library, or no Takeout layout. Each later check runs only while
  /// the result is still 0.
  /// </summary>
  public int CanImportLibrary(string libraryPath)
  {
    logger.Trace("CanImportLibrary() => '{0}'", libraryPath);

    int returnValue = 0;

    if (!Directory.Exists(libraryPath))
      returnValue = (int)CanImportLibraryReturnValues.PathInvalid;

    if (returnValue == 0)
    {
      bool result = libraryService.PathIsValidLibrary(libraryPath);
      if (!result)
        returnValue = (int)CanImportLibraryReturnValues.NotValidLibrary;
    }

    // This check can enumerate the whole tree several times, once per top-level subdirectory whose
    // name does not match, so it can be slow on large archives.
    if (returnValue == 0)
    {
      // Check for Google Takeout structure: should contain JSON files and image files
      if (!IsValidGoogleTakeoutArchive(libraryPath))
        returnValue = ErrorCodes.ERR_INVALID_GOOGLE_TAKEOUT_ARCHIVE;
    }

    logger.Debug("CanImportLibrary() => {0}", returnValue);
    return returnValue;
  }

  /// <summary>
  /// Scanning and JSON parsing happen here in one pass, so the time Open takes grows with the
  /// archive size, and later reads touch only image files.
  /// </summary>
  public void Open(string libraryPath)
  {
    logger.Trace("Open() => '{0}'", libraryPath);

    takeoutRootPath = libraryPath;
    photoFiles = new List<GoogleTakeoutPhotoFile>();
    currentIndex = -1;

    // Scan for JSON files and corresponding images
    ScanTakeoutArchive(libraryPath);

    logger.Info("Found {0} photos in Google Takeout archive", photoFiles.Count);
  }

  public void Close()
  {
    photoFiles?.Clear();
    photoFiles = null;
    currentIndex = -1;
    takeoutRootPath = null;
  }

  /// <summary>
  /// The index is incremented even after the end, so the result stays false on later calls until
  /// Open resets it; after Close it is false because the list is null.
  /// </summary>
  public bool MoveNextImage()
  {
    currentIndex++;
    return photoFiles != null && currentIndex < photoFiles.Count;
  }

  /// <summary>
  /// Reads the entry under the cursor without advancing it, and returns false only when there is no
  /// current entry. A missing file, an unsupported format or a reader error is logged and rethrown
  /// instead of returning false.
  /// </summary>
  public bool ReadImage(out ImportableImage importableImage)
  {
    importableImage = default;

    if (photoFiles == null || currentIndex >= photoFiles.Count || currentIndex < 0)
      return false;

    var photoFile = photoFiles[currentIndex];

    try
    {
      logger.Debug("Importing file '{0}'", photoFile.PhotoFilePath);

      if (!File.Exists(photoFile.PhotoFilePath))
      {
        throw new Exception($"Photo file not found: '{photoFile.PhotoFilePath}'");
      }

      // Initialize binds the metadata reader to this file; ReadImageAttributes and LoadAllMetadata
      // take no path and read from that file, so they must follow it.
      ImageFileType imageFileType = imageMetadataReader.Initialize(photoFile.PhotoFilePath);
      if (!imageFileType.IsSupportedFileType())
      {
        throw new Exception($"Unsupported file format {imageFileType}");
      }

      ImageAttributes imageAttributes = imageMetadataReader.ReadImageAttributes();
      ImageMetadata metadata = imageMetadataReader.LoadAllMetadata();

      // The hash is taken over pixel data for the detected file type, so two files with the same
      // pixels but different metadata hash alike.
      byte[] md5Hash = ImageUtils.CalculatePixelDataMD5Hash(photoFile.PhotoFilePath, imageFileType);

      importableImage = new ImportableImage
      {
        Path = photoFile.PhotoFilePath,
        ImageAttributes = imageAttributes,
        Hash = md5Hash
      };

      // Map Google Takeout metadata to ImportableImage
      MapGoogleTakeoutMetadata(photoFile, importableImage, metadata, imageAttributes);

      return true;
    }
    catch (Exception ex)
    {
      logger.Error(ex, "Error reading image '{0}'", photoFile.PhotoFilePath);
      throw;
    }
  }

  /// <summary>
  /// Quick scan without reading image files or parsing JSON.
  /// </summary>
  /// <returns>Success</returns>
  public bool ReadImageFast()
  {
    // Checks only that the cursor is on an entry, because sidecars were already parsed during Open
    // and no file needs opening here.
    return currentIndex >= 0 && photoFiles != null && currentIndex < photoFiles.Count;
  }

  /// <inheritdoc/>
  public int TotalImages()
  {
    // Returns 0 before Open or after Close.
    return photoFiles?.Count ?? 0;
  }

  public ImageImportResult Verify(string libraryPath)
  {
    logger.Trace("Verify() => '{0}'", libraryPath);

    ImageImportResult result = new();

    try
    {
      Open(libraryPath);

      // Open has just assigned the list, so it is non-null here even when the scan found nothing.
      foreach (var photoFile in photoFiles!)
      {
        try
        {
          if (File.Exists(photoFile.PhotoFilePath))
          {
            result.CountSuccess++;
          }
          else
          {
            result.CountFailure++;
            logger.Warn("Photo file not found: '{0}'", photoFile.PhotoFilePath);
          }
          // Both branches count toward the total, so TotalImages always equals CountSuccess plus
          // CountFailure.
          result.TotalImages++;
        }
        catch (Exception ex)
        {
          result.CountFailure++;
          result.TotalImages++;
          logger.Error(ex, "Error verifying file: '{0}'", photoFile.PhotoFilePath);
        }
      }
    }
    finally
    {
      Close();
    }

    logger.Info("Verification complete: {0} success, {1} failure, {2} total",
      result.CountSuccess, result.CountFailure, result.TotalImages);

    return result;
  }

  /// <summary>
  /// A top-level subdirectory whose lowercased name contains "takeout", "google photos" or "photos
  /// from" is enough on its own, with no look at its files; for example a folder named "Takeout"
  /// returns true at once. If no subdirectory passes, the root itself is tested for paired files.
  /// </summary>
  private bool IsValidGoogleTakeoutArchive(string path)
  {
    // Check for Google Takeout directory structure (typical Takeout structure has these)
    var directories = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);

    // Look for typical Takeout directories
    foreach (var dir in directories)
    {
      var dirName = Path.GetFileName(dir).ToLowerInvariant();

      if (dirName.Contains("takeout") ||
          dirName.Contains("google photos") ||
          dirName.Contains("photos from") ||
          HasGoogleTakeoutStructure(dir))
      {
        return true;
      }
    }

    // Check if the root path itself has Takeout structure
    return HasGoogleTakeoutStructure(path);
  }

  /// <summary>
  /// Enumerates the tree twice, once for JSON files and once for images, then tests only the first
  /// ten JSON files in enumeration order. If none of those ten has a paired image, the result is
  /// false even when later sidecars would pair.
  /// </summary>
  private bool HasGoogleTakeoutStructure(string path)
  {
    // Look for JSON files (Google Takeout metadata files)
    var jsonFiles = Directory.GetFiles(path, "*.json", SearchOption.AllDirectories);

    // Look for image files
    var imageFiles = Directory.GetFiles(path, "*", SearchOption.AllDirectories)
      .Where(f => IsImageFile(f))
      .ToArray();

    // Should have both JSON and image files
    if (jsonFiles.Length > 0 && imageFiles.Length > 0)
    {
      // Check if at least one JSON file corresponds to an image file
      foreach (var jsonFile in jsonFiles.Take(10)) // Check first 10 to avoid performance issues
      {
        var correspondingImage = GetCorrespondingImageFile(jsonFile, imageFiles);
        if (!string.IsNullOrEmpty(correspondingImage))
        {
          return true;
        }
      }
    }

    return false;
  }

  private void ScanTakeoutArchive(string rootPath)
  {
    logger.Info("Scanning Google Takeout archive at '{0}'", rootPath);

    // Images are filtered by extension only; any file type that IsImageFile rejects can never be
    // paired with a sidecar.
    var allJsonFiles = Directory.GetFiles(rootPath, "*.json", SearchOption.AllDirectories);
    var allImageFiles = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories)
      .Where(f => IsImageFile(f))
      .ToArray();

    logger.Info("Found {0} JSON files and {1} image files", allJsonFiles.Length, allImageFiles.Length);

    // Log some sample files for debugging
    if (allJsonFiles.Length > 0)
      logger.Debug("Sample JSON file: '{0}'", allJsonFiles[0]);
    if (allImageFiles.Length > 0)
      logger.Debug("Sample image file: '{0}'", allImageFiles[0]);

    // Each sidecar yields at most one entry, but sidecars are matched independently. An image with
    // both "a.jpg.json" and "a.jpg.supplemental-metadata.json" is therefore added twice.
    foreach (var jsonFile in allJsonFiles)
    {
      try
      {
        string? correspondingImage = GetCorrespondingImageFile(jsonFile, allImageFiles);

        if (string.IsNullOrEmpty(correspondingImage))
        {
          logger.Debug("No matching image found for JSON: '{0}'", Path.GetFileName(jsonFile));
          continue;
        }

        logger.Debug("Matched JSON '{0}' to image '{1}'", Path.GetFileName(jsonFile), Path.GetFileName(correspondingImage));

        // Read JSON metadata
        var metadata = ParseJsonMetadata(jsonFile);
        // A null result, from a parse error or from JSON that deserializes to null, skips the
        // pair; the error is already logged inside ParseJsonMetadata.
        if (metadata != null)
        {
          var photoFile = new GoogleTakeoutPhotoFile
          {
            PhotoFilePath = correspondingImage,
            JsonFilePath = jsonFile,
            Metadata = metadata,
            AlbumName = ExtractAlbumName(correspondingImage, rootPath)
          };

          // Open created the list before calling this scan, so it is non-null here.
          photoFiles!.Add(photoFile);
        }
      }
      catch (Exception ex)
      {
        logger.Warn(ex, "Error processing JSON file '{0}'", jsonFile);
        // Continue processing other files
      }
    }

    logger.Info("Successfully processed {0} photo files", photoFiles.Count);
  }

  /// <summary>
  /// Every sidecar is compared against every image, so the cost grows with sidecars times images.
  /// The first same-directory image wins when its full file name is a prefix of the sidecar name
  /// and the rest is accepted. For example, "IMG_1.jpg" pairs with "IMG_1.jpg.json" (rest ".json")
  /// and with "IMG_1.jpg.supplemental-metadata.json", but not with "IMG_1.json", because
  /// "IMG_1.jpg" is not a prefix of it.
  /// </summary>
  private string? GetCorrespondingImageFile(string jsonFile, string[] imageFiles)
  {
    string jsonFileName = Path.GetFileName(jsonFile);
    string jsonDirectory = Path.GetDirectoryName(jsonFile);

    logger.Trace("GetCorrespondingImageFile: Looking for match for JSON '{0}' in directory '{1}'", jsonFileName, jsonDirectory);

    // Exact-stem match on image basename in the same directory (avoids Google's "-01" dup marker
    // mis-matching e.g. "X-01.jpg" against "X-02.jpg.json").
    foreach (var imageFile in imageFiles)
    {
      string imageDir = Path.GetDirectoryName(imageFile);
      string imageFileName = Path.GetFileName(imageFile);

      if (!jsonDirectory.Equals(imageDir, StringComparison.OrdinalIgnoreCase))
        continue;

      if (jsonFileName.StartsWith(imageFileName, StringComparison.OrdinalIgnoreCase))
      {
        string remainder = jsonFileName.Substring(imageFileName.Length);
        if (remainder.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
            remainder.StartsWith(".supplemental", StringComparison.OrdinalIgnoreCase) ||
            (remainder.StartsWith(".", StringComparison.OrdinalIgnoreCase) &&
             remainder.IndexOf("metadata", StringComparison.OrdinalIgnoreCase) >= 0 &&
             remainder.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
          return imageFile;
        }
      }
    }

    return null;
  }

  /// <summary>
  /// Lowercasing makes the extension test case-insensitive, so "PHOTO.JPG" counts as an image.
  /// </summary>
  private bool IsImageFile(string filePath)
  {
    string extension = Path.GetExtension(filePath).ToLowerInvariant();
    return extension == ".jpg" || extension == ".jpeg" || extension == ".png"
      || extension == ".tiff" || extension == ".tif" || extension == ".heic";
  }

  /// <summary>
  /// Reads the whole sidecar into memory and deserializes it with Newtonsoft.Json; any read or
  /// parse error is logged and turned into null.
  /// </summary>
  private GoogleTakeoutMetadata? ParseJsonMetadata(string jsonFilePath)
  {
    try
    {
      string jsonContent = File.ReadAllText(jsonFilePath);
      return JsonConvert.DeserializeObject<GoogleTakeoutMetadata>(jsonContent);
    }
    catch (Exception ex)
    {
      logger.Warn(ex, "Error parsing JSON metadata from '{0}'", jsonFilePath);
      return null;
    }
  }

  /// <summary>
  /// Uses Uri.MakeRelativeUri to compute the path, and Uri.UnescapeDataString turns escapes such as
  /// "%20" back into spaces. A non-absolute path makes the Uri constructor throw; ExtractAlbumName
  /// catches that.
  /// </summary>
  private string GetRelativePath(string fromPath, string toPath)
  {
    if (string.IsNullOrEmpty(fromPath) || string.IsNullOrEmpty(toPath))
      return toPath;

    // Ensure fromPath ends with directory separator
    if (!fromPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
    {
      // Without the trailing separator the root is treated as a file, and its last segment stays
      // in the result. For example, from "C:\T" to "C:\T\a.jpg" would give "T/a.jpg" instead of
      // "a.jpg".
      fromPath += Path.DirectorySeparatorChar;
    }

    Uri fromUri = new Uri(fromPath);
    Uri toUri = new Uri(toPath);

    // Ensure both URIs are on the same host/scheme
    if (fromUri.Scheme != toUri.Scheme)
    {
      return toPath;
    }

    Uri relativeUri = fromUri.MakeRelativeUri(toUri);
    string relativePath = Uri.UnescapeDataString(relativeUri.ToString());

    // Convert forward slashes to backslashes on Windows (file URIs use /)
    if (String.Equals(toUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
      relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

    return relativePath;
  }

  /// <summary>
  /// Example: root "C:\T" and image "C:\T\Takeout\Google Photos\Trip\a.jpg" give the parts
  /// [Takeout, Google Photos, Trip, a.jpg], so the result is "Trip". Without a "Google Photos"
  /// part, "C:\T\Album\a.jpg" gives its parent folder, "Album", and an image directly under the
  /// root gives the default.
  /// </summary>
  private string ExtractAlbumName(string imagePath, string rootPath)
  {
    // Extract album name from directory structure
    // Typical structure: Takeout/Google Photos/AlbumName/photo.jpg
    try
    {
      var relativePath = GetRelativePath(rootPath, imagePath);
      var parts = relativePath.Split(Path.DirectorySeparatorChar);

      // Look for "Google Photos" directory and get the next directory as album name
      for (int i = 0; i < parts.Length - 1; i++)
      {
        if (parts[i].Equals("Google Photos", StringComparison.OrdinalIgnoreCase))
        {
          if (i + 1 < parts.Length)
          {
            return parts[i + 1];
          }
        }
      }

      // Fallback: use the parent directory name
      if (parts.Length > 1)
      {
        return parts[parts.Length - 2];
      }
    }
    catch (Exception ex)
    {
      logger.Warn(ex, "Error extracting album name for '{0}'", imagePath);
    }

    // The same default string is compared in MapGoogleTakeoutMetadata to keep it out of the tags,
    // so both places must stay in sync.
    return "Imported Photos";
  }

  /// <summary>
  /// Sidecar values win over values embedded in the image. Description and GPS fall back to
  /// embedded metadata only when the sidecar has none, and GpsPosition stays unset when no source
  /// has a location.
  /// </summary>
  private void MapGoogleTakeoutMetadata(GoogleTakeoutPhotoFile photoFile, ImportableImage importableImage,
    ImageMetadata existingMetadata, ImageAttributes imageAttributes)
  {
    var metadata = photoFile.Metadata;

    // Map description
    if (!string.IsNullOrEmpty(metadata.Description))
    {
      importableImage.Description = metadata.Description;
    }
    else if (!string.IsNullOrEmpty(existingMetadata.Description))
    {
      importableImage.Description = existingMetadata.Description;
    }

    // Map GPS coordinates (prefer manually set geo-data over extracted EXIF data)
    if (metadata.GeoData != null && (metadata.GeoData.Latitude != 0.0 || metadata.GeoData.Longitude != 0.0))
    {
      // Use geo-data (manually set location - preferred)
      importableImage.GpsPosition = new GpsPosition
      {
        Latitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Latitude, metadata.GeoData.Latitude),
        Longitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Longitude, metadata.GeoData.Longitude)
      };
    }
    else if (metadata.GeoDataExif != null && (metadata.GeoDataExif.Latitude != 0.0 || metadata.GeoDataExif.Longitude != 0.0))
    {
      // Fallback to EXIF geo-data
      importableImage.GpsPosition = new GpsPosition
      {
        Latitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Latitude, metadata.GeoDataExif.Latitude),
        Longitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Longitude, metadata.GeoDataExif.Longitude)
      };
    }
    else if (existingMetadata.GpsPosition != null)
    {
      // Keep existing GPS data from image file
      importableImage.GpsPosition = existingMetadata.GpsPosition;
    }

    // Create tags from people and existing tags
    List<string> tags = new List<string>();

    // Add existing tags
    if (metadata.Tags != null && metadata.Tags.Any())
    {
      // Tags are gathered in a fixed order: sidecar tags, prefixed people, album, then embedded
      // tags. The case-insensitive Distinct below keeps the first spelling, so earlier sources
      // decide the casing.
      tags.AddRange(metadata.Tags);
    }

    // Add people names as tags
    if (metadata.People != null && metadata.People.Any())
    {
      foreach (var person in metadata.People)
      {
        // The "GTakeout:" prefix keeps people apart from ordinary tags with the same text; for
        // example "GTakeout:Ann" and "Ann" both survive Distinct.
        if (!string.IsNullOrEmpty(person.Name))
        {
          // Add person name as tag with special prefix for easy identification
          tags.Add($"GTakeout:{person.Name}");
        }
      }
    }

    // Add album name as a tag
    if (!string.IsNullOrEmpty(photoFile.AlbumName) && photoFile.AlbumName != "Imported Photos")
    {
      tags.Add(photoFile.AlbumName);
    }

    // Add existing metadata tags
    if (existingMetadata.Tags != null && existingMetadata.Tags.Any())
    {
      tags.AddRange(existingMetadata.Tags.Select(t => t.Name));
    }

    // Remove duplicates and set tags
    var uniqueTags = tags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    importableImage.Tags = new TagList(uniqueTags);

    // Create face regions for people
    importableImage.FaceRegions = new List<MetadataFaceRegion>();

    // Store people names for tag assignment process
    if (metadata.People != null && metadata.People.Any())
    {
      // The unprefixed names are kept separately for later person matching; empty names are
      // dropped, and the property is left untouched when the sidecar lists no people.
      List<string> googleTakeoutPeopleNames = metadata.People
        .Where(p => !string.IsNullOrEmpty(p.Name))
        .Select(p => p.Name)
        .ToList();
      importableImage.GoogleTakeoutPeopleNames = googleTakeoutPeopleNames;
    }

    // Convert MWG regions to face regions if available
    if (existingMetadata.MwgRegions != null && existingMetadata.MwgRegions.RegionList.Any())
    {
      // Face regions come only from the embedded MWG regions, and regions without a name are
      // skipped. Their area values are fractions of the image size, so each is multiplied by the
      // pixel width or height and truncated by the int cast; for example, 0.25 × 4000 gives 1000.
      foreach (var region in existingMetadata.MwgRegions.RegionList)
      {
        if (!string.IsNullOrEmpty(region.Name))
        {
          importableImage.FaceRegions.Add(new MetadataFaceRegion
          {
            PersonName = region.Name,
            X = (int)(region.Area.X * imageAttributes.Width),
            Y = (int)(region.Area.Y * imageAttributes.Height),
            Width = (int)(region.Area.W * imageAttributes.Width),
            Height = (int)(region.Area.H * imageAttributes.Height)
          });
        }
      }
    }
  }
}
