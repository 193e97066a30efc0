/*
 * Turns face regions stored in image metadata into MetadataFaceRegion records and then into Face
 * entities, and adds small geometry and date helpers. BuildMetadataFaceRegions reads MWG regions
 * first and Microsoft regions second, so a person named in both keeps the MWG box. Its
 * NordetiaImage overload only supplies the size and orientation. Regions are kept by their centre
 * point: ToRectangle turns that back into a top-left rectangle, and CreateFaceEntity copies the
 * centre-based geometry into a new Face. MetadataDatesAreEqual compares two timestamps in local
 * time with a tolerance of under ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Image;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;
using NLog;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Extends the image metadata class with helper methods
    /// </summary>
    public static class ImageMetadataExtensions
    {
        /// <summary>
        /// Creates the class logger once, before any extension method of this type runs.
        /// </summary>
        static ImageMetadataExtensions()
		{
			logger = NLog.LogManager.GetCurrentClassLogger();
		}
        /// <summary>
        /// Shared by all calls and used only for the region count debug message.
        /// </summary>
        private static NLog.ILogger logger;
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static List<MetadataFaceRegion> BuildMetadataFaceRegions(this ImageMetadata imageMetaData, Nordetia.Repository.Models.NordetiaImage nordetiaImage)
		{
			// Reads the pixel size and converts the stored orientation with an explicit cast, then
			// hands both to the overload below.
			List<MetadataFaceRegion> metadataFaceRegions = BuildMetadataFaceRegions(imageMetaData, nordetiaImage.GetSize(), ( Nordetia.Core.Imaging.ExifOrientation ) nordetiaImage.ExifOrientation);
			return metadataFaceRegions;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static List<MetadataFaceRegion> BuildMetadataFaceRegions(this ImageMetadata imageMetaData, Size nativeImageDimensions, ExifOrientation exifOrientation)
		{
			// The list is returned empty when neither metadata block yields a usable region.
			List<MetadataFaceRegion> metadataFaceRegions = new List<MetadataFaceRegion>();
			// A missing region block, a missing list or an empty list skips the whole MWG pass.
			bool hasMwgRegions = imageMetaData.MwgRegions != null && imageMetaData.MwgRegions.RegionList != null && imageMetaData.MwgRegions.RegionList.Count > 0;
			if(hasMwgRegions)
			{
				// When AppliedToDimensions fails IsValid, every MWG region is ignored and only
				// Microsoft regions can contribute.
				bool appliedToDimensionsValid = imageMetaData.MwgRegions.AppliedToDimensions.IsValid();
				if(appliedToDimensionsValid)
				{
					// MWG areas are converted against the image's native pixel size.
					Size regionDimensions = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
					bool dimensionsInverted = exifOrientation.ImageDimensionsAreInverted;
					if(dimensionsInverted)
					{
						DateTime photoMechanicCutoff = new DateTime(2019, 10, 30);
						bool isOldPhotoMechanic = imageMetaData.CreatorTool == "Nikon Photo Mechanic" && imageMetaData.MetadataDate.HasValue ? imageMetaData.MetadataDate.Value < photoMechanicCutoff : false;
						if(isOldPhotoMechanic)
						{
							regionDimensions = new Size(nativeImageDimensions.Width, nativeImageDimensions.Height);
						}
					}
					// Keeps only regions typed exactly "Face" that have a non-empty name. MWG
					// names are not checked against each other, so two MWG regions with the same
					// name both appear.
					foreach (MwgRegion mwgRegion in imageMetaData.MwgRegions.RegionList.Where(region => region.Type == "Face" && !string.IsNullOrEmpty(region.Name)))
					{
						Rectangle area = mwgRegion.Area.ToRectangle(regionDimensions);
						// The record stores the rectangle's centre plus its size, and
						// ToRectangle(MetadataFaceRegion) reverses this.
						Point center = area.GetCenter();
						metadataFaceRegions.Add(new MetadataFaceRegion()
						{
							X = center.X,
							Y = center.Y,
							Width = area.Width,
							Height = area.Height,
							PersonName = mwgRegion.Name?.Trim()
						});
					}
				}
			}
			bool hasMicrosoftRegions = imageMetaData.MicrosoftRegionInfo != null && imageMetaData.MicrosoftRegionInfo.Regions != null && imageMetaData.MicrosoftRegionInfo.Regions.Count > 0;
			if(hasMicrosoftRegions)
			{
				// Regions without a display name are skipped before any geometry work.
				foreach (MicrosoftImageRegion microsoftRegion in imageMetaData.MicrosoftRegionInfo.Regions.Where(region => !string.IsNullOrEmpty(region.PersonDisplayName)))
				{
					bool hasValidDimensions = microsoftRegion.HasValidDimensions;
					if(hasValidDimensions)
					{
						// The orientation and native size go to ExifRegion, and its X, Y, Width
						// and Height are copied as they are.
						ExifRegion exifRegion = new ExifRegion(microsoftRegion.PersonDisplayName, microsoftRegion, nativeImageDimensions.Width, nativeImageDimensions.Height, exifOrientation);
						// The duplicate test is an exact, case-sensitive match of the trimmed name
						// against everything added so far, including earlier Microsoft entries.
						// For example, MWG " Sam " and Microsoft "Sam" count as one person, and
						// only the MWG box is kept.
						bool alreadyAdded = metadataFaceRegions.FirstOrDefault(faceRegion => faceRegion.PersonName == microsoftRegion.PersonDisplayName?.Trim()) != null;
						bool notAdded = !alreadyAdded;
						if(notAdded)
						{
							metadataFaceRegions.Add(new MetadataFaceRegion()
							{
								X = exifRegion.X,
								Y = exifRegion.Y,
								Width = exifRegion.Width,
								Height = exifRegion.Height,
								PersonName = microsoftRegion.PersonDisplayName?.Trim()
							});
						}
					}
				}
			}
			logger.Debug("Num Regions: ", metadataFaceRegions.Count);
			return metadataFaceRegions;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static Face CreateFaceEntity(this MetadataFaceRegion metadataFaceRegion)
		{
			Face face = new Face();
			// Marks the face as imported from metadata. PersonName is not carried onto the Face.
			face.Source = FaceSource.ImportedFace;
			face.X = metadataFaceRegion.X;
			face.Y = metadataFaceRegion.Y;
			face.Width = metadataFaceRegion.Width;
			face.Height = metadataFaceRegion.Height;
			// The timestamp is local time, not UTC.
			face.CreatedOn = DateTime.Now;
			Face result = face;
			return result;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static Rectangle ToRectangle(this MetadataFaceRegion metadataFaceRegion)
		{
			// Moves the stored centre to the top-left corner using integer division. For example,
			// X 100 and Width 41 give Left 100 - 20 = 80 and Right 121.
			Rectangle rectangle = new Rectangle(metadataFaceRegion.X - metadataFaceRegion.Width / 2, metadataFaceRegion.Y - metadataFaceRegion.Height / 2, metadataFaceRegion.Width, metadataFaceRegion.Height);
			return rectangle;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static Rectangle ToRectangle(this TrackedFace trackedFace)
		{
			// Does the same centre-to-corner conversion for TrackedFace, with the same integer
			// rounding.
			Rectangle rectangle = new Rectangle(trackedFace.X - trackedFace.Width / 2, trackedFace.Y - trackedFace.Height / 2, trackedFace.Width, trackedFace.Height);
			return rectangle;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool MetadataDatesAreEqual(this ImageAttributes imageAttributes, DateTime? compareTo)
		{
			// Two nulls count as equal, and a null against a value counts as different. Only when
			// both values exist are their times compared.
			bool bothHaveValues = imageAttributes.MetadataDate.HasValue && compareTo.HasValue;
			bool result;
			if(bothHaveValues)
			{
				DateTime compareDate = compareTo.Value;
				// Each side is moved to local time only when it is marked Utc. Local and
				// Unspecified values are used as they are.
				bool compareIsUtc = compareDate.Kind == DateTimeKind.Utc;
				if(compareIsUtc)
				{
					compareDate = compareDate.ToLocalTime();
				}
				DateTime metadataDate = imageAttributes.MetadataDate.Value;
				bool metadataIsUtc = metadataDate.Kind == DateTimeKind.Utc;
				if(metadataIsUtc)
				{
					metadataDate = metadataDate.ToLocalTime();
				}
				TimeSpan difference = compareDate.Subtract(metadataDate);
				// The tolerance is strict: 9.5 seconds apart counts as equal, exactly 10 seconds
				// does not.
				bool withinTolerance = Math.Abs(difference.TotalSeconds) < 10;
				bool areEqual = withinTolerance;
				result = areEqual;
			}
			else
			{
				result = imageAttributes.MetadataDate.HasValue == compareTo.HasValue;
			}
			return result;
		}
    }
}
