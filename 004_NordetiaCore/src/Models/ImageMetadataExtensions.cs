using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Extension helpers that turn image metadata into face regions and face entities, convert
    /// between centre-based and corner-based rectangles, and compare metadata dates.
    /// </summary>
    public static class ImageMetadataExtensions
    {

        static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds up the collection of MetadataFaceRegions from all sources (MWG, MS, and IPTC) in an ImageMetadata object.
        /// </summary>
        public static List<MetadataFaceRegion> BuildMetadataFaceRegions(this ImageMetadata imageMetaData, NordetiaImage nordetiaImage)
        {
            return BuildMetadataFaceRegions(imageMetaData, nordetiaImage.GetSize(), (Imaging.ExifOrientation)nordetiaImage.ExifOrientation);
        }

        /// <summary>
        /// Builds up the collection of MetadataFaceRegions from all sources (MWG, MS, and IPTC) in an ImageMetadata object.
        /// </summary>
        public static List<MetadataFaceRegion> BuildMetadataFaceRegions(
            this ImageMetadata imageMetaData, Size nativeImageDimensions, Imaging.ExifOrientation exifOrientation)
        {
            // Regions are appended in source order (MWG, then Microsoft, then IPTC). The merge
            // pass at the end relies on this order to decide which duplicate survives.
            var metadataFaceRegions = new List<MetadataFaceRegion>();

            // Each source is read only when its list exists and is non-empty, so metadata with no
            // regions yields an empty list rather than an exception.
            if (imageMetaData.MwgRegions != null
                && imageMetaData.MwgRegions.RegionList != null
                && imageMetaData.MwgRegions.RegionList.Count > 0)
            {
                var appliesTo = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
                if (exifOrientation.ImageDimensionsAreInverted)
                {
                    var cutOffDate = new DateTime(2019, 10, 30);
                    if (imageMetaData.CreatorTool == "Tag That Photo" && imageMetaData.MetadataDate.HasValue && imageMetaData.MetadataDate.Value < cutOffDate)
                    {
                        appliesTo = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
                    }
                }

                // Only regions of type "Face" that have a person name are kept. Unnamed or
                // non-face areas never become face regions.
                foreach (var region in imageMetaData.MwgRegions.RegionList.Where(r => r.Type == "Face" && !string.IsNullOrEmpty(r.Name)))
                {
                    // The MWG area is converted to a pixel rectangle against appliesTo and then
                    // stored by its centre, because MetadataFaceRegion X/Y hold the centre of the
                    // face, not its top-left corner.
                    var pRect = Imaging.Metadata.MetadataExtensions.ToRectangle(region.Area, appliesTo);
                    var center = RectangleExtensions.GetCenter(pRect);

                    // Names are trimmed here, and the later sources compare against these trimmed
                    // names when checking for duplicates.
                    metadataFaceRegions.Add(new MetadataFaceRegion { X = center.X, Y = center.Y, Width = pRect.Width, Height = pRect.Height, PersonName = region.Name?.Trim() });
                }
            }  

            if (imageMetaData.MicrosoftRegionInfo != null
                && imageMetaData.MicrosoftRegionInfo.Regions != null
                && imageMetaData.MicrosoftRegionInfo.Regions.Count > 0)
            {
                foreach (var msRegion in imageMetaData.MicrosoftRegionInfo.Regions
                    .Where(f => !string.IsNullOrEmpty(f.PersonDisplayName)))
                {
                    // Regions failing HasValidDimensions are skipped before any geometry is built
                    // from them.
                    if (msRegion.HasValidDimensions == false)
                    {
                        // some bad formed MS Metadata from another app might have produced empty regions
                        // these should be ignored
                        continue;
                    }

                    // ExifRegion is given the native dimensions and the EXIF orientation, so
                    // rotation handling for Microsoft regions happens inside ExifRegion rather
                    // than here.
                    var exifRegion = new Imaging.ExifRegion(msRegion.PersonDisplayName, msRegion, nativeImageDimensions.Width, nativeImageDimensions.Height, exifOrientation);

                    // A name already taken from an earlier source is not added again. The
                    // comparison is exact and case-sensitive on the trimmed name, so "Ann" and
                    // "ann" both pass this check; the overlap merge below may still catch them.
                    var exists = metadataFaceRegions.FirstOrDefault(f => f.PersonName == msRegion.PersonDisplayName?.Trim()) != null;
                    if (!exists)
                    {
                        metadataFaceRegions.Add(new MetadataFaceRegion
                        {
                            X = exifRegion.X,
                            Y = exifRegion.Y,
                            Width = exifRegion.Width,
                            Height = exifRegion.Height,
                            PersonName = msRegion.PersonDisplayName?.Trim()
                        });
                    }
                }
            }

            if (imageMetaData.IptcImageRegions != null
                && imageMetaData.IptcImageRegions.Regions != null
                && imageMetaData.IptcImageRegions.Regions.Count > 0)
            {
                foreach (var iptcRegion in imageMetaData.IptcImageRegions.Regions.Where(r => !string.IsNullOrEmpty(r.Name)))
                {
                    if (iptcRegion.HasValidDimensions == false)
                    {
                        // some bad formed IPTC Metadata from another app might have produced empty regions
                        // these should be ignored
                        continue;
                    }

                    // Same name check as the Microsoft branch: IPTC regions only fill in people
                    // not already named by MWG or Microsoft.
                    var exists = metadataFaceRegions.FirstOrDefault(f => f.PersonName == iptcRegion.Name?.Trim()) != null;
                    if (!exists)
                    {
                        // IPTC boundaries are fractions of the image, with a top-left origin.
                        // Adding half the width gives the centre. Example: RbX 0.2, RbW 0.1 on a
                        // 1000 px wide image gives X = (0.2 + 0.05) * 1000 = 250 and Width = 100.
                        var pX = (int)((iptcRegion.RegionBoundary.RbX + (iptcRegion.RegionBoundary.RbW / 2)) * nativeImageDimensions.Width);
                        var pY = (int)((iptcRegion.RegionBoundary.RbY + (iptcRegion.RegionBoundary.RbH / 2)) * nativeImageDimensions.Height);
                        var pWidth = (int)(iptcRegion.RegionBoundary.RbW * nativeImageDimensions.Width);
                        var pHeight = (int)(iptcRegion.RegionBoundary.RbH * nativeImageDimensions.Height);

                        metadataFaceRegions.Add(new MetadataFaceRegion { X = pX, Y = pY, Width = pWidth, Height = pHeight, PersonName = iptcRegion.Name?.Trim() });
                    }
                }
            }

            // Metadata can contain several regions whose geometry describes the same face, which would
            // create duplicate faces in the database, so they are merged here. When a region's rect
            // overlaps another region by at least 50% of the smaller area, the region processed first
            // (imagemetadata order - MWG > MS > IPTC) is kept and the later one is dropped. This applies
            // to regions of the same person as well as to regions with different person names, since
            // picking either name would be wrong and one actual face must not become two faces.
            for (var i = metadataFaceRegions.Count - 1; i >= 0; i--)
            {
                // The outer loop walks backwards so that RemoveAt(i) does not shift the indexes
                // still to be visited. The inner loop only looks at earlier entries (j < i), so
                // the earlier, higher-precedence region is always the one kept.
                var a = ToRectangle(metadataFaceRegions[i]);
                var aArea = (double)a.Width * a.Height;
                // Zero-area rectangles cannot overlap meaningfully, and skipping them also avoids
                // dividing by zero in the ratio below.
                if (aArea == 0)
                {
                    continue;
                }

                for (var j = 0; j < i; j++)
                {
                    var b = ToRectangle(metadataFaceRegions[j]);
                    var bArea = (double)b.Width * b.Height;
                    if (bArea == 0)
                    {
                        continue;
                    }

                    // Rectangle is a struct, so intersecting the copy leaves a unchanged. If there
                    // is no overlap, Intersect leaves an empty rectangle.
                    var intersection = a;
                    intersection.Intersect(b);
                    if (intersection.Width == 0 || intersection.Height == 0)
                    {
                        continue;
                    }

                    var intersectionArea = (double)intersection.Width * intersection.Height;
                    // The ratio is taken against the smaller area, so a small box lying inside a
                    // large one counts as a full overlap. Example: 100x100 against 40x40 fully
                    // inside gives 1600 / 1600 = 1.0, and the smaller region is merged away.
                    var overlapRatio = intersectionArea / System.Math.Min(aArea, bArea);
                    if (overlapRatio >= 0.5)
                    {
                        var isSamePerson = string.Equals(metadataFaceRegions[i].PersonName, metadataFaceRegions[j].PersonName, StringComparison.OrdinalIgnoreCase);
                        if (isSamePerson)
                        {
                            logger.Warn("Merging duplicate metadata face region: '{0}' overlaps {1:P0} with another region of the same name. Keeping first.",
                                metadataFaceRegions[i].PersonName, overlapRatio);
                        }
                        else
                        {
                            // cross-name overlap: two metadata sources name the same face differently.
                            // Keep one name, don't create two faces. First wins (MWG takes precedence).
                            logger.Warn("Skipping conflicting metadata face region: '{0}' overlaps {1:P0} with '{2}'. Keeping '{2}'.",
                                metadataFaceRegions[i].PersonName, overlapRatio, metadataFaceRegions[j].PersonName);
                        }
                        // The later region is removed whether the names match or not. The break is
                        // needed because index i no longer refers to this region after removal.
                        metadataFaceRegions.RemoveAt(i);
                        break;
                    }
                }
            }

            logger.Trace("BuildMetadataFaceRegions created {0} face regions", metadataFaceRegions.Count);

            return metadataFaceRegions;
        }

        /// <summary>
        /// Compares the aspect ratios of the declared and native dimensions with a 0.01 tolerance.
        /// When they match, directly or after swapping width and height for 90/270 degree
        /// orientations, the native dimensions are returned; otherwise the declared dimensions are
        /// returned unchanged.
        /// </summary>
        static Size AdjustAppliesToDimensions(Size appliesToDimensions, Size nativeImageDimensions, Imaging.ExifOrientation exifOrientation)
        {
            // first, see if the image actually may need adjustment - choose a small aspect ratio error
            // percentage in case the metadata was created on a different platform that sometimes has
            // rounding issues.
            var adjusted = false;
            var currentAppliesToDimensions = appliesToDimensions;
            adjusted = nativeImageDimensions.Width == appliesToDimensions.Width && nativeImageDimensions.Height == appliesToDimensions.Height;
            if (!adjusted)
            {
                // dimensions from different sources, that may or may not be in sync. Compare the aspect ratios
                // and try to match up with the properly oriented image dimensions. it's worth noting that we could
                // potentially still have issues where the image dimensions stated in the metadata are somehow already
                // rotated "twice", which we can't do anything about.
                var nativeImageAspectRatio = (float)nativeImageDimensions.Height / (float)nativeImageDimensions.Width;
                // Example: 4000x3000 native gives a ratio of 0.75. A declared 2000x1500 also gives
                // 0.75, so it is treated as matching and replaced by 4000x3000.
                var aspectEquals = Math.Abs((float)appliesToDimensions.Height / (float)appliesToDimensions.Width - nativeImageAspectRatio) < 0.01f;
                if (aspectEquals)
                {
                    currentAppliesToDimensions = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
                }
                else
                {
                    // we could have rotated exif orientation (90 deg and 270 deg), in which case our aspect ratio check has to flip
                    if (exifOrientation.ImageDimensionsAreInverted)
                    {
                        // For orientations that swap the image's axes, the native ratio is
                        // inverted so that declared dimensions already in rotated form can still
                        // match.
                        nativeImageAspectRatio = (float)nativeImageDimensions.Width / (float)nativeImageDimensions.Height;
                        aspectEquals = Math.Abs((float)appliesToDimensions.Height / (float)appliesToDimensions.Width - nativeImageAspectRatio) < 0.01f;
                        if (aspectEquals)
                        {
                            currentAppliesToDimensions = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
                        }
                    }
                }
            }

            return currentAppliesToDimensions;
        }

        /// <summary>
        /// Builds a new Face from a metadata region: marks its source as metadata, copies the
        /// geometry and stamps the current local time. No person is attached here.
        /// </summary>
        public static Face CreateFaceEntity(this MetadataFaceRegion metadataFaceRegion)
        {
            var entity = new Face();
            entity.Source = FaceSource.ImportedFace;
            entity.X = metadataFaceRegion.X;
            entity.Y = metadataFaceRegion.Y;
            entity.Width = metadataFaceRegion.Width;
            entity.Height = metadataFaceRegion.Height;
            // CreatedOn uses local time, not UTC.
            entity.CreatedOn = System.DateTime.Now;

            return entity;
        }

        /// <summary>
        /// Converts from centre-based X/Y to a top-left Rectangle. Integer halving means that for
        /// odd sizes the centre leans one pixel right or down. Example: X 50, Width 11 gives Left
        /// 45.
        /// </summary>
        public static Rectangle ToRectangle(this MetadataFaceRegion metadataFaceRegion)
        {
            return new Rectangle(metadataFaceRegion.X - (metadataFaceRegion.Width / 2), metadataFaceRegion.Y - (metadataFaceRegion.Height / 2), metadataFaceRegion.Width, metadataFaceRegion.Height);
        }

        public static Rectangle ToRectangle(this TrackedFace trackedFace)
        {
            return new Rectangle(trackedFace.X - trackedFace.Width / 2, trackedFace.Y - trackedFace.Height / 2, trackedFace.Width, trackedFace.Height);
        }

        /// <summary>
        /// Determines whether two nullable DateTime values should be considered equal, ignoring the
        /// DateTimeKind discrepancy (UTC values are converted to local time before comparing).
        ///
        /// Also uses a 10-second tolerance to account for lost precision when dates are stored and
        /// for exports where the app wrote current time rather than preserving source file time.
        ///
        /// If exactly one of the values is null, returns false so the overwrite prompt still fires when
        /// metadata gains or loses a date. If both are null, returns true (no difference).
        /// </summary>
        public static bool MetadataDatesAreEqual(this Services.Imaging.ImageAttributes imageAttributes, DateTime? compareTo)
        {
            // Both dates are converted to local time before comparing, so a UTC value and a local
            // value for the same instant compare as equal. Unspecified kinds are used as they are.
            if (imageAttributes.MetadataDate.HasValue && compareTo.HasValue)
            {
                var incoming = compareTo.Value;
                if (incoming.Kind == DateTimeKind.Utc) incoming = incoming.ToLocalTime();

                var existing = imageAttributes.MetadataDate.Value;
                if (existing.Kind == DateTimeKind.Utc) existing = existing.ToLocalTime();

                // The tolerance is strict, so a difference of exactly 10 seconds counts as
                // different.
                return Math.Abs(incoming.Subtract(existing).TotalSeconds) < 10;
            }

            // Reached when at least one date is missing. The result is true only when both are
            // missing.
            return imageAttributes.MetadataDate.HasValue == compareTo.HasValue;
        }
    }
}
