/*
 * Collects pending metadata changes and writes them to an image file in one of three commits. Each
 * Update method stores its value and, for most sections, sets a bit in a section mask. CommitExif
 * sends the marked sections to the injected IFD writer session, gated by the per-section export
 * settings; for PNG files it re-encodes the pixels with a rotation instead of writing an
 * orientation tag. CommitXMPInPlace edits the XMP packet embedded in the image, and
 * CommitXmpSidecar edits or creates a separate XMP file; both run the same
 * UpdateXmpDataInChilkatXmp pass. The stored values and the mask stay on the instance between
 * commits, so the Update calls must come before any commit that should include them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

using Chilkat;

using MetadataXmlBridge;

using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Imaging;

namespace Nordetia.Windows.Tray.Services.Imaging
{
	public class WindowsImageMetadataWriter : ImageMetadataWriterBase
	{
		#region Private Fields
		private MwgRegions _mwgRegions;
		private GpsPosition _GPSLocation;
		private Address _locationCreated;
		private DateTime? _DateTimeTaken;
		private string _title;
		private string _description;
		protected string[] keywords;
		/// <summary>
		/// Bit set of the sections marked by the Update methods. It is only ever combined with |=
		/// and nothing in this class clears it, so a section stays marked for every later commit on
		/// this instance.
		/// </summary>
		private MetadataSections _metaDataToUpdate = MetadataSections.None;
		private MetadataEnums.Orientations _orientation = MetadataEnums.Orientations.Unknown;
		private ISettingsService _settingsService;
		/// <summary>
		/// Only CCW90 and CW90 change the pixels, through GetBitmapImageEncoder.
		/// UpdateRotationDirection sets this value without marking any section.
		/// </summary>
		private RotationDirection _rotationDirection = RotationDirection.None;
		/// <summary>
		/// Session writer that buffers the setters called between StartMetadataWriteOperation and
		/// CommitToImage in CommitExif.
		/// </summary>
		private IIfdMetadataWriterService _exifSession;
		private string _locationTitle;
		private string _author;
		private string _copyright;
		#endregion

		public WindowsImageMetadataWriter(IImageFileUtilities imageFileUtilities, ISettingsService settingsService, IIfdMetadataWriterService exifSession)
			: base(imageFileUtilities, nameof(WindowsImageMetadataWriter))
		{
			_settingsService = settingsService;
			_exifSession = exifSession;
		}
		#region Private Methods

		/// <summary>
		/// Maps the three encodable types to WPF encoders and returns null for any other type.
		/// Callers must pass only Jpeg, Png or Tiff; CommitExif re-encodes only Png.
		/// </summary>
		BitmapEncoder GetImageFileTypeEncoder(ImageFileType imageType)
		{
			switch (imageType)
			{
				case ImageFileType.Jpeg:
					return new JpegBitmapEncoder();
				case ImageFileType.Png:
					return new PngBitmapEncoder();
				case ImageFileType.Tiff:
					return new TiffBitmapEncoder();
				default:
					return null;
			}
		}

		/// <summary>
		/// Reads the image's XMP with LoadAppFile, edits the first embedded document or a fresh one
		/// when none is embedded, and writes the result back with SaveAppFile. A false return means
		/// the load, the XML lookup or the save failed.
		/// </summary>
		public override bool CommitXMPInPlace(string imageFilePath, bool hadExifMetadataChanges, DateTime metadataDate)
		{
			Logger.Trace("Commiting XMP Changes in place to {0}", imageFilePath);
			bool success = false;
			using (Chilkat.Xmp chilkatXmp = new Chilkat.Xmp())
			{
				success = chilkatXmp.LoadAppFile(imageFilePath);
				if (success == false)
				{
					Logger.Warn("Invalid Xmp Load Status: {0} ", imageFilePath);
					return success;
				}

				Logger.Debug("Chilkat XMP Loaded");
				Xml xml = null;

				bool newXml = false;

				// XMP file loaded and Chilkat has parsed the XMP information
				if (chilkatXmp.NumEmbedded == 0)
				{
					Logger.Info("XMP File Load contains no embedded ChilkatXml Objects : {0}", imageFilePath);
					// A new document is not yet part of the Xmp object, so newXml records that it
					// must be appended before saving.
					xml = chilkatXmp.NewXmp();
					newXml = true;
				}
				else
				{
					xml = chilkatXmp.GetEmbedded(0);
				}

				if (xml == null)
				{
					Logger.Warn("Invalid ChilkatXml Object");
					return false;
				}

				try
				{
					// Update ChilkatXml with Changes
					UpdateXmpDataInChilkatXmp(chilkatXmp, xml, hadExifMetadataChanges, metadataDate);

					if (newXml)
					{
						// Appending after the edits means the saved file carries the new document
						// with every change already applied.
						chilkatXmp.Append(xml);
					}

					success = chilkatXmp.SaveAppFile(imageFilePath);
					if (success == false)
					{
						Logger.Warn("Invalid Xmp Save Status: {0} ", imageFilePath);
					}
					else
					{
						Logger.Debug("XMP Metadata successfully saved.");
					}
				}
				finally
				{
					// Disposing in finally releases the XML handle even when the update throws;
					// the using block releases the Xmp object itself.
					xml.Dispose();
				}
			}

			Logger.Trace("Finished commiting XMP Data.");
			return success;
		}

		/// <summary>
		/// Commits the XMP sidecar.
		/// </summary>
		/// <param name="sidecarFilePath">The sidecar file path.</param>
		/// <returns></returns>
		public override bool CommitXmpSidecar(string sidecarFilePath, bool hadExifMetadataChanges,
			DateTime metadataDate)
		{
			Logger.Trace("Committing XMP Sidecar Changes to {0}", sidecarFilePath);
			bool success = false;

			using (Chilkat.Xmp chilkatXmp = new Chilkat.Xmp())
			{
				Xml xml = null;

				// Load sidecar xml if exists otherwise create a new one
				if (File.Exists(sidecarFilePath))
				{
					// An existing sidecar is loaded as plain XML. If the load fails, the method
					// returns false without touching the file.
					xml = new Chilkat.Xml();
					if (!xml.LoadXmlFile(sidecarFilePath))
					{
						Logger.Warn("Invalid Xmp Load Status: {0} ", sidecarFilePath);
						xml.Dispose();
						return false;
					}
				}
				else
				{
					// With no sidecar on disk, a new XMP skeleton from the Xmp object is edited,
					// and the save below creates the file.
					xml = chilkatXmp.NewXmp();
				}

				try
				{
					// Apply the changes to the xml
					UpdateXmpDataInChilkatXmp(chilkatXmp, xml, hadExifMetadataChanges, metadataDate);

					// Save the modified xml to disk
					success = xml.SaveXml(sidecarFilePath);
					if (success == false)
					{
						Logger.Warn("Invalid Xmp Save Status: {0} ", sidecarFilePath);
					}
					else
					{
						Logger.Debug("XMP Sidecar {TrimTextOnLocationUpdate} Metadata successfully saved.");
					}
				}
				finally
				{
					xml.Dispose();
				}
			}

			Logger.Trace("Finished committing XMP Sidecar Metadata.");
			return success;
		}

		/// <summary>
		/// Shared edit pass for both XMP commits. Each section is written only when its bit is in
		/// the mask and its export setting is true; a null setting counts as off. The date tags are
		/// refreshed when any section was written or the caller reports EXIF changes. Attribute
		/// normalization runs every time, even when nothing else changed.
		/// </summary>
		private void UpdateXmpDataInChilkatXmp(Xmp chilkatXmp, Xml xml, bool hadExifMetadataChanges, DateTime metadataDate)
		{
			bool xmpRequiresUpdate = hadExifMetadataChanges;
			chilkatXmp.AddNsMapping(XmpNamespaces.MicrosoftPhotoNamespace, XmpNamespaces.MicrosoftPhotoPrefix);

			// Keywords
			var settings = _settingsService.GetSettings();
			// Example: after UpdateKeywords with ExportKeywords true, the Keywords bit matches,
			// the keyword array is rewritten, and xmpRequiresUpdate makes the date update below
			// run.
			if (settings.ExportKeywords == true && (_metaDataToUpdate & MetadataSections.Keywords) == MetadataSections.Keywords)
			{
				UpdateKeywordsInXmp(chilkatXmp, xml);
				xmpRequiresUpdate = true;
			}

			// Regions
			if ((settings.ExportMicrosoftFaceRegions == true || settings.ExportMWGFaceRegions == true) && (_metaDataToUpdate & MetadataSections.FaceRegions) == MetadataSections.FaceRegions)
			{
				UpdateRegionsInXmp(chilkatXmp, xml);
				xmpRequiresUpdate = true;
			}

			// Location Information
			if (settings.ExportGeoCoordinates == true && (_metaDataToUpdate & MetadataSections.GeoCoords) == MetadataSections.GeoCoords)
			{
				UpdateMicrosoftPhotoLocationCreated(xml);
				xmpRequiresUpdate = true;
			}

			// Title
			if (settings.ExportTitle == true && (_metaDataToUpdate & MetadataSections.Title) == MetadataSections.Title)
			{
				// A null title is written as an empty string rather than skipped, so clearing the
				// title still rewrites the entry.
				MetadataXmlWriter.SetProvinceState(xml, _title ?? string.Empty);
				xmpRequiresUpdate = true;
			}

			// Description
			if (settings.ExportDescription == true && (_metaDataToUpdate & MetadataSections.Description) == MetadataSections.Description)
			{
				// As with the title, a null description becomes an empty string.
				MetadataXmlWriter.SetCityName(xml, _description ?? string.Empty);
				xmpRequiresUpdate = true;
			}

			// XMP dates (do not have their own explicit setting)
			if (xmpRequiresUpdate)
			{
				UpdateXmpDateTagDates(chilkatXmp, xml, metadataDate);
			}

			// Runs on every pass, whether or not any section or date was written.
			MetadataXmlWriter.NormalizeEntryAttributes(xml);
		}

		/// <summary>
		/// Updates metadata in the XMP date. <br/>
		/// Since these tags do not
		/// have their own explicit setting ("ExportT...") in the settings file, any time
		/// any other XMP changes are being saved, they are updated.
		/// </summary>
		/// <param name="xmpDateTime">The <see cref="Xml"/> may be a file's sidecar object or an existing XMP <see cref="Xml"/> embedded in a file.</param>
		/// <param name="metadataDate">The date written to the metadata and modify date tags.</param>
		private void UpdateXmpDateTagDates(Xmp chilkatXmp, Xml xmpDateTime, DateTime metadataDate)
		{
			// Sets the creator tool, then stamps MetadataDate and ModifyDate with the same
			// caller-supplied time. A failed set is only logged, so the remaining tags are still
			// attempted.
			bool updated = chilkatXmp.AddSimpleStr(xmpDateTime, XmpTagConsts.CreatorTool, XmpTagValues.TimeToPicture);
			if (!updated)
			{
				Logger.Warn("Chilkat NS {CreatorTool} Unable to be created / set.");
			}

			updated = chilkatXmp.AddSimpleDate(xmpDateTime, XmpTagConsts.MetadataDate, metadataDate);
			if (!updated)
			{
				Logger.Warn("Chilkat NS {MetadataDate} Unable to be created / set.");
			}

			updated = chilkatXmp.AddSimpleDate(xmpDateTime, XmpTagConsts.ModifyDate, metadataDate);
			if (!updated)
			{
				Logger.Warn("Chilkat NS {ModifyDate} Unable to be created / set.");
			}

		}

		/// <summary>
		/// Writes the GPS position as degree-minute-second strings into an rdf:Description found by
		/// prefix, creating it if absent. When the position is missing or invalid, it prunes the
		/// coordinate entries instead, then rebuilds the address subtree. Any exception is logged
		/// and swallowed, so a failed location edit does not stop the rest of the XMP pass.
		/// </summary>
		private void UpdateMicrosoftPhotoLocationCreated(Xml xmpLocationRoot)
		{
			Logger.Trace("MPLC retrieving or creating RDF sub-tree ...");

			try
			{
				Xml rdfRoot = xmpLocationRoot.FindChild(XmpRdf.RdfRoot);

				if (_GPSLocation != null
					&& _GPSLocation.IsValidCoordinate)
				{
					// Only positions with at least an XY dimension get coordinates. A valid
					// position below XY writes nothing here and also skips the prune branch below.
					if (_GPSLocation.Dimension >= GpsPosition.Dimensions.XY)
					{
						string nodePrefix = XmpFields.ExifPrefix;
						// nodePrefix is passed by ref, so whatever it holds after the search is
						// the prefix used for the child names below.
						Xml mpLocationCreatedProps = MetadataXmlWriter.FindEntryByValuePrefix(rdfRoot, XmpElements.RdfDescription, ref nodePrefix);
						if (mpLocationCreatedProps == null)
						{
							mpLocationCreatedProps = new Xml()
							{
								Tag = XmpTags.RdfDescription
							};
							mpLocationCreatedProps.AddAttribute(XmpAttributes.RdfAbout, XmpElements.RdfDescription);
							if (!rdfRoot.AddChildTree(mpLocationCreatedProps))
							{
								Logger.Warn("Failed to add {0} to {1}");
							}
						}

						// Latitude
						Xml microsoftPhotoLocationCreatedLatitude =
							mpLocationCreatedProps.FindOrAddNewChild(nodePrefix + XmpElements.MicrosoftPhotoLocationCreatedLatitude);

						// The hemisphere letter is appended after formatting. Seconds uses the
						// invariant culture, so the decimal separator does not follow the user's
						// locale.
						string latitudeRef = string.Format(XmpFormats.LatitudeRefFormat,
							_GPSLocation.Latitude.Degrees,
							_GPSLocation.Latitude.Minutes,
							_GPSLocation.Latitude.Seconds.ToString(CultureInfo.InvariantCulture));

						// Example: a Numeric of -33.86 gets the south suffix. Exactly 0 also falls
						// to south, and a longitude of 0 likewise falls to west.
						if (_GPSLocation.Latitude.Numeric > 0)
						{
							latitudeRef += XmpFormats.LatCoordNorth;
						}
						else
						{
							latitudeRef += XmpFormats.LatCoordSouth;
						}
						microsoftPhotoLocationCreatedLatitude.Content = latitudeRef;

						// Longitude
						Xml microsoftPhotoLocationCreatedLongitude =
							mpLocationCreatedProps.FindOrAddNewChild(nodePrefix + XmpElements.MicrosoftPhotoLocationCreatedLongitude);

						// Longitude reuses the latitude format string; only the suffix differs.
						string longitudeRef = string.Format(XmpFormats.LatitudeRefFormat,
							_GPSLocation.Longitude.Degrees,
							_GPSLocation.Longitude.Minutes,
							_GPSLocation.Longitude.Seconds.ToString(CultureInfo.InvariantCulture));

						if (_GPSLocation.Longitude.Numeric > 0)
						{
							longitudeRef += XmpFormats.LongCoordEast;
						}
						else
						{
							longitudeRef += XmpFormats.LongCoordWest;
						}
						microsoftPhotoLocationCreatedLongitude.Content = longitudeRef;
					}
				}
				else
				{
					// No valid coordinates: remove the coordinate entries from the XMP tree.
					MetadataXmlWriter.PruneEmptyEntries(rdfRoot, new string[]
					{
						XmpElements.MicrosoftPhotoLocationCreatedLatitude,
						XmpElements.MicrosoftPhotoLocationCreatedLongitude
					});
				}

				// Runs whether or not coordinates were written, and always before any address
				// subtree is added.
				MetadataXmlWriter.PruneEmptyEntries(rdfRoot, new string[]
				{
					XmpElements.MicrosoftPhotoLocationCreated
				});

				// The address subtree is added only for a non-empty Address; otherwise the
				// location entry stays as the prune above left it.
				if (_locationCreated != null && !_locationCreated.Empty)
				{
					string nodePrefix = XmpNamespaces.MicrosoftPhotoNamespace;
					Xml mpLocCreateParentRef =
						MetadataXmlWriter.FindEntryByValuePrefix(rdfRoot, XmpNamespaces.MicrosoftPhotoPrefix, ref nodePrefix);
					if (mpLocCreateParentRef == null)
					{
						if (Logger.IsTraceEnabled)
						{
							Logger.Trace("MPLC missing RDF needed for modification. Creating.");
						}
						mpLocCreateParentRef = new Xml();
						mpLocCreateParentRef.Tag = XmpTags.RdfDescription;
						mpLocCreateParentRef.AddAttribute(XmpAttributes.XmlnsPrefix + nodePrefix, XmpNamespaces.MicrosoftPhotoPrefix);
						if (!rdfRoot.AddChildTree(mpLocCreateParentRef))
						{
							Logger.Warn("Failed to add {0} to {1}");
						}
					}

					var regionProps = MetadataXmlWriter.BuildAddressXml(_locationCreated, nodePrefix, "ModernPhotoShop Location - MPLC ");
					mpLocCreateParentRef.AddChildTree(regionProps);
					mpLocCreateParentRef.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "MPLC RDF search failed for {MsphotoNsMapping}");
			}

			Logger.Trace("MPLC update finished.");
		}

		private void WriteLocationCreatedData()
		{
			_exifSession.SetLocationCreated(_GPSLocation, _locationCreated);
		}

		private void WriteDateTimeTakenData()
		{
			// A null or DateTime.MinValue date never reaches the session, yet CommitExif still
			// counts the section as applied.
			if (_DateTimeTaken != null && _DateTimeTaken.Value > DateTime.MinValue)
				_exifSession.SetDateTimeTaken(_DateTimeTaken);
		}

		/// <summary>
		/// Prunes the existing Microsoft and MWG region entries, then rebuilds them from
		/// _mwgRegions. The region names go into a string array, and the MWG and Microsoft region
		/// trees are built according to their export settings. With no regions, only the emptied
		/// name array is written.
		/// </summary>
		private void UpdateRegionsInXmp(Xmp chilkatXmp, Xml xmlDataRoot)
		{
			Logger.Trace("Begin");

			Xml rdfRoot = xmlDataRoot.FindChild(XmpRdf.RdfRoot);

			//  Prune the existing region entries
			MetadataXmlWriter.PruneEmptyEntries(rdfRoot, new string[]
			{
				XmpElements.MpRegionInfo,
				XmpElements.MwgRsRegions,
				XmpElements.MpriRegions
			});

			// Both start as empty objects, so the adds below and the final Dispose calls always
			// have an object, even when a setting leaves one unbuilt.
			Xml mwgRootListWrapper = new Xml();
			Xml mpSpRegionsOutput = new Xml();

			// The ?. makes a null RegionList compare as false, the same as an empty list.
			bool hasValidInputData = this._mwgRegions != null && this._mwgRegions.RegionList?.Count > 0;

			if (Logger.IsTraceEnabled)
			{
				Logger.Trace("Has region data to add to XMP", hasValidInputData);
			}

			if (hasValidInputData)
			{
				var settings = _settingsService.GetSettings();
				MetadataXmlWriter.AddStringArrayToXmp(chilkatXmp, xmlDataRoot, this._mwgRegions.RegionList.Select(x => x.Name).ToArray());
				
				if (settings.ExportMWGFaceRegions == true)
				{
					//  Wrap & Output MWG Region Node(s)/Sequence(s) in RDF
					mwgRootListWrapper = MetadataXmlWriter.CreateMwgRegionsXml(_mwgRegions);
				}
				
				if (settings.ExportMicrosoftFaceRegions == true)
				{
					//  Microsoft Style Regions
					mpSpRegionsOutput = MetadataXmlWriter.CreateMicrosoftFaceRegionsXml(_mwgRegions);
				}
			}
			else
			{
				// Has no region data, so the region name list is cleared.
				MetadataXmlWriter.AddStringArrayToXmp(chilkatXmp, xmlDataRoot, new string[0]);
			}

			if (hasValidInputData)
			{
				Logger.Trace("Adding mpRegionInfoTree...");
				if (!rdfRoot.AddChildTree(mwgRootListWrapper))
				{
					Logger.Warn("Failed to add {0} to {1}");
				}

				Logger.Trace("Adding mpRegionInfoTree reg reg reg...");
				if (!rdfRoot.AddChildTree(mpSpRegionsOutput))
				{
					Logger.Warn("Failed to add {0} to {1}");
				}
			}

			Logger.Trace("Releasing personal region ...");
			// Both are disposed here whether they were filled or not.
			mwgRootListWrapper.Dispose();
			Logger.Trace("Releasing microsoft Personal Regions Output ...");
			mpSpRegionsOutput.Dispose();
			Logger.Debug("Release check complete");
		}

		private void WriteKeywords()
		{
			// A null or empty array sends nothing to the session, while CommitExif still reports
			// the section as applied.
			if (keywords != null && keywords.Length > 0)
				_exifSession.SetKeywords(keywords);
		}

		private void WriteTitle()
		{
			// The title is passed as it stands, null included; the description below is handled
			// the same way.
			_exifSession.SetTitle(_title);
		}

		private void WriteDescription()
		{
			_exifSession.SetDescription(_description);
		}

		/// <summary>
		/// Removes dc:subject first so the new list replaces the old one instead of merging with
		/// it. With no keywords, the array stays removed.
		/// </summary>
		private void UpdateKeywordsInXmp(Xmp chilkatXmp, Xml dataRoot)
		{
			Logger.Trace("Begin");
			if (!chilkatXmp.RemoveArray(dataRoot, XmpFields.DcSubject))
			{
				Logger.Warn("Failed to remove keyword array.");
			}

			MetadataXmlWriter.PruneEmptyEntries(MetadataXmlWriter.ResolveRootNode(dataRoot), new string[] { XmpElements.XmpRightsUsageTerms });

			if (keywords != null && keywords.Length > 0)
			{
				StringArray xmpKeywordList = new StringArray();

				for (int i = 0; i < keywords.Length; ++i)
				{
					// Null and empty entries are dropped. For example, {"a", "", null, "b"} yields
					// two formatted keywords.
					if (!string.IsNullOrEmpty(keywords[i]))
					{
						xmpKeywordList.Append(MetadataXmlWriter.FormatKeyword(keywords[i]));
					}
				}

				//  Append Keywords List
				if (!chilkatXmp.AddArray(dataRoot, XmpFields.DcSubject, XmpElements.XmpRightsUsageTerms, xmpKeywordList))
				{
					Logger.Warn("Failed to add Keyword Array");
				}
			}
			Logger.Trace("End.");
		}

		/// <summary>
		/// Loads the whole source file into memory (OnLoad, bypassing the image cache), so the same
		/// path can be overwritten afterwards. Then it rotates the image and returns an encoder
		/// holding that single frame.
		/// </summary>
		private BitmapEncoder GetBitmapImageEncoder(ImageFileType fileType, string sourceImagePath)
		{
			BitmapEncoder encoder = GetImageFileTypeEncoder(fileType);

			// Load the source image into memory
			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.UriSource = new Uri(sourceImagePath);
			bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
			bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			bitmapImage.EndInit();

			// RotateTransform angles are clockwise, so CCW90 needs 270 here and CW90 needs 90. Any
			// other direction leaves the angle at 0, which re-encodes the image unrotated.
			double rotationAngle = 0.0;
			switch (_rotationDirection)
			{
				case RotationDirection.CCW90:
					rotationAngle = 270.0;
					break;
				case RotationDirection.CW90:
					rotationAngle = 90;
					break;
			}

			// Rotation
			var transBitmap = new TransformedBitmap();
			transBitmap.BeginInit();
			transBitmap.Source = bitmapImage;
			transBitmap.Transform = new System.Windows.Media.RotateTransform(rotationAngle);
			transBitmap.EndInit();

			encoder.Frames.Add(BitmapFrame.Create(transBitmap));

			return encoder;
		}

		/// <summary>
		/// Runs the given action on the metadata and turns any exception into a logged false.
		/// </summary>
		private bool GetClearAndSetBitmapMetadata(BitmapMetadata bitmapMetadata, Action<BitmapMetadata> metaDataAction)
		{
			try
			{
				metaDataAction(bitmapMetadata);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "UNKNOWN ERROR ENUM -1");
				return false;
			}
		}
		#endregion
		#region Public Methods

		/// <summary>
		/// Each Update method only stores its value and sets its section bit; nothing is written
		/// until a commit runs.
		/// </summary>
		public override void UpdateKeywords(string[] keywords)
		{
			this.keywords = keywords;
			_metaDataToUpdate |= MetadataSections.Keywords;
		}

		public override void UpdateFaceRegions(MwgRegions regions)
		{
			_mwgRegions = regions;
			_metaDataToUpdate |= MetadataSections.FaceRegions;
		}

		public override void UpdateGpsLocation(GpsPosition location, Address address)
		{
			_GPSLocation = location;
			_locationCreated = address;
			_metaDataToUpdate |= MetadataSections.GeoCoords;
		}

		public override void UpdateDateTimeTaken(DateTime? dateTimeTaken)
		{
			_DateTimeTaken = dateTimeTaken;
			_metaDataToUpdate |= MetadataSections.DateTimeTaken;
		}

		public override void UpdateTitle(string title)
		{
			_title = title;
			_metaDataToUpdate |= MetadataSections.Title;
		}

		public override void UpdateDescription(string description)
		{
			_description = description;
			_metaDataToUpdate |= MetadataSections.Description;
		}

		/// <summary>
		/// Kept with the location data; no commit here writes a location title.
		/// </summary>
		public override void UpdateLocationTitle(string locationTitle)
		{
			// Stored without setting a section bit.
			_locationTitle = locationTitle;
		}

		/// <summary>
		/// Marks the Author section; CommitExif writes it as the EXIF artist (the XMP update writes none).
		/// </summary>
		public override void UpdateAuthor(string author)
		{
			_author = author;
			_metaDataToUpdate |= MetadataSections.Author;
		}

		/// <summary>
		/// Marks the Copyright section; like the author, CommitExif writes it (EXIF copyright).
		/// </summary>
		public override void UpdateCopyright(string copyright)
		{
			_copyright = copyright;
			_metaDataToUpdate |= MetadataSections.Copyright;
		}

		/// <summary>
		/// For PNG the orientation value itself is not written; the bit instead triggers a
		/// re-encode that uses the rotation direction.
		/// </summary>
		public override void UpdateOrientation(MetadataEnums.Orientations orientation)
		{
			_orientation = orientation;
			_metaDataToUpdate |= MetadataSections.Orientation;
		}

		/// <summary>
		/// Not tied to a section bit. It takes effect only through the PNG re-encode in CommitExif,
		/// which needs the Orientation bit set.
		/// </summary>
		public override void UpdateRotationDirection(RotationDirection rotationDirection)
		{
			_rotationDirection = rotationDirection;
		}

		/// <summary>
		/// With the default empty pathFinal, the re-encoded image overwrites the source path, and
		/// FileMode.Create truncates the existing file first.
		/// </summary>
		void RunTransformationSaveToImagePath(ImageFileType imageType, string pathCurrentExtension, string pathFinal = "")
		{
			// Run the transformation
			var bitmapEncoder = GetBitmapImageEncoder(imageType, pathCurrentExtension);

			// Save the file (path determines new file name)
			string outputImagePath = pathFinal != string.Empty ? pathFinal : pathCurrentExtension;
			using (FileStream fileStream = File.Open(outputImagePath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				bitmapEncoder.Save(fileStream);
				fileStream.Close();
				fileStream.Dispose();
			}
		}

		/// <summary>
		/// Throws for unsupported file types. Returns true without saving when no section needed
		/// writing; otherwise returns the result of the session's CommitToImage. changesApplied
		/// becomes true as soon as any section is written, including the PNG re-encode, even if the
		/// later commit fails.
		/// </summary>
		public override bool CommitExif(string imageFilePath, out bool changesApplied)
		{
			Logger.Debug("Commiting EXIF Metadata to {0}", imageFilePath);
			changesApplied = false;

			// Get the image file type
			var fileType = ImageFileUtilities.GetImageFileType(imageFilePath);
			if (fileType == ImageFileType.Unsupported)
			{
				throw new InvalidOperationException("The current file type is not supported");
			}

			if (fileType == ImageFileType.Png
				&& (_metaDataToUpdate & MetadataSections.Orientation) == MetadataSections.Orientation)
			{
				// The re-encode writes the file directly before the session starts, so the session
				// later commits to the already rotated file.
				RunTransformationSaveToImagePath(fileType, imageFilePath);
				changesApplied = true;
			}

			// Start the metadata write operation
			_exifSession.StartMetadataWriteOperation();

			var settings = _settingsService.GetSettings();

			// .Value requires each export setting to be non-null here, unlike the XMP pass, which
			// treats null as off.
			if (settings.ExportKeywords.Value
				&& (_metaDataToUpdate & MetadataSections.Keywords) == MetadataSections.Keywords)
			{
				WriteKeywords();
				changesApplied = true;
			}

			if (settings.ExportGeoCoordinates.Value
				&& (_metaDataToUpdate & MetadataSections.GeoCoords) == MetadataSections.GeoCoords)
			{
				WriteLocationCreatedData();
				changesApplied = true;
			}

			if (settings.ExportDateTimeTaken.Value
				&& (_metaDataToUpdate & MetadataSections.DateTimeTaken) == MetadataSections.DateTimeTaken)
			{
				WriteDateTimeTakenData();
				changesApplied = true;
			}

			if (settings.ExportTitle.Value
				&& (_metaDataToUpdate & MetadataSections.Title) == MetadataSections.Title)
			{
				WriteTitle();
				changesApplied = true;
			}

			if (settings.ExportDescription.Value
				&& (_metaDataToUpdate & MetadataSections.Description) == MetadataSections.Description)
			{
				WriteDescription();
				changesApplied = true;
			}

			if (settings.ExportAuthor.Value
				&& (_metaDataToUpdate & MetadataSections.Author) == MetadataSections.Author)
			{
				_exifSession.SetAuthor(_author);
				changesApplied = true;
			}

			if (settings.ExportCopyright.Value
				&& (_metaDataToUpdate & MetadataSections.Copyright) == MetadataSections.Copyright)
			{
				_exifSession.SetCopyright(_copyright);
				changesApplied = true;
			}

			// Non-PNG files get an orientation tag instead of rotated pixels; PNG was handled by
			// the re-encode above.
			if (fileType != ImageFileType.Png
				&& (_metaDataToUpdate & MetadataSections.Orientation) == MetadataSections.Orientation)
			{
				_exifSession.SetOrientation(_orientation);
				changesApplied = true;
			}

			if (changesApplied == false)
			{
				Logger.Info("Exif changes were not needed and not committed!");
				// We've no need to save the file - don't risk corrupting it.
				return true;
			}

			// Only reached when at least one section was written, so the file is saved only when
			// something changed.
			return _exifSession.CommitToImage(imageFilePath);
		}

		#endregion
	}
}
