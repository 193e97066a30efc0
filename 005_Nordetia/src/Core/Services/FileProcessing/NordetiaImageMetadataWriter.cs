/*
 * Writes an image's pending metadata changes into each of its files, but only when the export
 * feature is licensed and the export setting is on. ConditionallyWriteImageMetadata checks both
 * gates. ProcessImage then loads the image with its related data and calls ProcessImageFile once
 * per file. Afterwards it stamps the image as processed in a fresh database scope.
 * ProcessImageFile holds the file in the locked-files list while it stages each dirty section on a
 * resolved IImageMetadataWriter and commits them as EXIF, embedded XMP or an XMP sidecar. It then
 * re-checks the file type, may recompute the pixel hash, and saves hash, metadata date and file
 * timestamps. A failure on one file is logged and the loop moves on, and the image is still
 * stamped afterwards.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utilities;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Logger and DbContextScopeFactory come from DataAwareServiceBase; every database write here
    /// opens its own scope from that factory.
    /// </summary>
    public class NordetiaImageMetadataWriter : DataAwareServiceBase, INordetiaImageMetadataWriter
    {
        private readonly ILicenseManagerService licenseManagerService;
        private readonly ISettingsService settingsService;
        private readonly IKeywordService keywordService;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly IImageFileService imageFileService;
        private readonly ILibraryService libraryService;
        private readonly IPeopleService peopleService;
        /// <summary>
        /// Each file write is bracketed by AddImageFile and ReleaseImageFile on this list, and the
        /// release sits in a finally block so it runs on every exit path.
        /// </summary>
        private readonly ILockedFilesList lockedFilesList;
        private readonly IImageFileUtilities imageFileUtilities;
        /// <summary>
        /// Returns true only when ProcessImage completes. It returns false when the feature is
        /// unlicensed, the setting is off, the image is missing, no update is required, or an
        /// exception occurs.
        /// </summary>
        public async Task<bool> ConditionallyWriteImageMetadata(
          long nordetiaImageId)
        {
            this.Logger.Debug("BEGIN-ConditionallyWriteImageMetadata(): nordetiaImageId=[{0}]", (object)nordetiaImageId);
            // The license is checked first, so an unlicensed install never reads settings at all.
            if (!this.licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata))
            {
                this.Logger.Debug("DONE-ConditionalyWriteMedataProcessor(): process ignored, feature not supported");
                return false;
            }
            Settings settings = this.settingsService.GetSettings();
            // The same Settings snapshot is passed down, so the keyword export flags are
            // consistent for every file of the image.
            if (settings.ExportImageMetadata)
                return await this.ProcessImage(nordetiaImageId, settings);
            this.Logger.Debug("DONE-ConditionalyWriteMedataProcessor(): process ignored, export metadata setting not enabled");
            return false;
        }

        private async Task<bool> ProcessImage(long nordetiaImageId, Settings settings)
        {
            if (this.Logger.IsDebugEnabled)
                this.Logger.Debug("BEGIN-ProcessImage(): nordetiaImageId=[{0}]", (object)nordetiaImageId);

            // A deep load is needed because ImageFiles, Faces and NordetiaImageKeywords are all
            // read later without further loading. A null result falls through to return false.
            NordetiaImage nordetiaImage = await nordetiaImageService.GetNordetiaImageDeepLoad(nordetiaImageId);
            if (nordetiaImage != null)
            {
                if (!EntityExtensions.RequiresMetadataUpdate(nordetiaImage))
                {
                    this.Logger.Debug("DONE-ProcessImage(): process ignored, no metadata update required; nordetiaImageId=[{0}]", (object)nordetiaImageId);
                    return false;
                }
                try
                {
                    // One timestamp is shared by every file's XMP commit and by the final
                    // ImageMetadataDate, so all of them carry the same metadata date.
                    DateTime now = DateTime.Now;
                    this.Logger.Debug<long, int?>("--Metadata file write progress for nordetia image id=[{0}] => tracking [{1}] files", nordetiaImage.Id, nordetiaImage.ImageFiles?.Count);
                    using (IEnumerator<ImageFile> enumerator = nordetiaImage.ImageFiles.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            ImageFile imageFile = enumerator.Current;
                            // DirtyMetadataSections is an enum passed by value. ProcessImageFile
                            // may OR Keywords into its own copy without changing the entity's
                            // flags or the value the next file receives.
                            bool writeExifSuccessful = await ProcessImageFile(nordetiaImage, imageFile, now, nordetiaImage.DirtyMetadataSections, settings);
                            if (!writeExifSuccessful)
                                this.Logger.Warn("Processing Metadata Directive For Image Failed, But Continuing - Image Will Be Processed; nordetiaImageId=[{0}]", (object)nordetiaImage.Id);
                        }
                    }
                    // The image is re-read inside a new scope instead of reusing the deep-loaded
                    // instance, which ProcessImageFile has already saved through its own scopes.
                    using (IDbContextScope dbContextScope = this.DbContextScopeFactory.Create())
                    {
                        nordetiaImage = nordetiaImageService.Find(nordetiaImageId);
                        if (nordetiaImage != null)
                        {
                            nordetiaImage.ImageMetadataDate = new DateTime?(now);
                            // This runs even when some files failed (they were only warned about
                            // above): the image is recorded as processed at its current
                            // MetadataVersion, and its dirty sections are cleared.
                            nordetiaImage.MetadataProcessed = nordetiaImage.MetadataVersion;
                            nordetiaImage.DirtyMetadataSections = MetadataSections.None;
                            nordetiaImageService.Update(nordetiaImage);
                            await dbContextScope.SaveChangesAsync();
                        }
                    }
                    this.Logger.Debug("DONE-ProcessImage(): done");
                    return true;
                }
                catch (Exception ex)
                {
                    // Any file writes completed before the exception stay on disk, but the image
                    // is not stamped, and the method returns false.
                    this.Logger.Error(ex, "Error During Process Of Image; nordetia image id=[{0}]", (object)nordetiaImageId);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the commit succeeded, the detected file type still matches, the
        /// pixel hash (for embedded-XMP types) was recomputed, and the entities were saved. Every
        /// other path logs and returns false.
        /// </summary>
        private async  Task<bool> ProcessImageFile(NordetiaImage nordetiaImage, ImageFile imageFile, DateTime metadataDate, MetadataSections metadataSections, Settings settings)
        {
            if (this.Logger.IsDebugEnabled)
                this.Logger.Debug("BEGIN-ProcessImageFile(): nordetia image id=[{0}] sections=[{1}] metadataDate=[{2}]", (object)nordetiaImage.Id, (object)metadataSections, (object)metadataDate);
            Library Library = this.libraryService.GetLibrary(imageFile.LibraryId);
            string filePath = EntityExtensions.GetAbsoluteFilePath(imageFile, Library);
            // The file is registered as locked before any write; the finally block releases it
            // even on exceptions or early returns.
            this.lockedFilesList.AddImageFile(Library, nordetiaImage, imageFile);
            try
            {
                // A new writer is resolved for each file. The Update calls below only stage
                // sections on it until a Commit call writes them.
                IImageMetadataWriter instance = Mvx.IoCProvider.Resolve<IImageMetadataWriter>();
                Size imageSize = new Size(nordetiaImage.Width, nordetiaImage.Height);
                MwgRegions regions;
                using (IDbContextReadOnlyScope ro = this.DbContextScopeFactory.CreateReadOnly())
                {
                    regions = (MwgRegions) null;
                    // Regions are built when face regions are dirty, or when keywords are dirty
                    // and person names are exported as keywords, because those names feed the
                    // keyword list. The && pair binds tighter than the ||.
                    bool flag = metadataSections.HasFlag((Enum) MetadataSections.FaceRegions) || metadataSections.HasFlag((Enum) MetadataSections.Keywords) && settings.ExportKeywords == true && settings.ExportNamesAsKeywords;
                    if (flag)
                    {
                        List<MwgRegion> regionsList = new List<MwgRegion>();
                        // Only faces linked to a person count, and only when that person is
                        // Identified and has a non-empty name. For example, three faces where one
                        // has no PersonId and one person has no name yield a single region.
                        foreach (Face face in System.Linq.Enumerable.Where<Face>((IEnumerable<Face>) nordetiaImage.Faces, (Func<Face, bool>) (candidate => candidate.PersonId.HasValue)))
                        {
                            Person person = await this.peopleService.FindAsync((object) face.PersonId.Value);
                            if (person.IdentificationStatus == PersonIdentificationStatus.Identified && !string.IsNullOrEmpty(person.Name))
                            {
                                MwgRegion region = EntityExtensions.CreateMwgRegion(face, person.Name, imageSize, nordetiaImage.ExifOrientation);
                                this.Logger.Debug("Writing Metadata Directive Region; name=[{0}]", (object) person.Name);
                                regionsList.Add(region);
                            }
                        }
                        // The applied-to dimensions are the entity's width and height in pixels,
                        // cast to uint; they are the same Size used to place each region.
                        MwgAppliedToDimensions appliedToDimensions = new MwgAppliedToDimensions()
                        {
                            Height = (uint) imageSize.Height,
                            Width = (uint) imageSize.Width,
                            Unit = "pixel"
                        };
                        regions = new MwgRegions((IList<MwgRegion>) regionsList, appliedToDimensions, (ExifOrientation) nordetiaImage.ExifOrientation);
                    }
                    if (metadataSections.HasFlag((Enum) MetadataSections.FaceRegions))
                    {
                        this.Logger.Debug("--Processing metadata face regions section");
                        // regions is never null here, because a dirty FaceRegions flag alone makes
                        // the condition at the block above true.
                        instance.UpdateFaceRegions(regions);
                        this.Logger.Debug("--Done processing metadata face regions section; wrote [{0}] regions", regions.RegionList.Count);
                        // When names are exported as keywords, rewriting face regions also forces
                        // the keyword section to be rewritten, so names stay in step even if
                        // keywords were not dirty.
                        if (settings.ExportKeywords == true && settings.ExportNamesAsKeywords)
                            metadataSections |= MetadataSections.Keywords;
                    }
                    if (metadataSections.HasFlag((Enum) MetadataSections.GeoCoords))
                    {
                        this.Logger.Debug("--Processing metadata geo coordinates section");
                        // Both the GPS position and the address are built from the entity's own
                        // fields, and the writer receives them together in one call.
                        GpsPosition position = EntityExtensions.BuildGPSPosition(nordetiaImage);
                        this.Logger.Debug("--Writing GPS location lat:[{0}],lon:[{1}]", (object) position.Latitude.DegreesMinutesSeconds, (object) position.Longitude.DegreesMinutesSeconds);
                        instance.UpdateGpsLocation(position, EntityExtensions.BuildAddress(nordetiaImage));
                    }
                    if (metadataSections.HasFlag((Enum) MetadataSections.Keywords))
                    {
                        this.Logger.Debug("--Processing metadata keywords section");
                        List<string> textList = new List<string>();
                        foreach (NordetiaImageKeyword image in nordetiaImage.NordetiaImageKeywords)
                        {
                            // Keywords whose ids no longer resolve are skipped silently rather
                            // than failing the file.
                            Keyword keyword = this.keywordService.Find((object) image.KeywordId);
                            if (keyword != null)
                                textList.Add(keyword.Text);
                        }
                        // Region names are appended only when no keyword already matches, ignoring
                        // case. For example, keywords ["Holiday"] and names ["holiday", "Guest"]
                        // produce ["Holiday", "Guest"].
                        if (settings.ExportKeywords == true && settings.ExportNamesAsKeywords && (regions != null && regions.RegionList?.Count > 0))
                        {
                            foreach (string name in regions.RegionList.Select<MwgRegion, string>(region => region.Name))
                            {
                                if (!textList.Any<string>(text => text.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    textList.Add(name);
                                }
                            }
                        }
                        instance.UpdateKeywords(textList.ToArray());
                        this.Logger.Debug("--Done processing metadata keywords section; wrote [{0}] keywords", (object) textList.Count);
                    }
                }
                // Date, title and description are passed even when null or empty; only the log
                // message substitutes the text "null".
                if (metadataSections.HasFlag((Enum) MetadataSections.DateTimeTaken))
                {
                    this.Logger.Debug("--Processing metadata date taken section; date=[{0}]", (object) (nordetiaImage.ImageDate.HasValue ? nordetiaImage.ImageDate.Value.ToString("yyyy-MM-dd HH:mm:ss zzz") : "null"));
                    instance.UpdateDateTimeTaken(nordetiaImage.ImageDate);
                }
                if (metadataSections.HasFlag((Enum) MetadataSections.Title))
                {
                    this.Logger.Debug("--Processing metadata title section; title=\"{0}\"", (object) (!string.IsNullOrEmpty(nordetiaImage.Title) ? nordetiaImage.Title : "null"));
                    instance.UpdateTitle(nordetiaImage.Title);
                }
                if (metadataSections.HasFlag((Enum) MetadataSections.Description))
                {
                    this.Logger.Debug("--Processing metadata caption/description section; caption/description=\"{0}\"", (object) (!string.IsNullOrEmpty(nordetiaImage.Description) ? nordetiaImage.Description : "null"));
                    instance.UpdateDescription(nordetiaImage.Description);
                }
                // Starts as true, so a type that supports none of the write features skips
                // straight to the verification below.
                bool writeExifSuccessful = true;
                bool usedExistingXmpSidecar = false;
                if (MetadataFeatureExtensions.IsFeatureMetadataSupported(nordetiaImage.Type, MetadataFeatures.WriteExif))
                {
                    // On failure, one repair attempt is made and the EXIF commit is retried
                    // exactly once. usedExistingXmpSidecar from the last attempt is passed on to
                    // the XMP commit.
                    writeExifSuccessful = instance.CommitExif(filePath, out usedExistingXmpSidecar);
                    if (!writeExifSuccessful)
                    {
                        IMetadataRepairService metadataRepairService = Mvx.IoCProvider.Resolve<IMetadataRepairService>();
                        metadataRepairService.AttemptMetadataRepair(filePath);
                        writeExifSuccessful = instance.CommitExif(filePath, out usedExistingXmpSidecar);
                        if (!writeExifSuccessful)
                            this.Logger.Warn("A Problem Occurred While Writing EXIF Metadata");
                    }
                }
                if (MetadataFeatureExtensions.IsFeatureMetadataSupported(nordetiaImage.Type, MetadataFeatures.WriteEmbeddedXmp))
                {
                    // Embedded XMP takes precedence over a sidecar, and its result replaces the
                    // EXIF result held in writeExifSuccessful.
                    writeExifSuccessful = instance.CommitXMPInPlace(filePath, usedExistingXmpSidecar, metadataDate);
                }
                else if (MetadataFeatureExtensions.IsFeatureMetadataSupported(nordetiaImage.Type, MetadataFeatures.WriteXmpSidecar))
                {
                    string destinationPath = IOUtilities.BuildXmpSidecarFilePath(filePath);
                    bool destinationPathExists = File.Exists(destinationPath);
                    writeExifSuccessful = instance.CommitXmpSidecar(destinationPath, usedExistingXmpSidecar, metadataDate);
                    // Only a sidecar that did not exist before this write gets the image file's
                    // creation time. It is copied only when that time was readable, that is,
                    // greater than DateTime.MinValue.
                    if ((writeExifSuccessful & !destinationPathExists))
                    {
                        DateTime fileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(filePath);
                        if (fileCreationTimeUtc > DateTime.MinValue)
                            IOUtilities.SetFileCreationTimeUtc(destinationPath, fileCreationTimeUtc);
                    }
                }
                if (writeExifSuccessful)
                {
                    this.Logger.Debug("Metadata successfully written to file");
                    bool imageFileIsMatch = true;
                    // The file type is detected again after writing. A mismatch with the stored
                    // type skips all bookkeeping and leads to a false return.
                    ImageFileType imageFileType = this.imageFileUtilities.GetImageFileType(filePath);
                    if (imageFileType != nordetiaImage.Type)
                    {
                        this.Logger.Warn("Metadata processing detects file to be of type [{0}], expected type [{1}], regenerating pixel hash required", (object) imageFileType, (object) nordetiaImage.Type);
                        imageFileIsMatch = false;
                    }
                    if (imageFileIsMatch)
                    {
                        string pixelHashFormatted = nordetiaImage.PixelHash;
                        // The hash is recomputed only for embedded XMP, since that path rewrites
                        // the image file itself. A sidecar write leaves the original pixel data
                        // and stored hash as they are.
                        if (MetadataFeatureExtensions.IsFeatureMetadataSupported(nordetiaImage.Type, MetadataFeatures.WriteEmbeddedXmp))
                        {
                            this.Logger.Debug("--Regenerating pixel MD5 hash...");
                            using (FileStream fileStream = File.OpenRead(filePath))
                            {
                                try
                                {
                                    fileStream.Seek(0L, SeekOrigin.Begin);
                                    pixelHashFormatted = ImageUtils.CalculatePixelDataMD5Hash((Stream) fileStream, imageFileType).FormatAsHexString();
                                }
                                catch (Exception ex)
                                {
                                    this.Logger.Warn(ex, "An error occurred while regenerating the pixel MD5 hash post metadata update");
                                    // A hash failure is treated like a type mismatch: nothing is
                                    // saved for this file.
                                    imageFileIsMatch = false;
                                }
                            }
                        }
                        if (imageFileIsMatch)
                        {
                            // ForceCreateNew makes this save commit on its own.
                            // RefreshEntitiesInParentScope then pushes the saved image into any
                            // enclosing scope's tracked copies.
                            using (IDbContextScope dbContextScope = this.DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                            {
                                if (pixelHashFormatted != nordetiaImage.PixelHash)
                                {
                                    this.Logger.Info("Updating nordetia image entity with regenerated pixel MD5 hash");
                                    nordetiaImage.PixelHash = pixelHashFormatted;
                                }
                                nordetiaImage.ImageMetadataDate = new DateTime?(metadataDate);
                                await this.nordetiaImageService.UpdateAsync(nordetiaImage, false);
                                // The last-write times are stored after the write, so the recorded
                                // values match the file and sidecar as they now are on disk.
                                imageFile.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(filePath);
                                if (MetadataFeatureExtensions.IsFeatureMetadataSupported(nordetiaImage.Type, MetadataFeatures.WriteXmpSidecar))
                                    imageFile.SidecarFileLastWriteTimeUtc = new DateTime?(IOUtilities.GetFileLastWriteTimeUtc(IOUtilities.BuildXmpSidecarFilePath(filePath)));
                                this.imageFileService.Update(imageFile);
                                await dbContextScope.SaveChangesAsync();
                                dbContextScope.RefreshEntitiesInParentScope(new List<NordetiaImage>()
                                {
                                    nordetiaImage
                                });
                            }
                            return true;
                        }
                    }
                    // Reached after a type mismatch or a hash error; a failed commit skips this
                    // log and falls through to return false.
                    this.Logger.Debug(string.Format("DONE-ProcessImageFile(): process failed, [{0}]", (object) imageFileIsMatch));
                }
            }
            catch (Exception ex)
            {
                this.Logger.Error(ex, "Error During Process Of Image; nordetia image id=[{0}]", (object) nordetiaImage.Id);
            }
            finally
            {
                // Runs on success, failure and exception alike, so a file is never left registered
                // as locked.
                this.lockedFilesList.ReleaseImageFile(Library, nordetiaImage, imageFile);
            }
            return false;
        }
    }
}
