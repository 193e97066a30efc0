using Zejji.Entity;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.PhotoViewer;
using ImageMetadata = Nordetia.Core.Imaging.Metadata;
using ServicesApi = Nordetia.Core.Services.Api;
using SortDescription = Nordetia.Core.Collections.SortDescription;
using ListSortDirection = Nordetia.Core.Collections.ListSortDirection;
using System.ComponentModel;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using Nordetia.Core.Utility;
using Nordetia.Core.Services;
using Nordetia.Core.Models;
using Nordetia.ViewModels.Resources;
using EntModels = Nordetia.Repository.Models;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;
using System.Threading;
using System.Globalization;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Prepare gives it the images, the edit-all and batch-tagging flags and the parent. The parent
    /// is later asked for the total image count, the full image list and metadata-change
    /// notifications.
    /// </summary>
    public class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
    {
        /// <summary>
        /// Private variables
        /// </summary>
        // View Services
        private IKeywordService keywordService;
        /// <summary>
        /// Used only by PasteAddressFromClipboard, which persists each changed image inside a
        /// database context scope; the other save paths go through CommandManager instead.
        /// </summary>
        private INordetiaImageService nordetiaImageService;
        /// <summary>
        /// Shows alerts for invalid coordinates, an unusable clipboard address or lost
        /// connectivity, and the yes/no/cancel prompt for conflicting date metadata.
        /// </summary>
        private IDialogService dialogService;
        /// <summary>
        /// Provides forward geocoding (NormalizeAddress) for the detail panel and reverse lookup
        /// from coordinates. A null result from either call is treated as having no internet
        /// connection.
        /// </summary>
        private ILocationApi locationApi;
        private readonly ILicenseManagerService licenseManagerService;
        /// <summary>
        /// Reads clipboard text for address pasting and launches the external maps URL from
        /// OpenInGoogleMaps.
        /// </summary>
        private readonly IPlatformServices platformServices;

        /// <summary>
        /// Working set of images; in edit-all or batch mode every entry is edited. Prepare fills it
        /// from the params, UpdateParameter replaces an entry by Id or appends one, and
        /// EnsureAllImagesLoadedAsync may swap in the parent's full list.
        /// </summary>
        private List<NordetiaImage> images = new List<NordetiaImage>();

        /// <summary>
        /// Set at the start of Initialize so a second call does no work, and cleared by
        /// UpdateParameter so the next Initialize reloads. SaveAllMetadata returns at once while
        /// this is false, so fields that have not been loaded cannot overwrite image data.
        /// </summary>
        internal bool IsInitialized { get; private set; }

        // Keyword Collection Views.
        private EntityCollectionView<TrackedKeyword> allKeywordsView = null;
        /// <summary>
        /// Live view over the image-keyword rows of the affected images, sorted by keyword text.
        /// UpdateKeywordsField rebuilds it on every call, and its handler mirrors changes into
        /// AssociatedKeywords. The allKeywordsView above it holds every keyword, possibly filtered
        /// by the search text.
        /// </summary>
        private EntityCollectionView<TrackedNordetiaImageKeyword> associatedKeywordsView = null;

        // Interrupted filter operation cancellation
        private CancellationTokenSource filterAllKeywordsCancellationTokenSource = null;

        // Values of the fields in the information tab
        private string keywordSearchField;
        /// <summary>
        /// Used by LocationsVary as the coordinate tolerance. With zero, two images share a
        /// location only if their latitudes and longitudes match exactly and their formatted
        /// locations are equal.
        /// </summary>
        private const double LOCATION_TOLERANCE = 0.0;

        // Baselines used to detect edits in the information tab
        private string locationTitleFieldBaseline;
        /// <summary>
        /// Each baseline holds the value last loaded into its field or saved from it. The Update
        /// methods set the field and the baseline to the same value, so switching images does not
        /// count as an edit when SaveAllMetadata runs later.
        /// </summary>
        private string imageTitleFieldBaseline;
        private string imageDescriptionFieldBaseline;
        private string imageAuthorFieldBaseline;
        private string imageCopyrightFieldBaseline;
        private DateTime? imageDateFieldBaseline;
        /// <summary>
        /// True only while ImageDateDisplayText is clearing the date for the user. It lets the
        /// ImageDateField setter accept null; any other null assignment over an existing date is
        /// ignored.
        /// </summary>
        private bool allowClearImageDate;

        /// <summary>
        /// The image shown in single mode. It is null after UpdateParameter(null), and Initialize
        /// closes the view if it is still null after loading.
        /// </summary>
        private NordetiaImage ActiveImage { get; set; } = null;
        /// <summary>
        /// The targets of every edit. In either multi mode this is the images list itself;
        /// otherwise it is a new one-item list holding ActiveImage, built again on each read.
        /// </summary>
        private List<NordetiaImage> AffectedImages => EditAllMode || BatchTaggingMode ? images : new List<NordetiaImage>() { ActiveImage };
        /// <summary>
        /// Ids of the same targets, passed to every command so it runs against all images being
        /// edited at once.
        /// </summary>
        private List<long> AffectedImageIds => AffectedImages.Select(i => i.Id).ToList();

        /// <summary>
        /// Falls back to the first loaded image. The list must be non-empty when ActiveImage is
        /// null, because First throws on an empty list.
        /// </summary>
        private NordetiaImage ActiveOrFirstImage => ActiveImage ?? images.First();

        /// <summary>
        /// In batch mode every edit applies to all images and the edit-all toggle is hidden. This
        /// flag also stops EnsureAllImagesLoadedAsync from replacing the list.
        /// </summary>
        public bool BatchTaggingMode { get; set; } = false;
        private bool editAllMode = false;

        /// <summary>
        /// Supplies the total image count, loads the full image list and receives
        /// NotifyMetadataChanged calls. The date setter and NotifyPresenters call it without a null
        /// check.
        /// </summary>
        public IPhotoViewerInfoTabParent Parent { get; set; }

        /// <summary>
        /// Setting this re-reads every field, so a mode switch shows either the active image's
        /// values or the values all images share.
        /// </summary>
        public bool EditAllMode
        {
            get => editAllMode;
            set
            {
                editAllMode = value;
                // Every assignment, including the one in Prepare, starts a reload of all fields and
                // labels from images.
                _ = UpdateFieldsAndLabels();
            }
        }
        /// <summary>
        /// Uses the parent's count when there is a parent and the local list count otherwise. For
        /// example, a parent with 3 images shows the toggle even if only the active image is loaded
        /// yet; batch mode always hides it.
        /// </summary>
        public bool ShowEditAllToggle => !BatchTaggingMode && (Parent?.ImagesCount ?? images.Count) > 1;

        public bool ShowTaggingNPhotos => BatchTaggingMode;

        /// <summary>
        /// The count placeholder takes the parent's count ahead of the local one, so a parent with
        /// 12 images gives 12 even while one image is loaded.
        /// </summary>
        public string EditAllPhotosText => string.Format(Strings.PhotoViewer_InfoTab_EditAllPhotos_Label, Parent?.ImagesCount ?? images.Count);

        public string TaggingNPhotosText => string.Format(Strings.PhotoViewer_InfoTab_TagNPhotos_Label, Parent?.ImagesCount ?? images.Count);
        /// <summary>
        /// Only full date-and-time precision shows a time picker; date-only and year-only hide it.
        /// </summary>
        public bool ShowTimePicker => ImageDatePrecision == DatePrecision.FullDateTime;

        /// <summary>
        /// Year-only precision uses a fixed English label. The other two precisions use resource
        /// strings, chosen by whether the time picker is shown.
        /// </summary>
        public string DateTimeLabelText
        {
            get
            {
                if (ImageDatePrecision == DatePrecision.YearOnly) return "Year";
                return ShowTimePicker ? Strings.PhotoViewer_InfoTab_DateAndTime_Label : Strings.PhotoViewer_InfoTab_Date_Label;
            }
        }

        /// <summary>
        /// Complementary flags so the view can bind visibility of the year selector and of the date
        /// picker without a converter.
        /// </summary>
        public bool IsYearOnly => ImageDatePrecision == DatePrecision.YearOnly;
        public bool IsNotYearOnly => ImageDatePrecision != DatePrecision.YearOnly;

        #region FieldValues

        /// <summary>
        /// Write-only binding target. Each assignment starts AssociateKeyword, which creates or
        /// links the keyword for the affected images; the returned task is not awaited.
        /// </summary>
        public string SelectedPerson
        {
            set => AssociateKeyword(value);
        }

        /// <summary>
        /// View models for the keywords on the active image, or for those common to all affected
        /// images in multi mode. They are created with Selected set to true and kept in step with
        /// associatedKeywordsView.
        /// </summary>
        public MvxObservableCollection<CommonKeywordItemViewModel> AssociatedKeywords { get; } = 
        new MvxObservableCollection<CommonKeywordItemViewModel>();
        /// <summary>
        /// View models for every keyword in allKeywordsView, in the same order. The collection
        /// handler inserts into and removes from this list and AllKeywordStrings at the same
        /// indexes so they stay aligned.
        /// </summary>
        public MvxObservableCollection<CommonKeywordItemViewModel> AllKeywords { get; } = 
            new MvxObservableCollection<CommonKeywordItemViewModel>();

        // Just the text content, in same order as AllKeywords. For autocompletion.
        public MvxObservableCollection<string> AllKeywordStrings { get; } = 
            new MvxObservableCollection<string>();  


        /// <summary>
        /// True only while the all-keywords panel is hidden and no keyword is associated. The two
        /// display flags never hold together, and both are false while all keywords are shown.
        /// </summary>
        public bool DisplayEmptyAssociatedKeywords => AssociatedKeywords.Count < 1 && !DisplayAllKeywords;
        public bool DisplayAssociatedKeywords => AssociatedKeywords.Count > 0 && !DisplayAllKeywords;
        private bool displayAllKeywords = false;
        /// <summary>
        /// The setter also raises both dependent flags because they are computed from this value
        /// and would otherwise not refresh.
        /// </summary>
        public bool DisplayAllKeywords
        {
            get => displayAllKeywords;
            private set
            {
                SetProperty(ref displayAllKeywords, value);
                RaisePropertyChanged(nameof(DisplayEmptyAssociatedKeywords));
                RaisePropertyChanged(nameof(DisplayAssociatedKeywords));
            }
        }

        /// <summary>
        /// A change to this value is caught in InterceptRaisePropertyChanged and starts the
        /// debounced keyword filter.
        /// </summary>
        public string KeywordSearchField
        {
            get => keywordSearchField;
            set => SetProperty(ref keywordSearchField, value);
        }

        /// <summary>
        /// The multi-photo label needs a parent reporting more than one image. Without a parent the
        /// single-photo label is always used, even in multi mode.
        /// </summary>
        public string AssociatedKeywordLabelText
        {
            get
            {
                return (EditAllMode || BatchTaggingMode) && (Parent?.ImagesCount ?? 0) > 1
                    ? Strings.PhotoViewer_InfoTab_AssociatedKeywordMultiPhoto_Label
                    : Strings.PhotoViewer_InfoTab_AssociatedKeywordSinglePhoto_Label;
            }
        }

        // This is a *public* property to force the Bing Control to update when edit all changes
        public String LocationChangeTrackerText { get; set; }

        //  Locations
        public MvxObservableCollection<string> FilteredLocations { get; } = new MvxObservableCollection<string>();

        //  Location Tools
        private MapDisplayComponents selectedLocation;
        /// <summary>
        /// Visibility of the suggestions popup. GeocodeAddress opens it when results exist,
        /// SelectLocation closes it, and any change notification for LocationSearchField closes it
        /// too.
        /// </summary>
        private bool displaySuggestedLocationPopup = false;
        private MapDisplayComponents locationInfo;
        /// <summary>
        /// Whether the raw latitude/longitude row is shown; ToggleGeocoordinatesDisplay turns it on
        /// only when there is search text.
        /// </summary>
        private bool displayGeocoordinates;
        /// <summary>
        /// Starts true. Geocoding calls set it false on a null result and back to true when a
        /// lookup answers.
        /// </summary>
        private bool isConnectedToInternet = true;
        /// <summary>
        /// Ids of images whose date conflict has already been shown. The set is never cleared, so
        /// within this view model's lifetime each image is prompted at most once, even across
        /// UpdateParameter calls.
        /// </summary>
        private readonly HashSet<long> promptedDateDiscrepancyImageIds = new HashSet<long>();

        /// <summary>
        /// Set by the view from the suggestion list, or by ReverseGeocodeFromGps. SelectLocation
        /// reads it and applies it to the affected images.
        /// </summary>
        public MapDisplayComponents SelectedLocation
        {
            get => selectedLocation;
            set => SetProperty(ref selectedLocation, value);
        }

        /// <summary>
        /// Collection for fetching and deciding where to display new locations correspondng to the seektext
        /// </summary>
        public MvxObservableCollection<MapDisplayComponents> SuggestedLocations { get; } = new MvxObservableCollection<MapDisplayComponents>();

        /// <summary>
        /// Not raised automatically when the collection changes; GeocodeAddress and SelectLocation
        /// raise it after changing SuggestedLocations.
        /// </summary>
        public bool DisplaySuggestedLocation => SuggestedLocations.Count > 0;

        /// <summary>
        /// In single mode any LocationInfo is shown. In multi mode it is shown only when all images
        /// share coordinates and formatted location, so three images where one has other GPS give
        /// false.
        /// </summary>
        public bool DisplayAssociatedLocation
            => LocationInfo != null && (!(EditAllMode || BatchTaggingMode) || !LocationsVary());

        /// <summary>
        /// Plain notifying property; the rules for when it opens and closes are on its backing
        /// field.
        /// </summary>
        public bool DisplaySuggestedLocationPopup { get => displaySuggestedLocationPopup; 
            set => SetProperty(ref displaySuggestedLocationPopup, value); }
        
        /// <summary>
        /// The setter also calls ForceMapUpdate, so the map redraws even when the view would not
        /// otherwise notice the change.
        /// </summary>
        public MapDisplayComponents LocationInfo
        {
            get => locationInfo;
            set
            {
                SetProperty(ref locationInfo, value);
                RaisePropertyChanged(nameof(DisplayAssociatedLocation));
                ForceMapUpdate();
            }
        }

        public bool DisplayGeocoordinates
        {
            get => displayGeocoordinates;
            private set => SetProperty(ref displayGeocoordinates, value);
        }

        private string locationSearchField;
        /// <summary>
        /// Null is stored as an empty string. Only an actual change copies the text into
        /// LocationTitleField, which SaveLocationTitle then compares with its baseline; the change
        /// notification also closes the suggestions popup.
        /// </summary>
        public string LocationSearchField
        {
            get => locationSearchField;
            set
            {
                var normalized = value ?? string.Empty;

                if (SetProperty(ref locationSearchField, normalized))
                {
                    LocationTitleField = normalized;
                }
            }
        }

        /// <summary>
        /// The multiple-locations hint needs multi mode, at least one image with GPS, and images
        /// that disagree; every other case shows the plain prompt.
        /// </summary>
        public string LocationWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoLocationsAreSet() && LocationsVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleLocations_Text;
                }

                return Strings.PhotoViewer_InfoTab_EnterALocation_Text;
            }
        }

        /// <summary>
        /// Uses the same test as LocationWatermarkText, with the empty-map text as the default.
        /// </summary>
        public string LocationEmptyMapText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoLocationsAreSet() && LocationsVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleLocations_Text;
                }

                return Strings.PhotoViewer_InfoTab_Empty_Location_Text;
            }
        }

        private string locationCityField;
        /// <summary>
        /// The address detail fields are filled by UpdateLocationDetailFields and by clipboard
        /// pasting. SaveLocationDetails, GeocodeAddress, CanOpenInGoogleMaps and OpenInGoogleMaps
        /// read them.
        /// </summary>
        public string LocationCityField
        {
            get => locationCityField;
            set => SetProperty(ref locationCityField, value);
        }

        private string locationRegionField;
        public string LocationRegionField
        {
            get => locationRegionField;
            set => SetProperty(ref locationRegionField, value);
        }

        private string locationCountryField;
        public string LocationCountryField
        {
            get => locationCountryField;
            set => SetProperty(ref locationCountryField, value);
        }

        private string locationAddressLineField;
        public string LocationAddressLineField
        {
            get => locationAddressLineField;
            set => SetProperty(ref locationAddressLineField, value);
        }

        /// <summary>
        /// The coordinate fields hold text, not numbers. They are written with up to six decimals
        /// in invariant culture and parsed back in invariant culture first, then in the current
        /// culture.
        /// </summary>
        private string gpsLatitudeField;
        public string GpsLatitudeField
        {
            get => gpsLatitudeField;
            set => SetProperty(ref gpsLatitudeField, value);
        }

        private string gpsLongitudeField;
        public string GpsLongitudeField
        {
            get => gpsLongitudeField;
            set => SetProperty(ref gpsLongitudeField, value);
        }

        /// <summary>
        /// The view can bind to this to show an offline state; see the backing field for when it
        /// changes.
        /// </summary>
        public bool IsConnectedToInternet
        {
            get => isConnectedToInternet;
            set => SetProperty(ref isConnectedToInternet, value);
        }

        /// <summary>
        /// Has no change notification of its own. It is written through LocationSearchField and
        /// compared with its baseline in SaveLocationTitle.
        /// </summary>
        public string LocationTitleField { get; set; }
        /// <summary>
        /// Like the other metadata text fields, this has no change notification;
        /// UpdateImageTitleField raises it by name after loading, and SaveImageTitle reads it.
        /// </summary>
        public string ImageTitleField { get; set; }

        public string ImageTitleWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoImageTitlesAreSet() && ImageTitlesVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleTitles_Text;
                }

                return Strings.PhotoViewer_InfoTab_EnterATitle_Text;
            }
        }

        public string ImageDescriptionField { get; set; }

        public string ImageDescriptionWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoImageDescriptionsAreSet() && ImageDescriptionsVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleDescriptions_Text;
                }

                return Strings.PhotoViewer_InfoTab_EnterADescription_Text;
            }
        }

        public string ImageAuthorField { get; set; }

        public string ImageAuthorWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoImageAuthorsAreSet() && ImageAuthorsVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleAuthors_Text;
                }

                return Strings.PhotoViewer_InfoTab_EnterAnAuthor_Text;
            }
        }

        public string ImageCopyrightField { get; set; }

        public string ImageCopyrightWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoImageCopyrightsAreSet() && ImageCopyrightsVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleCopyrights_Text;
                }

                return Strings.PhotoViewer_InfoTab_EnterACopyright_Text;
            }
        }

        private DatePrecision imageDatePrecision = DatePrecision.FullDateTime;
        /// <summary>
        /// A real change also raises every property that depends on precision: format string,
        /// label, time-picker visibility, the year-only flags and the display text.
        /// </summary>
        public DatePrecision ImageDatePrecision
        {
            get { return imageDatePrecision; }
            set
            {
                if (SetProperty(ref imageDatePrecision, value))
                {
                    RaisePropertyChanged(nameof(DateTimeFormatString));
                    RaisePropertyChanged(nameof(DateTimeLabelText));
                    RaisePropertyChanged(nameof(ShowTimePicker));
                    RaisePropertyChanged(nameof(IsYearOnly));
                    RaisePropertyChanged(nameof(IsNotYearOnly));
                    RaisePropertyChanged(nameof(ImageDateDisplayText));
                }
            }
        }

        /// <summary>
        /// Built once when the view model is created, newest year first. If the current year is Y,
        /// it holds Y − 1799 entries, from Y down to 1800.
        /// </summary>
        public IList<int> YearOptions { get; } = Enumerable.Range(1800, DateTime.Now.Year - 1800 + 1)
            .OrderByDescending(y => y)
            .ToList();

        private DateTime? imageDateField = null;
        public DateTime? ImageDateField
        {
            get { return imageDateField; }
            set
            {
                // Equal values, including null to null, do nothing, so re-raising ImageDateField
                // from the view cannot start another save.
                if (value != imageDateField)
                {
                    // Guard against stale reverts. Ignore the destructive (null)
                    // unsolicited update; only an explicit user "clear" (allowClearImageDate)
                    // may remove the stored value.
                    if (value == null && imageDateField != null && !allowClearImageDate)
                    {
                        logger.Debug("Ignoring unsolicited null ImageDateField that would clear {0:o}", imageDateField);
                        RaisePropertyChanged(nameof(ImageDateField));
                        return;
                    }

                    // AffectedImages is read once, so the loop and the flag below use the same
                    // list.
                    var affected = AffectedImages;
                    // forceAll is true for a single target or at full precision. For example,
                    // three images in edit-all mode at date-only precision pass false to
                    // SetImageDate for each image.
                    bool forceAll = affected.Count == 1 || ImageDatePrecision == DatePrecision.FullDateTime;
                    // Snap to the precision granularity so Year-only shows Jan 1 (not Jan 1 00:00:00)
                    var normalized = NormalizeDateForPrecision(value, ImageDatePrecision);
                    imageDateField = normalized;

                    // Updates each affected image in memory and notifies the parent per image
                    // before the command is persisted, so presenters show the new date at once.
                    affected.ForEach(image =>
                    {
                        image.SetImageDate(imageDateField, forceAll);
                        // Precision is stored only together with a date; clearing the date also
                        // clears the image's precision.
                        image.ImageDatePrecision = imageDateField.HasValue ? ImageDatePrecision : (DatePrecision?)null;
                        Parent.NotifyMetadataChanged(image, MetadataSections.DateTimeTaken);
                    });

                    // Post defers the save to the current synchronization context. forceChange is
                    // true because the baseline is moved to the new value just below, before the
                    // deferred save runs, and would otherwise hide the change.
                    SynchronizationContext.Current.Post(async o => await SaveImageDate(true), null);

                    // Moving the baseline here stops the later SaveAllMetadata from issuing the
                    // same date command again.
                    imageDateFieldBaseline = imageDateField;
                    RaisePropertyChanged(nameof(DateTimeFormatString));
                    RaisePropertyChanged(nameof(ImageDateWatermarkText));
                    RaisePropertyChanged(nameof(ImageDatePrecision));
                    RaisePropertyChanged(nameof(ImageDateDisplayText));
                    RaisePropertyChanged(nameof(SelectedYear));
                }
            }
        }

        public string ImageDateWatermarkText
        {
            get
            {
                if ((EditAllMode || BatchTaggingMode) && !NoImageDatesAreSet() && ImageDatesVary())
                {
                    return Strings.PhotoViewer_InfoTab_MultipleDates_Text;
                }
                // Year-only and date-only prompts show shorter patterns, matching
                // DateTimeFormatString below.
                return ImageDatePrecision == DatePrecision.YearOnly ? "YYYY" : (ImageDatePrecision == DatePrecision.DateOnly ? "YYYY-MM-DD" : "YYYY-MM-DD HH:MM:SS");
            }
        }

        /// <summary>
        /// The date format string used based on date precision.
        /// </summary>
        public string DateTimeFormatString
        {
            // Format strings use invariant digits through ImageDateDisplayText. Year-only shows
            // just the four-digit year, date-only the ISO day, and full precision includes
            // seconds.
            get
            {
                if (ImageDatePrecision == DatePrecision.YearOnly) return "yyyy";
                if (ImageDatePrecision == DatePrecision.DateOnly) return "yyyy-MM-dd";
                return "yyyy-MM-dd HH:mm:ss";
            }
        }

        /// <summary>
        /// Pre-formatted date string for display.
        /// </summary>
        public string ImageDateDisplayText
        {
            get
            {
                // No date gives an empty string rather than the watermark, so the view can show
                // its own placeholder.
                if (!ImageDateField.HasValue)
                    return string.Empty;
                try
                {
                    var format = DateTimeFormatString;
                    return ImageDateField.Value.ToString(format, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // If formatting fails, the plain ISO day is shown so the field still shows the
                    // value.
                    return ImageDateField.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            set
            {
                // Blank text clears an existing date. Clearing when there is no date does nothing,
                // because the setter would ignore an unchanged null anyway.
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (ImageDateField != null)
                    {
                        // User cleared the date: allow the null update through the stale-revert guard.
                        allowClearImageDate = true;
                        // The finally block resets the flag even if the setter throws, so later
                        // null assignments stay blocked.
                        try { ImageDateField = null; } finally { allowClearImageDate = false; }
                    }
                    return;
                }

                var text = value.Trim();

                // Exact formats are tried first, so typed ISO text also sets precision by its
                // shape before the value is stored.
                string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy" };
                if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    // Precision is set before ImageDateField because the setter snaps the value to
                    // the current precision. Four digits give year-only; text with a space
                    // (including the HH:mm form) gives full precision; anything else gives
                    // date-only.
                    if (text.Length == 4 && int.TryParse(text, out _))
                    {
                        ImageDatePrecision = DatePrecision.YearOnly;
                    }
                    else if (text.Contains(" "))
                    {
                        ImageDatePrecision = DatePrecision.FullDateTime;
                    }
                    else
                    {
                        ImageDatePrecision = DatePrecision.DateOnly;
                    }
                    ImageDateField = dt;
                    return;
                }

                // Culture-based fallbacks keep the current precision, so text in another layout is
                // snapped to whatever precision was already active.
                if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                {
                    ImageDateField = dt;
                    return;
                }

                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    ImageDateField = dt;
                    return;
                }

                // Last resort for a bare integer from 1800 to 100 years past the current year,
                // stored as January 1 of that year at year-only precision.
                if (int.TryParse(text, out int year) && year >= 1800 && year <= DateTime.Now.Year + 100)
                {
                    ImageDatePrecision = DatePrecision.YearOnly;
                    ImageDateField = new DateTime(year, 1, 1, 0, 0, 0);
                    return;
                }

                // Unparseable input: re-raise so the field reverts to the canonical display text instead of
                // showing the user's raw unparseable text indefinitely.
                RaisePropertyChanged(nameof(ImageDateDisplayText));
            }
        }

        public int? SelectedYear
        {
            get
            {
                // Reads the year of the current date and returns null when there is no date.
                var dt = ImageDateField;
                return dt?.Year;
            }
            set
            {
                // Null is ignored. A year switches to year-only precision first, so the date
                // setter stores January 1 of that year.
                if (value.HasValue)
                {
                    ImageDatePrecision = DatePrecision.YearOnly;
                    ImageDateField = new DateTime(value.Value, 1, 1, 0, 0, 0);
                    RaisePropertyChanged(nameof(SelectedYear));
                }
            }
        }

        #endregion

        /// <summary>
        /// Only stores the injected services; the fields and images are loaded later by Prepare and
        /// Initialize.
        /// </summary>
        public PhotoViewerInfoTabViewModel(IKeywordService keywordService, ILocationApi locationApi, IDialogService dialogService,
            INordetiaImageService nordetiaImageService, ILicenseManagerService licenseManagerService, IPlatformServices platformServices)
        {
            this.keywordService = keywordService;
            this.locationApi = locationApi;
            this.dialogService = dialogService;
            this.nordetiaImageService = nordetiaImageService;
            this.licenseManagerService = licenseManagerService;
            this.platformServices = platformServices;
        }

        public override async Task Initialize()
        {
            if (!IsInitialized)
            {
                // The flag is set before the first await so a second call made while this one is
                // awaiting returns at once.
                IsInitialized = true;
                await base.Initialize();

                // Loads the full list first so the fields below, and multi mode later, see every
                // image; the active image is re-pointed to the freshly loaded instance with the
                // same Id.
                await EnsureAllImagesLoadedAsync();

                // With no active image there is nothing to show, so the view closes itself and no
                // fields are loaded.
                if (ActiveImage == null)
                {
                    await NavigationService.Close(this);
                    return;
                }

                // Initialize stuff.
                var existingAddress = ActiveImage.BuildAddress();

                // Coordinates plus address give a pinned map. Address alone gives an address-only
                // map. With neither, LocationInfo keeps its current value, which UpdateParameter
                // resets to null.
                if (ActiveImage.GpsLatLocation.HasValue && ActiveImage.GpsLonLocation.HasValue)
                {
                    LocationInfo = MapDisplayComponents.FromImageAddressAndCoordinates(
                        ActiveImage.GpsLatLocation.Value, ActiveImage.GpsLonLocation.Value, existingAddress);
                    IsConnectedToInternet = true;
                }
                else if (existingAddress != null)
                {
                    LocationInfo = MapDisplayComponents.FromImageAddress(existingAddress);
                }

                // Each Update call also resets its baseline, so nothing loaded here counts as an
                // edit. Keywords come last because they are awaited, and the date prompt runs only
                // after the date field reflects the active image.
                UpdateLocationDetailFields();
                UpdateLocationTitleField();
                UpdateImageTitleField();
                UpdateImageDescriptionField();
                UpdateImageAuthorField();
                UpdateImageCopyrightField();
                UpdateImageDateField();
                await UpdateKeywordsField();
                CheckForDateDiscrepancyPrompt();
            }
        }

        /// <summary>
        /// Replaces the whole working list with the images passed in; Initialize may extend it
        /// later.
        /// </summary>
        public override void Prepare(PhotoViewerInfoTabViewModelParams parameters)
        {
            images.Clear();
            images.AddRange(parameters.Images);
            // The EditAllMode setter starts a field refresh at once, so that refresh reads
            // BatchTaggingMode and Parent as they were before the next two assignments.
            EditAllMode = parameters.EditAllMode;
            BatchTaggingMode = parameters.BatchTaggingMode;
            Parent = parameters.Parent;

            base.Prepare();
        }

        /// <summary>
        /// Runs for every property change notification raised by this view model, before MvvmCross
        /// passes it on.
        /// </summary>
        protected override MvxInpcInterceptionResult InterceptRaisePropertyChanged(PropertyChangedEventArgs changedArgs)
        {
            var pName = changedArgs.PropertyName;

            if (pName.Equals(nameof(KeywordSearchField)))
            {
                // This task can take a while, so we run it on the main thread to ensure the refresh works.
                InvokeOnMainThread(async () => await UpdateFilteredKeywords());
            }
            // Any change of location search text hides the suggestions popup, because those
            // suggestions belong to the previous text.
            if (pName.Equals(nameof(LocationSearchField)))
            {
                DisplaySuggestedLocationPopup = false;
            }
            return base.InterceptRaisePropertyChanged(changedArgs);
        }

        /// <summary>
        /// Call this when the viewer moves to another image. Edits to the old image are saved
        /// first, while its baselines are still current.
        /// </summary>
        public void UpdateParameter(NordetiaImage nordetiaImage)
        {
            if (ActiveImage != null)
            {
                SaveAllMetadata();
            }

            // Null signals that no image should be active.
            if (nordetiaImage == null)
            {
                ActiveImage = null;
            }
            else
            {
                // An image already in the list is replaced at its index by the new instance;
                // otherwise it is appended, so multi mode also includes it.
                int idx = images.FindIndex(t => t.Id == nordetiaImage.Id);

                // The image was included in images
                if (idx >= 0)
                    images[idx] = nordetiaImage;
                else
                    images.Add(nordetiaImage);

                ActiveImage = nordetiaImage;
            }

            // The keyword view and location display are reset. IsInitialized is cleared so the
            // next Initialize loads the new image, and SaveAllMetadata does nothing until then.
            ClearAssociatedKeywordsView();
            LocationSearchField = string.Empty;
            LocationInfo = null;

            IsInitialized = false;
        }

        /// <summary>
        /// Only the active image is reported, even in multi mode, where the Save methods change
        /// every affected image.
        /// </summary>
        public void NotifyPresenters(MetadataSections sections)
        {
            Parent.NotifyMetadataChanged(ActiveImage, sections);
        }

        #region Statics

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
            // Saves before tearing down, since pending field edits exist only in this view model.
            // The handlers are then detached and the views disposed so later entity changes do not
            // reach this instance.
            SaveAllMetadata();

            ClearAllKeywordsView();
            ClearAssociatedKeywordsView();
        }

        /// <summary>
        /// Used externally, puts view into EditAllMode without saving
        /// </summary>
        public async void SetEditAllMode()
        {
            // Loading first lets the refresh below see the whole set of images. The field is set
            // rather than the property, whose setter would start a second refresh alongside it.
            await EnsureAllImagesLoadedAsync();
            editAllMode = true;
            await UpdateFieldsAndLabels();
        }

        /// <summary>
        /// Used externally, puts view into EditSingleMode without saving
        /// </summary>
        public async void SetEditSingleMode()
        {
            // Unlike SetEditAllMode, nothing is loaded; the fields simply switch back to the
            // active image's values.
            editAllMode = false;
            await UpdateFieldsAndLabels();
        }

        private async Task EnsureAllImagesLoadedAsync()
        {
            // Batch mode keeps the caller's list. Without a parent there is nothing to load from.
            if (BatchTaggingMode || Parent == null) return;
            int expected = Parent.ImagesCount;
            // Nothing to do for a single image, or when enough images are already present. For
            // example, a parent count of 10 with 1 image loaded triggers a load, and 10 of 10 does
            // not.
            if (expected <= 1 || images.Count >= expected) return;

            var loaded = await Parent.LoadAllNordetiaImagesAsync();
            // A null or empty result leaves the current list untouched, so a failed load never
            // empties it.
            if (loaded == null || loaded.Count == 0) return;

            // Preserve the currently-focused photo so EditAllMode doesn't drop focus.
            long? activeId = ActiveImage?.Id;

            images.Clear();
            images.AddRange(loaded);

            if (activeId.HasValue)
            {
                // If the loaded list lacks the active Id, the old instance stays active even
                // though it is no longer in the list.
                ActiveImage = images.FirstOrDefault(i => i.Id == activeId.Value) ?? ActiveImage;
            }
        }

        /// <summary>
        /// Re-reads all field values for the current mode and raises every label that depends on
        /// EditAllMode or BatchTaggingMode; the keywords are rebuilt last.
        /// </summary>
        private async Task UpdateFieldsAndLabels()
        {
            await this.RaisePropertyChanged(nameof(DateTimeFormatString));
            UpdateImageTitleField();
            UpdateImageDescriptionField();
            UpdateImageAuthorField();
            UpdateImageCopyrightField();
            UpdateImageDateField();
            // The location title is loaded before UpdateLocationSearchField refreshes the detail
            // fields and map, so the shared search text already matches the new title.
            UpdateLocationTitleField();
            UpdateLocationSearchField();
            await this.RaisePropertyChanged(nameof(EditAllMode));
            await this.RaisePropertyChanged(nameof(DateTimeLabelText));
            await this.RaisePropertyChanged(nameof(ShowTimePicker));
            await this.RaisePropertyChanged(nameof(AssociatedKeywordLabelText));
            await this.RaisePropertyChanged(nameof(LocationWatermarkText));
            await this.RaisePropertyChanged(nameof(LocationEmptyMapText));
            await this.RaisePropertyChanged(nameof(DisplayAssociatedLocation));
            await this.RaisePropertyChanged(nameof(LocationInfo));
            await UpdateKeywordsField();
        }

        public void SaveAllMetadata()
        {
            // Without loaded fields the baselines do not describe the current image, so nothing is
            // saved.
            if (!IsInitialized) return;

            // The date save is posted to the synchronization context and skipped entirely when
            // there is no context. The other Save calls start at once and each returns early when
            // its field equals its baseline.
            SynchronizationContext.Current?.Post(async o => await SaveImageDate(), null);
            SaveImageDescription();
            SaveImageTitle();
            SaveImageAuthor();
            SaveImageCopyright();
            SaveLocationTitle();
        }
        #endregion

        #region Keywords

        private async Task UpdateKeywordsField()
        {
            // The full keyword list is built unfiltered once and reused; only the filter path and
            // teardown replace it.
            if (allKeywordsView == null)
            {
                InitializeAllKeywordsView(null);
            }

            // The associated view is rebuilt on every call from the keywords effective for the
            // current mode.
            associatedKeywordsView = new EntityCollectionView<TrackedNordetiaImageKeyword>(GetEffectiveKeywords());
            associatedKeywordsView.SortDescriptions.Add(new SortDescription(nameof(TrackedNordetiaImageKeyword.KeywordText), ListSortDirection.Ascending));

            associatedKeywordsView.CollectionChanged += AssociatedKeywordsView_CollectionChanged;

            // AllKeywords is emptied here and refilled only by ToggleKeywordViewAction, the filter
            // path or the all-keywords handler; AssociatedKeywords is refilled just below.
            AllKeywords.Clear();
            AssociatedKeywords.Clear();

            await PopulateAssociatedKeywords();
            await PopulateAllKeywordStrings();
        }

        /// <summary>
        /// Gets the keywords of *active* image. If EditAll mode is enabled the intersection of keywords across all imaages is returned
        /// </summary>
        /// <returns></returns>
        public ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> GetEffectiveKeywords()
        {
            // Returns the image-keyword rows to show, keyed by row Id. In single mode with no
            // active image the result is empty.
            var effectiveKeywords = new Dictionary<long, TrackedNordetiaImageKeyword>();

            if (BatchTaggingMode || EditAllMode)
            {
                var affectedImages = AffectedImages;
                var affectedImageIds = AffectedImageIds;
                // First throws if there are no affected images, so multi mode needs a non-empty
                // images list.
                var anyImage = affectedImages.First();

                // Builds one list of keyword ids per affected image from the shared provider data;
                // Intersect reduces them to the ids every image carries.
                var commonIds = AffectedImages.Select(i => NordetiaDataProvider.ImageKeywords
                        .Where(ik => ik.Value.NordetiaImageId == i.Id)
                        .Select(ik => ik.Value.KeywordId).ToList())
                    .Intersect().ToList();

                // Keeps the first image's rows for those ids, and DistinctBy drops duplicate rows
                // for one keyword. Example: keywords {1,2,3} and {2,3,4} give the first image's
                // rows for 2 and 3.
                effectiveKeywords = Enumerable.DistinctBy(NordetiaDataProvider.ImageKeywords
                    .Where(ik => ik.Value.NordetiaImageId == anyImage.Id && commonIds.Contains(ik.Value.KeywordId))
                    .Select(ik => ik.Value), i => i.KeywordId).ToDictionary(k => k.Id);
            }
            else if (ActiveImage != null)
                effectiveKeywords = NordetiaDataProvider.ImageKeywords
                    .Where(ik => ik.Value.NordetiaImageId == ActiveImage.Id).Select(ik => ik.Value).ToDictionary(k => k.Id);

            // Wrapped in the observable type that EntityCollectionView accepts.
            return new ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword>(effectiveKeywords);
        }

        private Task PopulateAllKeywordStrings()
        {

            // Populate AllKeywordStrings. This is the simple string for autocomplete.
            InvokeOnMainThread(() => AllKeywordStrings.Clear());
            // Each clear and add is queued to the main thread separately, in order. The returned
            // task is complete before the queued work has necessarily run.
            foreach (var keyword in allKeywordsView)
            {
                // if allKeywordsView ever has an asynchronous change, this may break, whatever
                InvokeOnMainThread(() => AllKeywordStrings.Add(keyword.Text));
            }

            // Returns a completed task so callers can await it like the other Populate methods.
            return Task.CompletedTask;
        }


        private async void AllKeywordsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AllKeywordsView_CollectionChanged");
                logger.Debug("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                logger.Debug("NumViewModels: {0}", AllKeywords.Count);
            } 

            try
            {
                // Add and Remove patch AllKeywords and AllKeywordStrings in place at the reported
                // indexes; any doubt about those indexes falls back to a full rebuild.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // A missing item list or an unknown index gives no place to insert, so the
                        // list is rebuilt instead; the pending filter is cancelled so it does not
                        // race the rebuild.
                        if (e.NewItems == null || e.NewStartingIndex < 0)
                        {
                            CancelFilterAllKeywords();
                            await PopulateAllKeywords();
                            break;
                        }

                        // We need to initialize ourselves first with an existing DbContextScope because GetOrCreateKeywordViewModel() hits the DB.
                        using (DbContextScopeFactory.CreateReadOnly())
                        {
                            // The items are handled one at a time because each view model lookup
                            // awaits the keyword service.
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                var keyword = (TrackedKeyword)e.NewItems[i];
                                var keywordViewModel = await GetOrCreateKeywordViewModel(keyword);

                                // If the collection was previously empty, and still has items in it, then this event is completely out of whack. Repopulate everything.
                                if (!AllKeywords.Any() && allKeywordsView.Count > 0)
                                {
                                    CancelFilterAllKeywords();
                                    await PopulateAllKeywords();
                                    await PopulateAllKeywordStrings();
                                    break;
                                }

                                // Items in one event are contiguous. For example, NewStartingIndex
                                // 5 puts the second new item at 6; an index beyond either list's
                                // count means the lists are out of step, so everything is rebuilt.
                                var insertAt = i + e.NewStartingIndex;
                                if (insertAt < 0 || insertAt > AllKeywords.Count || insertAt > AllKeywordStrings.Count)
                                {
                                    CancelFilterAllKeywords();
                                    await PopulateAllKeywords();
                                    break;
                                }

                                // Inserting into both lists at one index keeps the autocomplete
                                // strings aligned with the view models.
                                AllKeywords.Insert(insertAt, keywordViewModel);
                                AllKeywordStrings.Insert(insertAt, keyword.Text);
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Same guard as for Add: without positions, the lists are rebuilt instead.
                        if (e.OldItems == null || e.OldStartingIndex < 0)
                        {
                            CancelFilterAllKeywords();
                            await PopulateAllKeywords();
                            break;
                        }
                        // Every removed index must exist in both lists. For example,
                        // OldStartingIndex 3 with 2 removed items needs at least 5 entries in
                        // each.
                        int removeCount = e.OldItems.Count;
                        if (e.OldStartingIndex + removeCount > AllKeywords.Count
                            || e.OldStartingIndex + removeCount > AllKeywordStrings.Count)
                        {
                            CancelFilterAllKeywords();
                            await PopulateAllKeywords();
                            break;
                        }
                        for (int i = 0; i < removeCount; i++)
                        {
                            // If the collection was previously empty, and still has items in it, then this event is completely out of whack. Repopulate everything.
                            if (!AllKeywords.Any() && allKeywordsView.Count > 0)
                            {
                                CancelFilterAllKeywords();
                                await PopulateAllKeywords();
                                break;
                            }
                            // Removing repeatedly at the starting index works because each
                            // RemoveAt shifts the next doomed item down into that slot.
                            AllKeywords.RemoveAt(e.OldStartingIndex);
                            AllKeywordStrings.RemoveAt(e.OldStartingIndex);
                        }
                        break;

                    // Replace events are ignored; both lists keep their current entries.
                    case NotifyCollectionChangedAction.Replace:
                        break;
                    // Reset and Move rebuild the full list, its strings and the associated list.
                    default:
                        await PopulateAllKeywords();
                        await PopulateAllKeywordStrings();
                        await PopulateAssociatedKeywords();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and AllKeywords is rebuilt; the strings list is left as it
                // was.
                logger.Warn(ex, "AllKeywordsView_CollectionChanged Received bad arguments! View will be repopulated");
                await PopulateAllKeywords();
            }
        }

        private PhotoViewerKeywordViewModel GetOrCreateKeywordViewModel(Keyword keyword, bool? selected = null)
        {
            // Reuses an existing view model from AllKeywords, then AssociatedKeywords, so one
            // keyword shares one selection state across both lists; a new one is created only when
            // neither has it.
            var keywordViewModel = AllKeywords.Where(vm => vm.Keyword != null && vm.Keyword.Id == keyword.Id).FirstOrDefault() as PhotoViewerKeywordViewModel
                ?? AssociatedKeywords.Where(vm => vm.Keyword.Id == keyword.Id).FirstOrDefault() as PhotoViewerKeywordViewModel
                ?? new PhotoViewerKeywordViewModel(keyword, this);

            // Synchronize state if necessary (updating the state will cause a property change).
            if (selected.HasValue && keywordViewModel.Selected != selected)
                keywordViewModel.Selected = (bool)selected;

            return keywordViewModel;
        }

        /// <summary>
        /// Looks the keyword up by id through the service, then reuses or creates its view model.
        /// </summary>
        private async Task<PhotoViewerKeywordViewModel> GetOrCreateKeywordViewModel(TrackedKeyword trackedKeyword, bool? selected = null)
        {
            var keyword = await keywordService.FindAsync(trackedKeyword.Id);
            return GetOrCreateKeywordViewModel(keyword, selected);
        }

        /// <summary>
        /// Same as above, keyed by the keyword id of an image-keyword row.
        /// </summary>
        private async Task<PhotoViewerKeywordViewModel> GetOrCreateKeywordViewModel(TrackedNordetiaImageKeyword trackedNordetiaImageKeyword, bool? selected = null)
        {
            var keyword = await keywordService.FindAsync(trackedNordetiaImageKeyword.KeywordId);
            return GetOrCreateKeywordViewModel(keyword, selected);
        }


        private async Task PopulateAllKeywords()
        {
            // The clear is queued to the main thread first, so the adds queued below land in an
            // empty list.
            InvokeOnMainThread(() => AllKeywords.Clear());

            // A read-only context scope wraps the loop because each lookup reads from the
            // database.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var trackedKeyword in allKeywordsView)
                {
                    var keywordViewModel = await GetOrCreateKeywordViewModel(trackedKeyword);
                    InvokeOnMainThread(() => AllKeywords.Add(keywordViewModel));
                }
            }
        }

        /// <summary>
        /// The list is cleared directly, not through the main-thread queue, and each added view
        /// model is marked Selected.
        /// </summary>
        private async Task PopulateAssociatedKeywords()
        {
            AssociatedKeywords.Clear();
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var imageKeyword in associatedKeywordsView)
                {
                    AssociatedKeywords.Add(await GetOrCreateKeywordViewModel(imageKeyword, true));
                }
            }
            // This seems to trigger from PropertyChanged, so our list isn't being uppdated?
            InvokeOnMainThread(() =>
            {
                RaisePropertyChanged(nameof(DisplayEmptyAssociatedKeywords));
                RaisePropertyChanged(nameof(DisplayAssociatedKeywords));
            });
        }

        private async void ToggleKeywordViewAction()
        {
            // Flipping also raises both associated-keyword display flags through the setter.
            DisplayAllKeywords = !DisplayAllKeywords;

            // The one case where we *don't* want to populate the Keywords: if AllKeywords is zero we should show keywords.
            if (DisplayAllKeywords || !AllKeywords.Any()) await PopulateAllKeywords();
        }

        /// <summary>
        /// Debounces keystroke-driven filtering. For example, three keys typed 200 ms apart cancel
        /// the first two runs, so only one filter runs, 750 ms after the last key.
        /// </summary>
        private Task UpdateFilteredKeywords()
        {
            // This could be called a LOT (because of user keyboard input.). Because it fires off a new thread and searches,
            // and because those take a long time & the results are thrown away, we reset keystrokes via an (approximate) cancellation token source.
            CancelFilterAllKeywords();

            // The new source is stored before the task starts, so the next keystroke can cancel it
            // through CancelFilterAllKeywords.
            var cancellationTokenSource = new CancellationTokenSource();
            filterAllKeywordsCancellationTokenSource = cancellationTokenSource;
            Task.Run(async () =>
            {
                // We use an approximate cancellation token.
                await Task.Delay(750);

                // The flag is checked only after the delay; a cancel after this point does not
                // stop the filter.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    InvokeOnMainThread(async () => await UpdateFilteredKeywordInternal());
                }

                cancellationTokenSource = null;

            }, filterAllKeywordsCancellationTokenSource.Token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the view with one filtered by the current search text and rebuilds the visible
        /// list from it.
        /// </summary>
        private async Task UpdateFilteredKeywordInternal()
        {
            // You must initialize a context, otherwise all the entities will be duplicated.
            ClearAllKeywordsView();
            InitializeAllKeywordsView(KeywordSearchField);
            await PopulateAllKeywords();
        }

        private void InitializeAllKeywordsView(string filter)
        {
            // Null or empty text gives an unfiltered view. Otherwise the trimmed text is matched
            // as a case-insensitive substring, so " dog " matches a keyword containing "Dog".
            if (string.IsNullOrEmpty(filter))
            {
                allKeywordsView = new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords, k => true);
            }
            else
            {
                allKeywordsView = new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords,
                    k => k.Text.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Sorting by text keeps the view order that AllKeywords and AllKeywordStrings mirror
            // index for index.
            allKeywordsView.SortDescriptions.Add(new SortDescription(nameof(TrackedKeyword.Text), ListSortDirection.Ascending));
            // The handler must be detached again through ClearAllKeywordsView before the view is
            // dropped.
            allKeywordsView.CollectionChanged += AllKeywordsView_CollectionChanged;
        }

        // Change code here to update ViewModels lists when the underlying collection is updated
        private async void AssociatedKeywordsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AssociatedKeywordsView_CollectionChanged");
                logger.Debug("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                logger.Debug("NumViewModels: {0}", AllKeywords.Count);
            } 

            try
            {
                // Mirrors the associated view into AssociatedKeywords: Add inserts at the reported
                // positions, Remove deletes from the starting index, and other actions rebuild.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Each new row becomes a selected view model at NewStartingIndex + i.
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            var trackedImageKeyword = (TrackedNordetiaImageKeyword)e.NewItems[i];

                            // We need to initialize ourselves first with an existing DbContextScope because GetOrCreateKeywordViewModel() hits the DB.
                            using (DbContextScopeFactory.CreateReadOnly())
                            {
                                var keywordViewModel = await GetOrCreateKeywordViewModel(trackedImageKeyword, true);
                                AssociatedKeywords.Insert(i + e.NewStartingIndex, keywordViewModel);
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Runs once per removed item but always removes at OldStartingIndex, since
                        // each removal shifts the next one into that slot.
                        for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; i++)
                        {
                            var keywordToRemove = AssociatedKeywords[e.OldStartingIndex];
                            // Deselecting first also updates the same view model wherever
                            // AllKeywords shows it.
                            keywordToRemove.Selected = false;
                            AssociatedKeywords.RemoveAt(e.OldStartingIndex);
                        }
                        break;

                    case NotifyCollectionChangedAction.Replace:
                        break;
                    // Reset and Move rebuild both lists.
                    default:
                        await PopulateAllKeywords();
                        await PopulateAssociatedKeywords();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure rebuilds both lists from their views.
                logger.Error(ex, "AssociatedKeywordsView_CollectionChanged Received bad arguments! View will be repopulated");
                await PopulateAllKeywords();
                await PopulateAssociatedKeywords();
            }

            // Raised on every path, because the count of associated keywords may have changed.
            InvokeOnMainThread(() =>
            {
                RaisePropertyChanged(nameof(DisplayEmptyAssociatedKeywords));
                RaisePropertyChanged(nameof(DisplayAssociatedKeywords));
            });
        }

        private void ClearAllKeywordsView()
        {
            if (allKeywordsView != null)
            {
                // The handler is detached before Dispose so the disposed view cannot call back
                // into this instance.
                allKeywordsView.CollectionChanged -= AllKeywordsView_CollectionChanged;
                allKeywordsView.Dispose();
                allKeywordsView = null;
            }
        }

        /// <summary>
        /// Fired off when a keyword that is a element of the AllKeywords is clicked.
        /// </summary>
        /// <param name="keywordViewModel">The keyword.</param>
        internal async Task UnfilteredKeywordToggleSelection(PhotoViewerKeywordViewModel keywordViewModel)
        {
            // Clicking flips the association for the affected images; the view model's Selected
            // flag is updated after the command and refresh finish.
            if (keywordViewModel.Selected)
            {
                await DisassociateKeyword(keywordViewModel.Keyword);
                keywordViewModel.Selected = false;
            } else
            {
                await AssociateKeyword(keywordViewModel.Keyword.Text);
                keywordViewModel.Selected = true;
            }
        }

        /// <summary>
        /// Fired off when someone presses enter when filtering Keywords
        /// </summary>
        private async Task KeywordFilterEnterPressed()
        {
            // Whitespace-only text trims to an empty string, so no keyword is created, but the
            // keywords still refresh and the search box is cleared.
            var processedSearchField = string.IsNullOrEmpty(KeywordSearchField) ? null : KeywordSearchField.Trim();

            if (processedSearchField != null)
            {
                await AssociateKeyword(processedSearchField);
                // Clearing the search box starts the debounced filter again, which restores the
                // unfiltered list.
                KeywordSearchField = "";
            }
        }


        private void ClearAssociatedKeywordsView()
        {
            if (associatedKeywordsView != null)
            {
                associatedKeywordsView.CollectionChanged -= AssociatedKeywordsView_CollectionChanged;
                associatedKeywordsView.Dispose();
                associatedKeywordsView = null;
            }
        }

        /// <summary>
        /// Cancels any pending debounced filter and forgets its source; calling it with nothing
        /// pending is harmless.
        /// </summary>
        private void CancelFilterAllKeywords()
        {
            filterAllKeywordsCancellationTokenSource?.Cancel();
            filterAllKeywordsCancellationTokenSource = null;
        }

        /// <summary>
        /// Checks to see if Keyword is already associated, or if it needs to be created, then it associates it.
        /// </summary>
        /// <param name="tag"></param>
        private async Task AssociateKeyword(string tag)
        {
            // Keywords are compared case-insensitively with the displayed associated list only. In
            // multi mode a keyword that some but not all images carry is absent from that list, so
            // the command still runs for every image.
            string processedTag = tag?.Trim();

            // Add keyword to observable collection if not empty and not already there.
            if (processedTag != null && processedTag.Length >= 1 &&
                !AssociatedKeywords.Any(vm => vm.Keyword.Text.ToLower().Equals(processedTag.ToLower())))
            {
                await CommandManager.Execute(new AssociateKeywordToImageCommand(processedTag, AffectedImageIds));
            }

            // The refresh runs even when nothing was associated, which also rebuilds the views
            // after the command.
            await UpdateKeywordsField();
        }

        private async Task DisassociateKeyword(Keyword keyword)
        {
            // A null keyword skips the command, but the keyword lists are still rebuilt.
            if (keyword != null)
            {
                await CommandManager.Execute(new DisassociateKeywordFromImageCommand(keyword.Id, AffectedImageIds));
            }

            await UpdateKeywordsField();
        }

        /// <summary>
        /// Triggered by the PhotoViewerKeywordViewModel fird when clicked (i.e. !Selected && clicked)
        /// </summary>
        /// <param name="viewModel"></param>
        internal async Task DisassociateKeywordTriggered(PhotoViewerKeywordViewModel viewModel)
        {
            // Forwards to DisassociateKeyword, which removes the keyword from every affected image
            // and refreshes the lists.
            await DisassociateKeyword(viewModel.Keyword);
        }

        #endregion

        #region Location
        /// <summary>
        /// Update the address and GPS fields on the panel from the current selected image
        /// </summary>
        private void UpdateLocationDetailFields()
        {
            NordetiaImage reference = null;

            // In multi mode the first image is used only when at least one image has GPS and all
            // images agree; otherwise the panel is blank.
            if (EditAllMode || BatchTaggingMode)
            {
                if (!NoLocationsAreSet() && !LocationsVary())
                {
                    reference = images.FirstOrDefault();
                }
            }
            else
            {
                reference = ActiveImage;
            }

            if (reference != null)
            {
                LocationCityField = reference.AddressCity;
                LocationRegionField = reference.AddressRegion;
                LocationCountryField = reference.AddressCountry;
                LocationAddressLineField = reference.AddressLine;
                // Six optional decimals in invariant culture: 12.3456789 becomes "12.345679" and
                // 5.0 becomes "5".
                GpsLatitudeField = reference.GpsLatLocation?.ToString("0.######", CultureInfo.InvariantCulture);
                GpsLongitudeField = reference.GpsLonLocation?.ToString("0.######", CultureInfo.InvariantCulture);
            }
            else
            {
                LocationCityField = string.Empty;
                LocationRegionField = string.Empty;
                LocationCountryField = string.Empty;
                LocationAddressLineField = string.Empty;
                GpsLatitudeField = string.Empty;
                GpsLongitudeField = string.Empty;
            }
        }

        /// <summary>
        /// Parse an address from the clipboard text and assign it to the affected images.
        /// </summary>
        private async Task PasteAddressFromClipboard()
        {
            try
            {
                // Whitespace-only clipboard text returns silently; an unusable line shows an alert
                // instead.
                var raw = platformServices.GetClipboardText();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return;
                }

                // Picks the single line most likely to be an address out of multi-line clipboard
                // text.
                var trimmed = SelectAddressLikeClipboardLine(raw);
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    dialogService.AlertDialog("Clipboard text does not look like an address.");
                    return;
                }

                // Commas split the line into trimmed non-empty parts; the first part is always the
                // address line.
                var parts = trimmed
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList();

                if (parts.Count == 0)
                {
                    return;
                }

                string addressLine = parts[0];
                string city = null;
                string region = null;
                string country = null;

                if (parts.Count == 1)
                {
                    // Single-part clipboard content should be treated as address line.
                    addressLine = parts[0];
                }
                else if (parts.Count == 2)
                {
                    // Two-part clipboard lines are almost always [Address Line, City].
                    addressLine = parts[0];
                    city = parts[1];
                }
                else
                {
                    // For three or more parts, the last tokens are checked for region and country,
                    // and whatever remains becomes the city. Example: "L, C, XX 12345, USA" gives
                    // country "United States" from the last token, region XX from the next, and
                    // city C.
                    var trailingTokens = parts.Skip(1).ToList();

                    if (trailingTokens.Count > 0)
                    {
                        // First look at the last token: a region (with any inferred country) or a
                        // country name.
                        var last = trailingTokens[trailingTokens.Count - 1];

                        if (TryParseRegionToken(last, out var parsedRegion, out var inferredCountry))
                        {
                            region = parsedRegion;
                            // Country is still null at this point, so any country inferred from a
                            // postal pattern is taken.
                            if (string.IsNullOrWhiteSpace(country) && !string.IsNullOrWhiteSpace(inferredCountry))
                            {
                                country = inferredCountry;
                            }

                            trailingTokens.RemoveAt(trailingTokens.Count - 1);
                        }
                        else if (LooksLikeCountryToken(last))
                        {
                            country = NormalizeCountryToken(last);
                            trailingTokens.RemoveAt(trailingTokens.Count - 1);
                        }
                    }

                    // Second look, for a region sitting before a country token that has just been
                    // removed.
                    if (trailingTokens.Count > 0 && string.IsNullOrWhiteSpace(region))
                    {
                        var last = trailingTokens[trailingTokens.Count - 1];
                        if (TryParseRegionToken(last, out var parsedRegion, out var inferredCountry))
                        {
                            region = parsedRegion;
                            if (string.IsNullOrWhiteSpace(country) && !string.IsNullOrWhiteSpace(inferredCountry))
                            {
                                country = inferredCountry;
                            }
                            trailingTokens.RemoveAt(trailingTokens.Count - 1);
                        }
                    }

                    // Third look, for a country when the region was found first. Tokens left after
                    // the three looks are joined with ", " as the city.
                    if (trailingTokens.Count > 0 && string.IsNullOrWhiteSpace(country))
                    {
                        var last = trailingTokens[trailingTokens.Count - 1];
                        if (LooksLikeCountryToken(last))
                        {
                            country = NormalizeCountryToken(last);
                            trailingTokens.RemoveAt(trailingTokens.Count - 1);
                        }
                    }

                    city = trailingTokens.Count > 0 ? string.Join(", ", trailingTokens) : null;
                }

                // Last-resort guard against malformed clipboard payloads (for example
                // strings containing citation shortcodes or URLs). If this doesn't look
                // like a plausible location, bail out without mutating any fields.
                if (!IsPlausibleAddressParts(city, country))
                {
                    // City and country must both be present. A two-part paste never sets a
                    // country, so it always ends here and nothing is changed.
                    logger.Warn($"PasteAddressFromClipboard rejected input. Parsed city='{city}', country='{country}'");
                    dialogService.AlertDialog("Clipboard address must include a valid city and country.");
                    return;
                }

                // Null parts become empty fields. The location title is cleared because it no
                // longer describes the pasted address.
                LocationAddressLineField = addressLine ?? string.Empty;
                LocationCityField = city ?? string.Empty;
                LocationRegionField = region ?? string.Empty;
                LocationCountryField = country ?? string.Empty;
                LocationTitleField = string.Empty;
                LocationSearchField = string.Empty;
                // Raised again so the view refreshes even when the search text was already empty.
                await this.RaisePropertyChanged(nameof(LocationSearchField));

                GpsLatitudeField = string.Empty;
                GpsLongitudeField = string.Empty;

                // Pasted addresses carry no coordinates, so each affected image's GPS is cleared
                // before the command runs.
                foreach (var image in AffectedImages)
                {
                    image.GpsLatLocation = null;
                    image.GpsLonLocation = null;
                }

                // The maps command's availability depends on the fields just changed; the field is
                // null until the command has first been used.
                openInGoogleMapsCommand?.RaiseCanExecuteChanged();
                // Associates the parsed address with null coordinates for all affected images,
                // then clears their location titles through a second command.
                var cmd = new AssociateLocationToImageCommand(AffectedImageIds, null, null, country, region, city, addressLine);
                await CommandManager.Execute(cmd);

                await CommandManager.Execute(
                    new ChangeLocationTitleCommand(string.Empty, AffectedImageIds));
                locationTitleFieldBaseline = string.Empty;

                // The in-memory images receive the same values as the commands, including the
                // empty title.
                foreach (var image in AffectedImages)
                {
                    image.GpsLatLocation = null;
                    image.GpsLonLocation = null;
                    image.AddressCountry = country;
                    image.AddressRegion = region;
                    image.AddressCity = city;
                    image.AddressLine = addressLine;
                    image.LocationTitle = string.Empty;
                }

                // Each image is also written through the image service inside one context scope,
                // saved once at the end.
                using (var dbContext = DbContextScopeFactory.Create())
                {
                    foreach (var image in AffectedImages)
                    {
                        await nordetiaImageService.UpdateAsync(image, false);
                    }

                    await dbContext.SaveChangesAsync();
                }

                // The map shows the active image's new address without a pin.
                if (ActiveImage != null)
                {
                    var address = ActiveImage.BuildAddress();
                    LocationInfo = MapDisplayComponents.FromImageAddress(address);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; fields already assigned before the error keep their
                // new values.
                logger.Error(ex, "Error parsing address from clipboard");
            }
        }

        private static bool TryParseRegionToken(string token, out string region, out string inferredCountry)
        {
            region = null;
            inferredCountry = null;

            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            var trimmed = token.Trim();

            // Canada: "AB T2A 0K9" (postal code optional)
            var canadaMatch = Regex.Match(trimmed, @"^(?<region>[A-Za-z]{2})\s+(?<postal>[A-Za-z]\d[A-Za-z]\s?\d[A-Za-z]\d)$");
            // The Canadian pattern is tried before the US one so a letter-digit postal code is not
            // read as a plain region.
            if (canadaMatch.Success)
            {
                region = canadaMatch.Groups["region"].Value.ToUpperInvariant();
                inferredCountry = "Canada";
                return true;
            }

            // United States: "UT 84094" or "UT 84094-1234"
            var usMatch = Regex.Match(trimmed, @"^(?<region>[A-Za-z]{2})\s+\d{5}(?:-\d{4})?$");
            // Only a two-letter code followed by five digits, with an optional four-digit suffix,
            // matches here.
            if (usMatch.Success)
            {
                region = usMatch.Groups["region"].Value.ToUpperInvariant();
                inferredCountry = "United States";
                return true;
            }

            // Two-letter state/province code only
            if (Regex.IsMatch(trimmed, @"^[A-Za-z]{2}$"))
            {
                // A bare two-letter code gives a region without inferring any country.
                region = trimmed.ToUpperInvariant();
                return true;
            }

            // Canadian province/territory names without postal code (e.g., "Quebec")
            var canadaProvinceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Alberta",
                "British Columbia",
                "Manitoba",
                "New Brunswick",
                "Newfoundland and Labrador",
                "Nova Scotia",
                "Ontario",
                "Prince Edward Island",
                "Quebec",
                "Saskatchewan",
                "Northwest Territories",
                "Nunavut",
                "Yukon"
            };

            // The match ignores case, but the region keeps the casing of the input.
            if (canadaProvinceNames.Contains(trimmed))
            {
                region = trimmed;
                inferredCountry = "Canada";
                return true;
            }

            return false;
        }

        private static bool LooksLikeCountryToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            var trimmed = token.Trim();
            // Any digit rules out a country, so postal codes and street numbers are rejected here.
            if (trimmed.Any(char.IsDigit))
            {
                return false;
            }

            // Avoid treating "AB T2A 0K9" style region+postal as a country.
            if (TryParseRegionToken(trimmed, out _, out _))
            {
                return false;
            }

            // Any other non-empty, digit-free text that is not a region counts as a country.
            return true;
        }

        private static string NormalizeCountryToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return token;
            }

            var trimmed = token.Trim();

            // Common abbreviations are mapped to full names, ignoring case.
            if (string.Equals(trimmed, "USA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "US", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "U.S.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "U.S.A.", StringComparison.OrdinalIgnoreCase))
            {
                return "United States";
            }

            if (string.Equals(trimmed, "UK", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "U.K.", StringComparison.OrdinalIgnoreCase))
            {
                return "United Kingdom";
            }

            // Other names are returned trimmed but otherwise as given.
            return trimmed;
        }

        private static string SelectAddressLikeClipboardLine(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // CRLF and lone CR are turned into LF before splitting, so any line-ending style
            // yields the same list of trimmed lines.
            var lines = raw
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            if (lines.Count == 0)
            {
                return string.Empty;
            }

            // Prefer lines that look like postal addresses (comma-separated) and avoid
            // common citation/creator lines such as "7. texas`:``k..".
            foreach (var line in lines)
            {
                // Only lines containing a comma are candidates in this pass.
                if (!line.Contains(","))
                {
                    continue;
                }

                // Lines that start like list entries, such as "3. text", are skipped.
                if (Regex.IsMatch(line, @"^\d+\.\s"))
                {
                    continue;
                }

                return line;
            }

            // Fallback for single-line inputs that still look like regular address text.
            return lines[0];
        }

        /// <summary>
        /// Rejects parsed parts that contain digits, backticks, colons, parentheses or other
        /// non-letter text, so pasted citations or links are not stored as an address.
        /// </summary>
        private static bool IsPlausibleAddressParts(string city, string country)
        {
            if (string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(country))
            {
                return false;
            }

            var cityValue = city.Trim();
            var countryValue = country.Trim();

            // A city over 80 characters or a country over 60 is rejected.
            if (cityValue.Length > 80 || countryValue.Length > 60)
            {
                return false;
            }

            if (cityValue.IndexOfAny(new[] { '`', ':', '(', ')' }) >= 0)
            {
                return false;
            }

            if (countryValue.IndexOfAny(new[] { '`', ':', '(', ')' }) >= 0)
            {
                return false;
            }

            // Must look like words, not a URL/citation payload.
            if (!Regex.IsMatch(cityValue, @"^[\p{L}\s\.\-'\,]+$"))
            {
                // The city may contain commas because leftover tokens are joined with ", "; the
                // country pattern below allows no comma.
                return false;
            }

            if (!Regex.IsMatch(countryValue, @"^[\p{L}\s\.\-']+$"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Save address & GPS values entered in the details panel.
        /// Reconciles the typed address and GPS into a single consistent location.
        /// </summary>
        private async Task SaveLocationDetails()
        {
            bool latEmpty = string.IsNullOrWhiteSpace(GpsLatitudeField);
            bool lonEmpty = string.IsNullOrWhiteSpace(GpsLongitudeField);
            // Both boxes empty in multi mode means each image keeps its own coordinates, while the
            // address is still applied to all of them.
            bool keepEachImageGps = latEmpty && lonEmpty && (EditAllMode || BatchTaggingMode);

            // In single mode with no active image there is nothing to save.
            if (ActiveImage == null && !(EditAllMode || BatchTaggingMode))
                return;

            NordetiaImage reference = null;
            // Multi mode compares against the first image; single mode compares against the active
            // one.
            if (EditAllMode || BatchTaggingMode)
            {
                reference = images.FirstOrDefault();
            }
            else
            {
                reference = ActiveImage;
            }

            double? latitude = null;
            double? longitude = null;

            // With both GPS boxes empty, the existing coordinates are kept rather than cleared;
            // in multi mode each image keeps its own. With one box empty, the parse below fails
            // and shows the alert.
            if (latEmpty && lonEmpty)
            {
                if (!keepEachImageGps && reference?.GpsLatLocation.HasValue == true && reference.GpsLonLocation.HasValue)
                {
                    latitude = reference.GpsLatLocation.Value;
                    longitude = reference.GpsLonLocation.Value;
                }
            }
            else
            {
                // Invariant culture is tried first, then the current culture. NumberStyles.Float
                // does not allow group separators, so "45,5" fails the invariant parse and reads
                // as 45.5 in a comma-decimal culture.
                if (!double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLatitude)
                    && !double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedLatitude))
                {
                    dialogService.AlertDialog("Please enter a valid latitude.");
                    return;
                }

                if (!double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLongitude)
                    && !double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedLongitude))
                {
                    dialogService.AlertDialog("Please enter a valid longitude.");
                    return;
                }

                latitude = parsedLatitude;
                longitude = parsedLongitude;
            }

            // The address comes from the panel fields as typed; HasLocationChanges trims them only
            // for comparison.
            var country = LocationCountryField;
            var region = LocationRegionField;
            var city = LocationCityField;
            var addressLine = LocationAddressLineField;

            // Nothing is written when neither coordinates nor address differ from the reference.
            if (!HasLocationChanges(reference, latitude, longitude, country, region, city, addressLine))
            {
                return;
            }

            var associateLocationToImageCommand = new AssociateLocationToImageCommand(
                AffectedImageIds,
                latitude,
                longitude,
                country,
                region,
                city,
                addressLine);

            // Runs one command per image, passing its existing coordinates with the shared
            // address.
            if (keepEachImageGps)
            {
                foreach (var image in AffectedImages)
                {
                    await CommandManager.Execute(new AssociateLocationToImageCommand(
                        new List<long> { image.Id },
                        image.GpsLatLocation,
                        image.GpsLonLocation,
                        country,
                        region,
                        city,
                        addressLine));
                }
            }
            else
            {
                // Otherwise one command sets the same coordinates and address on all affected
                // images.
                await CommandManager.Execute(associateLocationToImageCommand);
            }

            // The in-memory images mirror what the commands stored, leaving each image's GPS
            // untouched in keep mode.
            foreach (var image in AffectedImages)
            {
                if (!keepEachImageGps)
                {
                    image.GpsLatLocation = latitude;
                    image.GpsLonLocation = longitude;
                }
                image.AddressCountry = country;
                image.AddressRegion = region;
                image.AddressCity = city;
                image.AddressLine = addressLine;
            }

            if (ActiveImage != null)
            {
                var address = ActiveImage.BuildAddress();

                // After the loop the image's own coordinates come first. With none, the entered
                // values are used, and with neither the map shows the address alone.
                if ((ActiveImage.GpsLatLocation ?? latitude) != null && (ActiveImage.GpsLonLocation ?? longitude) != null)
                {
                    LocationInfo = MapDisplayComponents.FromImageAddressAndCoordinates((ActiveImage.GpsLatLocation ?? latitude).Value,
                        (ActiveImage.GpsLonLocation ?? longitude).Value, address);
                }
                else
                {
                    LocationInfo = MapDisplayComponents.FromImageAddress(address);
                }
            }

            // Refreshing from the images makes the panel show the stored values.
            UpdateLocationDetailFields();
            openInGoogleMapsCommand?.RaiseCanExecuteChanged();
        }

        private static bool HasLocationChanges(
            NordetiaImage reference,
            double? latitude,
            double? longitude,
            string country,
            string region,
            string city,
            string addressLine)
        {
            // With no reference everything counts as changed.
            if (reference == null)
            {
                return true;
            }

            // Absent coordinates are never counted as a change; only the address decides then.
            bool haveCoordinates = latitude.HasValue && longitude.HasValue;

            bool coordinatesChanged = false;
            if (haveCoordinates)
            {
                if (reference.GpsLatLocation.HasValue && reference.GpsLonLocation.HasValue)
                {
                    // The 0.000001 tolerance matches the six-decimal display, so a stored
                    // 10.1234567 shown as "10.123457" and parsed back counts as unchanged.
                    coordinatesChanged =
                        Math.Abs(reference.GpsLatLocation.Value - latitude.Value) > 0.000001 ||
                        Math.Abs(reference.GpsLonLocation.Value - longitude.Value) > 0.000001;
                }
                else
                {
                    coordinatesChanged = true;
                }
            }

            // Address parts compare trimmed and case-insensitive, with null equal to empty.
            bool addressChanged =
                !string.Equals((reference.AddressCountry ?? string.Empty).Trim(), (country ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((reference.AddressRegion ?? string.Empty).Trim(), (region ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((reference.AddressCity ?? string.Empty).Trim(), (city ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((reference.AddressLine ?? string.Empty).Trim(), (addressLine ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

            return coordinatesChanged || addressChanged;
        }

        /// <summary>
        /// Take the contents of the location details panel and run a geocode command
        /// against it, offering the results as suggested locations.
        /// </summary>
        private async Task GeocodeAddress()
        {
            // Builds a comma-joined query from the non-blank parts, from address line up to
            // country.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(LocationAddressLineField)) parts.Add(LocationAddressLineField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationCityField)) parts.Add(LocationCityField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationRegionField)) parts.Add(LocationRegionField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationCountryField)) parts.Add(LocationCountryField.Trim());
            var query = string.Join(", ", parts);

            if (string.IsNullOrWhiteSpace(query))
            {
                return; 
            }

            // A null result means the lookup failed, which is reported as being offline.
            var result = await locationApi.NormalizeAddress(query);

            // Offline / failed lookup: surface the standard no-internet alert instead of faking success.
            if (result == null)
            {
                IsConnectedToInternet = false;
                dialogService.AlertDialog(Strings.NoInternet_AlertMessage);
                return;
            }

            // No candidates: try a coarser geocode before reporting failure. Users often enter the
            // full address line, which Nominatim rarely resolves;
            // geocoding just the city/region/country of the same row usually finds a match.
            if (result.Count == 0 && !string.IsNullOrWhiteSpace(LocationAddressLineField))
            {
                // The coarse retry drops the address line and reuses city, region and country;
                // with all three blank the empty result stands.
                var coarseParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(LocationCityField)) coarseParts.Add(LocationCityField.Trim());
                if (!string.IsNullOrWhiteSpace(LocationRegionField)) coarseParts.Add(LocationRegionField.Trim());
                if (!string.IsNullOrWhiteSpace(LocationCountryField)) coarseParts.Add(LocationCountryField.Trim());
                var coarseQuery = string.Join(", ", coarseParts);

                if (!string.IsNullOrWhiteSpace(coarseQuery))
                {
                    var coarseResult = await locationApi.NormalizeAddress(coarseQuery);

                    if (coarseResult == null)
                    {
                        IsConnectedToInternet = false;
                        dialogService.AlertDialog(Strings.NoInternet_AlertMessage);
                        return;
                    }

                    // A coarse answer, even an empty one, replaces the first result.
                    result = coarseResult;
                }
            }

            // Old suggestions are cleared on every successful lookup, so an empty result leaves an
            // empty list and a closed popup.
            SuggestedLocations.Clear();
            if (result.Count > 0)
            {
                foreach (var item in result)
                {
                    SuggestedLocations.Add(MapDisplayComponents.FromNominatimSearchResponseItem(item));
                }
            }

            await this.RaisePropertyChanged(nameof(DisplaySuggestedLocation));
            // The popup opens only when there is something to pick.
            DisplaySuggestedLocationPopup = SuggestedLocations.Count > 0;
            IsConnectedToInternet = true;
        }

        /// <summary>
        /// Attempt to determine an address from a GPS lat lon using the underlying location API
        /// </summary>
        private async Task ReverseGeocodeFromGps()
        {
            // Reverse lookup works from the active image, even in multi mode.
            if (ActiveImage == null) return;

            // If user has typed a lat/lon, use those; otherwise use image GPS
            bool haveTypedLat = double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) ||
                             double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out latitude);
            bool haveTypedLon = double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude) ||
                                double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out longitude);

            // Typed values are used only when both parse. Otherwise the active image's stored
            // coordinates are used, and with none there is nothing to look up.
            if (!haveTypedLat || !haveTypedLon)
            {
                if (!ActiveImage.GpsLatLocation.HasValue || !ActiveImage.GpsLonLocation.HasValue)
                {
                    return; // no source to reverse geocode from
                }

                latitude = ActiveImage.GpsLatLocation.Value;
                longitude = ActiveImage.GpsLonLocation.Value;
            }

            // Do the reverse geocode
            try
            {
                // A null result counts as offline and leaves the fields as they were.
                var result = await locationApi.ReverseLookup(latitude, longitude);

                if (result == null)
                {
                    IsConnectedToInternet = false;
                    return;
                }
                else
                {
                    IsConnectedToInternet = true;

                    // The lookup result becomes the selection, and SelectLocation applies it to
                    // every affected image exactly as a picked suggestion would be.
                    var mapComponents = MapDisplayComponents.FromNominatimReverseLookupResponse(result);
                    
                    SelectedLocation = mapComponents;
                    
                    // The following call will select the location and populate the fields.
                    await SelectLocation();
                } 
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error attempting to reverse geocode from GPS");
            }

            // Refreshed on every path, including failures, because the typed coordinates may have
            // changed.
            openInGoogleMapsCommand?.RaiseCanExecuteChanged();


        }

        private async Task LocationFilterEnterPressed()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Select a location (and its address) and assign it to all the images we're working on, update the UI accordingly.
        /// </summary>
        private async Task SelectLocation()
        {
            // With no selected suggestion there is nothing to apply.
            if (SelectedLocation == null)
                return;

            NordetiaImage reference = null;
            if (EditAllMode || BatchTaggingMode)
            {
                reference = images.FirstOrDefault();
            }
            else
            {
                reference = ActiveImage;
            }

            var country = SelectedLocation.Address?.Country;
            var region = SelectedLocation.Address?.Region;
            var city = SelectedLocation.Address?.City;
            var addressLine = SelectedLocation.Address?.AddressLine;

            // Parts missing from the suggestion are filled from the reference image, so picking a
            // point does not blank an existing city or country.
            if (reference != null)
            {
                if (string.IsNullOrWhiteSpace(country)) country = reference.AddressCountry;
                if (string.IsNullOrWhiteSpace(region)) region = reference.AddressRegion;
                if (string.IsNullOrWhiteSpace(city)) city = reference.AddressCity;
                if (string.IsNullOrWhiteSpace(addressLine)) addressLine = reference.AddressLine;
            }

            //Create and execute the AssociateLocationToImageCommand
            var associateLocationToImageCommand = new AssociateLocationToImageCommand(
                AffectedImageIds,
                SelectedLocation.Latitude,
                SelectedLocation.Longitude,
                country,
                region,
                city,
                addressLine);

            // The command stores the merged location for all affected image ids; the in-memory
            // copies are updated after it.
            await CommandManager.Execute(associateLocationToImageCommand);

            LocationInfo = MapDisplayComponents.FromImageAddressAndCoordinates(
                SelectedLocation.Latitude,
                SelectedLocation.Longitude,
                new ImageMetadata.Address
                {
                    Country = country,
                    Region = region,
                    City = city,
                    AddressLine = addressLine
                });

            // In-memory images receive the same merged values as the command.
            foreach (var image in AffectedImages)
            {
                image.GpsLatLocation = SelectedLocation.Latitude;
                image.GpsLonLocation = SelectedLocation.Longitude;
                image.AddressCountry = country;
                image.AddressRegion = region;
                image.AddressCity = city;
                image.AddressLine = addressLine;
            }

            // Writes to ActiveImage directly as well, so the active image holds the new values
            // whether or not it is one of the objects in AffectedImages.
            if (ActiveImage != null)
            {
                ActiveImage.GpsLatLocation = SelectedLocation.Latitude;
                ActiveImage.GpsLonLocation = SelectedLocation.Longitude;
                ActiveImage.AddressCountry = country;
                ActiveImage.AddressRegion = region;
                ActiveImage.AddressCity = city;
                ActiveImage.AddressLine = addressLine;
            }

            // The panel is refreshed from the updated images before the suggestions are cleared
            // and the popup closed.
            UpdateLocationDetailFields();
            await this.RaisePropertyChanged(nameof(DisplaySuggestedLocation));
            await this.RaisePropertyChanged(nameof(LocationWatermarkText));
            SuggestedLocations.Clear(); // Yes, it's bad form.
            DisplaySuggestedLocationPopup = false;
            openInGoogleMapsCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Turning the row on needs search text; turning it off always works.
        /// </summary>
        private void ToggleGeocoordinatesDisplay()
        {
            if (DisplayGeocoordinates)
            {
                DisplayGeocoordinates = false;
            }
            else if (!string.IsNullOrEmpty(LocationSearchField))
            {
                DisplayGeocoordinates = true;
            }
        }

        private bool CanOpenInGoogleMaps()
        {
            // Without an active image the maps command stays disabled.
            if (ActiveImage == null)
            {
                return false;
            }

            // If we have an address string to search, that's enough.
            if (!string.IsNullOrWhiteSpace(LocationAddressLineField) ||
                !string.IsNullOrWhiteSpace(LocationCityField) ||
                !string.IsNullOrWhiteSpace(LocationRegionField))
            {
                return true;
            }

            // Otherwise, allow if we have *any* usable coordinates (typed fields or saved image GPS).
            bool hasTypedCoords =
                (double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                    double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out _)) &&
                (double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                    double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out _));

            // Otherwise both typed values must parse, or the active image must have stored
            // coordinates. A country alone does not enable the command.
            return hasTypedCoords || (ActiveImage.GpsLatLocation != null && ActiveImage.GpsLonLocation != null);
        }


        private void OpenInGoogleMaps()
        {
            if (ActiveImage == null)
            {
                return;
            }

            // Prefer address if available
            string mapUrl = null;
            // The address query is preferred; it includes the country, unlike the availability
            // check above.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(LocationAddressLineField)) parts.Add(LocationAddressLineField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationCityField)) parts.Add(LocationCityField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationRegionField)) parts.Add(LocationRegionField.Trim());
            if (!string.IsNullOrWhiteSpace(LocationCountryField)) parts.Add(LocationCountryField.Trim());
            var query = string.Join(", ", parts);

            if (!string.IsNullOrWhiteSpace(query))
            {
                // The query is percent-encoded so commas and spaces survive in the URL.
                var encoded = Uri.EscapeDataString(query);
                mapUrl = $"https://www.google.com/maps/search/?api=1&query={encoded}";
            }
            else
            {
                // Fallback to GPS coordinates
                bool haveLat = double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
                               double.TryParse(GpsLatitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out lat);
                bool haveLon = double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) ||
                               double.TryParse(GpsLongitudeField, NumberStyles.Float, CultureInfo.CurrentCulture, out lon);
                // Typed coordinates are used only when both parse; otherwise the active image's
                // stored pair is used, and with neither nothing is opened.
                if (!haveLat || !haveLon)
                {
                    if (!ActiveImage.GpsLatLocation.HasValue || !ActiveImage.GpsLonLocation.HasValue)
                    {
                        return;
                    }
                    lat = ActiveImage.GpsLatLocation.Value;
                    lon = ActiveImage.GpsLonLocation.Value;
                }
                // Invariant formatting keeps a dot as the decimal separator, so the comma between
                // latitude and longitude is unambiguous.
                var latStr = lat.ToString("0.######", CultureInfo.InvariantCulture);
                var lonStr = lon.ToString("0.######", CultureInfo.InvariantCulture);
                mapUrl = $"https://www.google.com/maps/search/?api=1&query={latStr},{lonStr}";
            }

            try
            {
                // Launch failures are only logged.
                platformServices.LaunchExternalUrl(mapUrl);
            }
            catch (Exception ex)
            {

                logger.Error(ex, "Error launching Google Maps");
            }
        }

        private async Task ClearLocation()
        {
            // The fields are blanked first so the view updates before the commands are awaited.
            LocationAddressLineField = string.Empty;
            LocationCityField = string.Empty;
            LocationRegionField = string.Empty;
            LocationCountryField = string.Empty;
            GpsLatitudeField = string.Empty;
            GpsLongitudeField = string.Empty;
            LocationTitleField = string.Empty;
            LocationSearchField = string.Empty;
            await this.RaisePropertyChanged(nameof(LocationSearchField));

            LocationInfo = null;
            DisplayGeocoordinates = false;

            // Removes the location from every affected image, then clears the location title
            // through a second command, and resets the title baseline to match.
            await CommandManager.Execute(new DisassociateLocationFromImageCommand(AffectedImageIds));

            var clearLocationTitleCommand = new ChangeLocationTitleCommand(string.Empty, AffectedImageIds);
            await CommandManager.Execute(clearLocationTitleCommand);
            locationTitleFieldBaseline = string.Empty;

            // In-memory images lose address, coordinates and title so the fields stay empty after
            // a reload.
            foreach (var image in AffectedImages)
            {
                image.AddressLine = null;
                image.AddressCity = null;
                image.AddressRegion = null;
                image.AddressCountry = null;
                image.GpsLatLocation = null;
                image.GpsLonLocation = null;
                image.LocationTitle = string.Empty;
            }

            openInGoogleMapsCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns the location of the current image, if not in EditAllMode and no UI changes have been made.
        /// Returns the same location if in EditAllMode AND they are all the same. Returns an empty string if no locations are set
        /// or all locations vary.
        /// </summary>
        /// <returns>A formatted location, or empty if none is set</returns>
        public string GetEffectiveLocation()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode gives empty text when no image has GPS or the locations differ;
                // otherwise it gives the first image's formatted location.
                return NoLocationsAreSet() || LocationsVary() ? string.Empty : images.First().ToFormattedLocation();
            }

            return ActiveImage?.ToFormattedLocation() ?? string.Empty;
        }

        /// <summary>
        /// Determines if all images have no location set.
        /// </summary>
        /// <returns></returns>
        private bool NoLocationsAreSet()
        {
            // Only GPS is checked, so images with just an address count as having no location. An
            // empty list also counts as none set.
            return images.Count == 0 || images.All(i => i.GpsLatLocation == null && i.GpsLonLocation == null);
        }


        /// <summary>
        /// Determines if locations vary by more than tolerance.
        /// </summary>
        /// <returns></returns>
        private bool LocationsVary()
        {
            //Compare locations.
            if (Parent?.ImageFiles != null && images.Count > 1)
            {
                // Needs the parent's ImageFiles and at least two images, then compares each image
                // with the first using LOCATION_TOLERANCE.
                var firstImage = images.First();
                return images.Skip(1).Any(
                    image => { return !LocationsAreEqual(firstImage, image, LOCATION_TOLERANCE); });
            }

            return false;
        }

        /// <summary>
        /// Latitude, longitude and the formatted location must all match.
        /// </summary>
        private static bool LocationsAreEqual(NordetiaImage imageA, NordetiaImage imageB, double epsilon = double.Epsilon)
        {
            return AreEqual(imageA.GpsLatLocation, imageB.GpsLatLocation, epsilon) &&
                   AreEqual(imageA.GpsLonLocation, imageB.GpsLonLocation, epsilon) &&
                   imageA.ToFormattedLocation() == imageB.ToFormattedLocation();
        }

        // Null-aware equality comparer that also handles rounding issues using integrated epsilon
        private static bool AreEqual(double? a, double? b, double epsilon = double.Epsilon)
        {
            // Two values must lie within epsilon of each other; otherwise equality holds only when
            // both are null. With epsilon 0, 1.0 and 1.0 are equal, and 1.0 and null are not.
            return a.HasValue && b.HasValue ? Math.Abs((double)a - (double)b) <= epsilon : a == b;
        }

        /// <summary>
        /// Called when the location tile changes.
        /// </summary>
        private void UpdateLocationSearchField()
        {
            // Does not change the search text; it refreshes the watermark, LocationInfo, detail
            // fields, maps command and map.
            RaisePropertyChanged(nameof(LocationWatermarkText));
            RaisePropertyChanged(nameof(LocationInfo));
            UpdateLocationDetailFields();
            openInGoogleMapsCommand?.RaiseCanExecuteChanged();
            ForceMapUpdate();
        }

        /// <summary>
        /// Location title text is different then the location tile text.
        /// </summary>
        /// <returns></returns>
        private bool LocationTitleHasChanged()
        {
            // The baseline is reset by UpdateLocationTitleField, SaveLocationTitle, ClearLocation
            // and clipboard pasting.
            return !StringUtilities.AreEquivalentOptionalText(LocationTitleField, locationTitleFieldBaseline);
        }

        /// <summary>
        /// The current Location Title isnt null and some location titles are set, or there is none set at all, or they vary.
        /// </summary>
        /// <returns></returns>
        private bool NoLocationTitlesAreSet()
        {
            // An empty list gives false here, unlike NoLocationsAreSet, and blank or whitespace
            // titles count as unset.
            return images.Count != 0 && !images.Select(i => i.LocationTitle).Any(d => !string.IsNullOrWhiteSpace(d));
        }

        /// <summary>
        /// Checks if titles of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool LocationTitlesVary()
        {
            if (images.Count > 1)
            {
                string firstTitle = images.First().LocationTitle;
                // Uses the same equivalence check as the change test, whereas the image text
                // fields below compare with plain !=.
                return images.Skip(1).Select(i => i.LocationTitle).Any(d => !StringUtilities.AreEquivalentOptionalText(d, firstTitle));
            }
            return false;
        }

        private string GetEffectiveLocationTitle()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode shows a title only when some image has one and all agree; then it
                // takes the active image's title, or the first image's.
                return NoLocationTitlesAreSet() || LocationTitlesVary() ? string.Empty : ActiveOrFirstImage?.LocationTitle ?? string.Empty;
            }

            return ActiveImage?.LocationTitle ?? string.Empty;
        }

        /// <summary>
        /// Updates edit box value. (Called when image changes)
        /// </summary>
        private void UpdateLocationTitleField()
        {
            string title = GetEffectiveLocationTitle() ?? string.Empty;

            // The baseline and the field are set together, so the freshly loaded title never
            // counts as an edit.
            locationTitleFieldBaseline = title;
            LocationTitleField = title;

            // Keep the top location-title input in sync with the same searchable string.
            // If we don't do this, the viewmodel can think LocationTitleField changed later
            // through the shared binding and immediately persist a stale title.
            LocationSearchField = title;
            // Raised even when unchanged so the view re-reads the text; the notification also
            // closes the suggestions popup.
            RaisePropertyChanged(nameof(LocationSearchField));
        }

        /// <summary>
        /// Updates location title Metadata (Called when LocationTitle is updated in UI)
        /// </summary>
        private async void SaveLocationTitle()
        {
            if (LocationTitleHasChanged())
            {
                // Empty string -> null so the command's change detection, the persisted
                // metadata, and the saved state all agree.
                string titleToSave = string.IsNullOrEmpty(LocationTitleField)
                    ? null
                    : LocationTitleField;

                // Update all copies of the image (needed for Edit All mode)
                AffectedImages?.ForEach(i => i.LocationTitle = titleToSave);

                // The baseline takes the field text with null as empty, while the images and
                // command receive null for an empty title.
                locationTitleFieldBaseline = LocationTitleField ?? string.Empty;

                //Create and execute a ChangeLocationTitleCommand
                var changeLocationTitleCommand = new ChangeLocationTitleCommand(titleToSave, AffectedImageIds);
                // Every affected image id is sent, so multi mode renames them all; presenters are
                // told that location metadata changed.
                await CommandManager.Execute(changeLocationTitleCommand);
                NotifyPresenters(Repository.Enums.MetadataSections.GeoCoords);
            }
        }
        #endregion

        #region Image Title
        /// <summary>
        /// Title text is different than the image state.
        /// </summary>
        /// <returns></returns>
        private bool TitleHasChanged()
        {
            // The baseline comes from UpdateImageTitleField or the last SaveImageTitle.
            return !StringUtilities.AreEquivalentOptionalText(ImageTitleField, imageTitleFieldBaseline);
        }

        /// <summary>
        /// The current value isnt null and some titles are set, or there is none set at all, or they vary.
        /// </summary>
        /// <returns></returns>
        private bool NoImageTitlesAreSet()
        {
            // An empty list counts as having titles set, and blank or whitespace titles count as
            // unset.
            return images.Count != 0 && !images.Select(i => i.Title).Any(d => !string.IsNullOrWhiteSpace(d));
        }

        /// <summary>
        /// Checks if titles of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool ImageTitlesVary()
        {
            if (images.Count > 1)
            {
                var firstTitle = images.First().Title;
                // Plain string comparison: null and empty count as different titles, as do titles
                // differing only in case.
                return images.Skip(1).Select(i => i.Title).Any(d => d != firstTitle);
            }
            return false;
        }

        private string GetEffectiveImageTitle()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode shows a title only when some image has one and they all match;
                // otherwise it shows empty text and the watermark hint.
                return NoImageTitlesAreSet() || ImageTitlesVary() ? string.Empty : ActiveOrFirstImage?.Title ?? string.Empty;
            }

            return ActiveImage?.Title ?? string.Empty;
        }

        /// <summary>
        /// Updates edit box value. (Called when image changes)
        /// Also forces map update because image title is shown in the map.
        /// </summary>
        private void UpdateImageTitleField()
        {
            var title = GetEffectiveImageTitle();

            imageTitleFieldBaseline = title;
            ImageTitleField = title;

            // Raised by name because the property itself has no change notification.
            RaisePropertyChanged(nameof(ImageTitleField));
            RaisePropertyChanged(nameof(ImageTitleWatermarkText));

            // The map is refreshed because the loaded values feed it too.
            ForceMapUpdate();
        }

        /// <summary>
        /// Updates image title Metadata (Called when ImageTitle is updated in UI)
        /// </summary>
        private async void SaveImageTitle()
        {
            // Unlike the location title, the text is stored exactly as typed, and an empty field
            // stays an empty string.
            if (TitleHasChanged() && AffectedImages != null)
            {
                // The in-memory images change first, then the baseline, then the command runs for
                // all affected ids.
                AffectedImages.ForEach(i => i.Title = ImageTitleField);

                imageTitleFieldBaseline = ImageTitleField;

                //Create and execute a ChangeImageTitleCommand
                var changeImageCommand = new ChangeImageTitleCommand(ImageTitleField, AffectedImageIds);
                await CommandManager.Execute(changeImageCommand);
                // Only the active image is reported to the parent through NotifyPresenters.
                NotifyPresenters(Repository.Enums.MetadataSections.Title);
            }
        }
        #endregion

        #region Image Description
        /// <summary>
        /// Description text is different then the image state.
        /// </summary>
        /// <returns></returns>
        private bool DescriptionHasChanged()
        {
            return !StringUtilities.AreEquivalentOptionalText(ImageDescriptionField, imageDescriptionFieldBaseline);
        }

        /// <summary>
        /// The current value isnt null and some descriptions are set, or there is none set at all, or they vary.
        /// </summary>
        /// <returns></returns>
        private bool NoImageDescriptionsAreSet()
        {
            // Same rule as for titles: an empty list counts as set, and whitespace counts as
            // unset.
            return images.Count != 0 && !images.Select(i => i.Description).Any(d => !string.IsNullOrWhiteSpace(d));
        }

        /// <summary>
        /// Checks if descriptions of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool ImageDescriptionsVary()
        {
            if (images.Count > 1)
            {
                var firstDescription = images.First().Description;
                // Descriptions differing only in case or null against empty count as varying.
                return images.Skip(1).Select(i => i.Description).Any(d => d != firstDescription);
            }
            return false;
        }

        private string GetEffectiveImageDescription()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode shows the shared description only when at least one is set and all
                // match.
                return NoImageDescriptionsAreSet() || ImageDescriptionsVary() ? string.Empty : ActiveOrFirstImage?.Description ?? string.Empty;
            }

            return ActiveImage?.Description ?? string.Empty;
        }

        /// <summary>
        /// Updates edit box value. (Called when image changes)
        /// Also forces map update because image description is shown in the map.
        /// </summary>
        private void UpdateImageDescriptionField()
        {
            // Field and baseline take the same value, so loading never registers as an edit.
            var description = GetEffectiveImageDescription();

            imageDescriptionFieldBaseline = description;
            ImageDescriptionField = description;

            RaisePropertyChanged(nameof(ImageDescriptionField));
            RaisePropertyChanged(nameof(ImageDescriptionWatermarkText));

            ForceMapUpdate();
        }

        /// <summary>
        /// Updates image description Metadata (Called when ImageDescription is updated in UI)
        /// </summary>
        private async void SaveImageDescription()
        {
            // Saves only a real difference from the baseline, writing the typed text to every
            // affected image.
            if (DescriptionHasChanged() && AffectedImages != null)
            {
                AffectedImages.ForEach(i => i.Description = ImageDescriptionField);

                imageDescriptionFieldBaseline = ImageDescriptionField;

                //Create and execute a ChangeImageDescriptionCommand
                var changeImageCommand = new ChangeImageDescriptionCommand(ImageDescriptionField, AffectedImageIds);
                await CommandManager.Execute(changeImageCommand);
                NotifyPresenters(MetadataSections.Description);
            }
        }
        #endregion

        private void ForceMapUpdate()
        {
            // A fresh GUID always differs from the previous value, so the view's binding sees a
            // change and redraws the map.
            LocationChangeTrackerText = Guid.NewGuid().ToString();
            RaisePropertyChanged(nameof(LocationChangeTrackerText));
        }

        #region Author
        /// <summary>
        /// Author text is different than the image state.
        /// </summary>
        /// <returns></returns>
        private bool AuthorHasChanged()
        {
            // Change detection follows the same baseline rule as the title.
            return !StringUtilities.AreEquivalentOptionalText(ImageAuthorField, imageAuthorFieldBaseline);
        }

        /// <summary>
        /// The current value isnt null and some authors are set, or there is none set at all, or they vary.
        /// </summary>
        /// <returns></returns>
        private bool NoImageAuthorsAreSet()
        {
            // An empty list counts as set, and whitespace-only authors count as unset.
            return images.Count != 0 && !images.Select(i => i.Author).Any(d => !string.IsNullOrWhiteSpace(d));
        }

        /// <summary>
        /// Checks if authors of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool ImageAuthorsVary()
        {
            if (images.Count > 1)
            {
                var firstAuthor = images.First().Author;
                // Plain comparison, so authors differing only in case count as different.
                return images.Skip(1).Select(i => i.Author).Any(d => d != firstAuthor);
            }
            return false;
        }

        private string GetEffectiveImageAuthor()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode shows the shared author only when at least one is set and all match.
                return NoImageAuthorsAreSet() || ImageAuthorsVary() ? string.Empty : ActiveOrFirstImage?.Author ?? string.Empty;
            }

            return ActiveImage?.Author ?? string.Empty;
        }

        /// <summary>
        /// Updates edit box value. (Called when image changes)
        /// Also forces map update because image author is shown in the map.
        /// </summary>
        private void UpdateImageAuthorField()
        {
            // Loads the author into the field and its baseline together.
            var author = GetEffectiveImageAuthor();

            imageAuthorFieldBaseline = author;
            ImageAuthorField = author;

            RaisePropertyChanged(nameof(ImageAuthorField));
            RaisePropertyChanged(nameof(ImageAuthorWatermarkText));

            ForceMapUpdate();
        }

        /// <summary>
        /// Updates image author Metadata (Called when ImageAuthor is updated in UI)
        /// </summary>
        private async void SaveImageAuthor()
        {
            // Writes the typed author to every affected image and moves the baseline before
            // running the command.
            if (AuthorHasChanged() && AffectedImages != null)
            {
                AffectedImages.ForEach(i => i.Author = ImageAuthorField);

                imageAuthorFieldBaseline = ImageAuthorField;

                //Create and execute a ChangeImageAuthorCommand
                var changeImageCommand = new ChangeImageAuthorCommand(ImageAuthorField, AffectedImageIds);
                await CommandManager.Execute(changeImageCommand);
                NotifyPresenters(MetadataSections.Author);
            }
        }
        #endregion

        #region Copyright
        /// <summary>
        /// Copyright text is different than the image state.
        /// </summary>
        /// <returns></returns>
        private bool CopyrightHasChanged()
        {
            // Change detection follows the same baseline rule as the title.
            return !StringUtilities.AreEquivalentOptionalText(ImageCopyrightField, imageCopyrightFieldBaseline);
        }

        /// <summary>
        /// The current value isnt null and some copyrights are set, or there is none set at all, or they vary.
        /// </summary>
        /// <returns></returns>
        private bool NoImageCopyrightsAreSet()
        {
            // An empty list counts as set, and whitespace-only values count as unset.
            return images.Count != 0 && !images.Select(i => i.Copyright).Any(d => !string.IsNullOrWhiteSpace(d));
        }

        /// <summary>
        /// Checks if copyrights of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool ImageCopyrightsVary()
        {
            if (images.Count > 1)
            {
                var firstCopyright = images.First().Copyright;
                // Plain comparison, as for authors and titles.
                return images.Skip(1).Select(i => i.Copyright).Any(d => d != firstCopyright);
            }
            return false;
        }

        private string GetEffectiveImageCopyright()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                return NoImageCopyrightsAreSet() || ImageCopyrightsVary() ? string.Empty : ActiveOrFirstImage?.Copyright ?? string.Empty;
            }

            return ActiveImage?.Copyright ?? string.Empty;
        }

        /// <summary>
        /// Updates edit box value. (Called when image changes)
        /// Also forces map update because image copyright is shown in the map.
        /// </summary>
        private void UpdateImageCopyrightField()
        {
            var copyright = GetEffectiveImageCopyright();

            imageCopyrightFieldBaseline = copyright;
            ImageCopyrightField = copyright;

            RaisePropertyChanged(nameof(ImageCopyrightField));
            RaisePropertyChanged(nameof(ImageCopyrightWatermarkText));

            ForceMapUpdate();
        }

        /// <summary>
        /// Updates image copyright Metadata (Called when ImageCopyright is updated in UI)
        /// </summary>
        private async void SaveImageCopyright()
        {
            if (CopyrightHasChanged() && AffectedImages != null)
            {
                AffectedImages.ForEach(i => i.Copyright = ImageCopyrightField);

                imageCopyrightFieldBaseline = ImageCopyrightField;

                //Create and execute a ChangeImageCopyrightCommand
                var changeImageCommand = new ChangeImageCopyrightCommand(ImageCopyrightField, AffectedImageIds);
                await CommandManager.Execute(changeImageCommand);
                NotifyPresenters(MetadataSections.Copyright);
            }
        }
        #endregion

        #region Date Taken
        /// <summary>
        /// Date is different then the image state.
        /// </summary>
        /// <returns></returns>
        private bool DateHasChanged()
        {
            //Experienced issues with NotEquals == Observer Pattern Equals
            return !imageDateField.Equals(imageDateFieldBaseline);
        }

        /// <summary>
        /// Determines if no images contain dates.
        /// </summary>
        /// <returns></returns>
        private bool NoImageDatesAreSet()
        {
            // An empty list counts as having no dates.
            var result = images.Count == 0 || !images.Select(i => i.ImageDate).Any(d => d.HasValue);

            if (logger.IsTraceEnabled)
            {
                logger.Trace("NoImageDatesAreSet() Begin");
                logger.Trace($"Images.Count => {images.Count}");
                logger.Trace($"result => {result}");
            }

            return result;
        }

        /// <summary>
        /// Checks if dates of images are different from each other.
        /// </summary>
        /// <returns></returns>
        private bool ImageDatesVary()
        {
            if (images.Count > 1)
            {
                var firstDate = images.First().ImageDate;
                // Only the calendar day is compared, so two photos from the same day at different
                // times do not count as varying.
                return images.Skip(1).Select(i => i.ImageDate).Any(d => !AreSameDate(firstDate, d));
            }

            return false;
        }

        private static bool AreSameDate(DateTime? a, DateTime? b)
        {
            if (!a.HasValue || !b.HasValue)
            {
                return a == b;
            }

            // Both null are equal, one null is not, and otherwise the time of day is ignored.
            return a.Value.Date == b.Value.Date;
        }

        /// <summary>
        /// Snaps a date to the granularity of its precision so it displays correctly in
        /// the time-optional picker (Year-only -> Jan 1, Date-only -> 00:00:00, Full -> as-is).
        /// </summary>
        private static DateTime? NormalizeDateForPrecision(DateTime? value, DatePrecision precision)
        {
            // Snaps the time part away: at DateOnly 15:42 on a day becomes midnight of that day;
            // at YearOnly any day becomes 1 January of its year; full precision keeps the value.
            if (!value.HasValue) return null;

            var d = value.Value;
            switch (precision)
            {
                case DatePrecision.YearOnly:
                    return new DateTime(d.Year, 1, 1, 0, 0, 0);
                case DatePrecision.DateOnly:
                    return new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
                default:
                    return d;
            }
        }

        private DateTime? GetEffectiveImageDate()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Multi mode takes the first image's full value, time included, when all images
                // share the same day; otherwise there is no date.
                return NoImageDatesAreSet() || ImageDatesVary() ? (DateTime?)null : images.First().ImageDate;
            }

            return ActiveImage?.ImageDate;
        }

        private DatePrecision GetEffectiveImageDatePrecision()
        {
            if (EditAllMode || BatchTaggingMode)
            {
                if (images.Count == 0)
                    return DatePrecision.FullDateTime;

                // A missing precision counts as full, and any mix of precisions also falls back to
                // full.
                var first = images.First().ImageDatePrecision ?? DatePrecision.FullDateTime;
                return images.Skip(1).Any(i => (i.ImageDatePrecision ?? DatePrecision.FullDateTime) != first)
                    ? DatePrecision.FullDateTime
                    : first;
            }

            return ActiveImage?.ImageDatePrecision ?? DatePrecision.FullDateTime;
        }

        /// <summary>
        /// Updates dates in VM. (Called when ActiveImage changes)
        /// </summary>
        private void UpdateImageDateField()
        {
            logger.Trace("UpdateImageDateField() Begin");

            var effectiveDate = GetEffectiveImageDate();
            var effectivePrecision = GetEffectiveImageDatePrecision();
            // Stored full precision is refined from the value itself, so a date exactly at
            // midnight displays as date-only and one at midnight on 1 January as year-only.
            if (effectiveDate.HasValue && effectivePrecision == DatePrecision.FullDateTime)
            {
                effectivePrecision = InferDatePrecisionFromValue(effectiveDate.Value);
            }
            ImageDatePrecision = effectivePrecision;

            logger.Trace($"GetEffectiveImageDate() => '{effectiveDate}' (precision={ImageDatePrecision})");

            // Snap the baseline AND the backing value to the precision granularity.
            var normalized = NormalizeDateForPrecision(effectiveDate, ImageDatePrecision);
            // The backing fields are set directly, bypassing the setter, so loading neither posts
            // a save nor trips the null guard.
            imageDateFieldBaseline = normalized;
            imageDateField = normalized;

            // Notify change for date fields.
            RaisePropertyChanged(nameof(ImageDatePrecision));
            RaisePropertyChanged(nameof(IsYearOnly));
            RaisePropertyChanged(nameof(IsNotYearOnly));
            RaisePropertyChanged(nameof(DateTimeFormatString));
            RaisePropertyChanged(nameof(ImageDateField));
            RaisePropertyChanged(nameof(ImageDateDisplayText));
            RaisePropertyChanged(nameof(SelectedYear));
            RaisePropertyChanged(nameof(ImageDateWatermarkText));

            logger.Trace("UpdateImageDateField() End");
        }

        private async Task SaveImageDate(bool forceChange = false)
        {
            // The fx doesn't call SaveAll on each image, it has its own save function.
            // We save on change to this ViewModel.
            if (DateHasChanged() | forceChange)
            {
                // The baseline moves first, and the command then stores the date with its
                // precision for all affected ids.
                imageDateFieldBaseline = ImageDateField;

                // Create and run a DateTakenChangedCommand
                var changeImageDateCommand = new ChangeImageDateCommand(ImageDateField, ImageDatePrecision, AffectedImageIds);
                await CommandManager.Execute(changeImageDateCommand);
            }
        }

        // Prompt the user once per ActiveImage when an image has multiple metadata dates.
        private void CheckForDateDiscrepancyPrompt()
        {
            // The prompt appears only in single mode, for an active image that has both a primary
            // and an alternate date and a discrepancy flag.
            if (EditAllMode || BatchTaggingMode) return;
            var image = ActiveImage;
            if (image == null) return;
            if (promptedDateDiscrepancyImageIds.Contains(image.Id)) return;
            if (!image.HasDateDiscrepancy || !image.ImageDate.HasValue || !image.AlternateImageDate.HasValue) return;

            // The id is recorded before the dialog, so pressing Cancel also prevents a second
            // prompt.
            promptedDateDiscrepancyImageIds.Add(image.Id);

            // The full date/time pattern of the current culture is used; if both texts still
            // match, the round-trip format shows the finer difference.
            var primaryDateText = FormatDateForPrompt(image.ImageDate.Value);
            var alternateDateText = FormatDateForPrompt(image.AlternateImageDate.Value);

            if (string.Equals(primaryDateText, alternateDateText, StringComparison.CurrentCulture))
            {
                primaryDateText = image.ImageDate.Value.ToString("o");
                alternateDateText = image.AlternateImageDate.Value.ToString("o");
            }

            // Resource lookups fall back to built-in English text when a key is missing.
            var promptTitle = Strings.ResourceManager.GetString("PhotoViewer_InfoTab_DateDiscrepancy_Prompt_Title")
                              ?? "Multiple metadata dates found";
            var promptMessageTemplate = Strings.ResourceManager.GetString("PhotoViewer_InfoTab_DateDiscrepancy_Prompt_Message")
                                        ?? "Snapfile found multiple 'Date Taken' values in this photo's metadata.\r\n\r\nYes: Keep camera/EXIF date ({0})\r\nNo: Use the other date ({1})\r\n\r\nClick Yes to update all metadata dates to the selected value, or Cancel to leave things unchanged for now.";
            var promptMessage = string.Format(promptMessageTemplate, primaryDateText, alternateDateText);

            // The dialog is modal: Yes keeps the primary date, No takes the alternate one, and
            // Cancel changes nothing.
            var dialogResult = dialogService.ConfirmDialogYesNoCancel(promptMessage, promptTitle);
            switch (dialogResult)
            {
                case Core.Services.Platform.DialogResult.Yes:
                    ApplyDateDiscrepancyChoice(usePrimary: true);
                    break;
                case Core.Services.Platform.DialogResult.No:
                    ApplyDateDiscrepancyChoice(usePrimary: false);
                    break;
                case Core.Services.Platform.DialogResult.Cancel:
                    break;
            }
        }

        /// <summary>
        /// Runs only with an active image and a value for the chosen date.
        /// </summary>
        private async void ApplyDateDiscrepancyChoice(bool usePrimary)
        {
            var image = ActiveImage;
            if (image == null) return;

            var chosenDate = usePrimary ? image.ImageDate : image.AlternateImageDate;
            if (!chosenDate.HasValue) return;

            // The command is given the image id and whether the alternate date was chosen.
            await CommandManager.Execute(new ChangeImageDateCommand(new List<long> { image.Id }, !usePrimary));

            // The in-memory image is updated to match, and its discrepancy state is cleared so it
            // reads as resolved.
            image.SetImageDate(chosenDate, true);
            image.ImageDatePrecision = InferDatePrecisionFromValue(chosenDate.Value);
            image.HasDateDiscrepancy = false;
            image.AlternateImageDate = null;

            // Update in-memory selected image
            UpdateImageDateField();
        }

        /// <summary>
        /// Milliseconds are ignored. Midnight on 1 January gives YearOnly, any other midnight gives
        /// DateOnly, and any time of day gives FullDateTime.
        /// </summary>
        private static DatePrecision InferDatePrecisionFromValue(DateTime value)
        {
            if (value.Month == 1 && value.Day == 1 && value.Hour == 0 && value.Minute == 0 && value.Second == 0)
            {
                return DatePrecision.YearOnly;
            }

            if (value.Hour == 0 && value.Minute == 0 && value.Second == 0)
            {
                return DatePrecision.DateOnly;
            }

            return DatePrecision.FullDateTime;
        }

        /// <summary>
        /// Uses the current culture's full date and time pattern.
        /// </summary>
        private static string FormatDateForPrompt(DateTime value)
        {
            return value.ToString("F");
        }
        #endregion

        /// <summary>
        /// The logger for this class
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each command is created on first access and cached in its field. The async void save
        /// methods run unawaited, so their errors are not reported through the command.
        /// </summary>
        public MvxCommand SaveImageTitleCommand => saveImageTitleCommand ??
                                                   (saveImageTitleCommand = new MvxCommand(() => SaveImageTitle()));
        private MvxCommand saveImageTitleCommand;

        public MvxCommand SaveLocationTitleCommand => saveLocationTitleCommand ??
                                                      (saveLocationTitleCommand = new MvxCommand(() => SaveLocationTitle()));
        private MvxCommand saveLocationTitleCommand;

        public MvxCommand SaveImageDescriptionCommand => saveImageDescriptionCommand ??
                                                         (saveImageDescriptionCommand = new MvxCommand(() => SaveImageDescription()));
        private MvxCommand saveImageDescriptionCommand;

        public MvxCommand SaveImageAuthorCommand => saveImageAuthorCommand ??
                                                    (saveImageAuthorCommand = new MvxCommand(() => SaveImageAuthor()));
        private MvxCommand saveImageAuthorCommand;

        public MvxCommand SaveImageCopyrightCommand => saveImageCopyrightCommand ??
                                                       (saveImageCopyrightCommand = new MvxCommand(() => SaveImageCopyright()));
        private MvxCommand saveImageCopyrightCommand;

        public MvxCommand SetEditSingleModeCommand => setEditSingleModeCommand ??
                                                      (setEditSingleModeCommand = new MvxCommand(() => SetEditSingleMode()));
        private MvxCommand setEditSingleModeCommand;

        public MvxCommand SetEditAllModeCommand => setEditAllModeCommand ??
                                                   (setEditAllModeCommand = new MvxCommand(() => SetEditAllMode()));
        private MvxCommand setEditAllModeCommand;

        public MvxCommand ToggleKeywordViewCommand => toggleKeywordViewCommand ??
                                                      (toggleKeywordViewCommand = new MvxCommand(() => ToggleKeywordViewAction()));
        private MvxCommand toggleKeywordViewCommand;

        /// <summary>
        /// The async lambda is not awaited by MvxCommand, so Execute returns before the keyword is
        /// associated.
        /// </summary>
        public MvxCommand KeywordFilterEnterPressedCommand => keywordFilterEnterPressedCommand ??
                                                              (keywordFilterEnterPressedCommand = new MvxCommand(async () => await KeywordFilterEnterPressed()));
        private MvxCommand keywordFilterEnterPressedCommand;

        /// <summary>
        /// The only MvxAsyncCommand here, so the binding layer can track the paste as a task.
        /// </summary>
        public MvxAsyncCommand PasteAddressFromClipboardCommand => pasteAddressFromClipboardCommand ??
                                                                  (pasteAddressFromClipboardCommand = new MvxAsyncCommand(
                                                                      async () => await PasteAddressFromClipboard()));
        private MvxAsyncCommand pasteAddressFromClipboardCommand;

        /// <summary>
        /// Command that is triggered for the location search box
        /// </summary>
        public MvxCommand LocationFilterEnterPressedCommand => locationFilterEnterPressedCommand ??
                                                               (locationFilterEnterPressedCommand = new MvxCommand(async () => await LocationFilterEnterPressed()));
        private MvxCommand locationFilterEnterPressedCommand;

        /// <summary>
        /// Runs GeocodeAddress without awaiting it; results arrive later through
        /// SuggestedLocations.
        /// </summary>
        public MvxCommand GeocodeAddressCommand => geocodeAddressCommand ?? 
                                                   (geocodeAddressCommand = new MvxCommand(async () => await GeocodeAddress()));

        private MvxCommand geocodeAddressCommand;

        public MvxCommand ReverseGeocodeFromGpsCommand => reverseGeocodeFromGpsCommand ?? 
                                                          (reverseGeocodeFromGpsCommand = new MvxCommand(async () => await ReverseGeocodeFromGps()));
        private MvxCommand reverseGeocodeFromGpsCommand;

        
        /// <summary>
        /// The only command with a CanExecute check; location changes call RaiseCanExecuteChanged
        /// through the field once it exists.
        /// </summary>
        public MvxCommand OpenInGoogleMapsCommand => openInGoogleMapsCommand ?? 
                                                     (openInGoogleMapsCommand = new MvxCommand(OpenInGoogleMaps, CanOpenInGoogleMaps));
        private MvxCommand openInGoogleMapsCommand;

        /// <summary>
        /// These two commands pick from a selected list (which populates the location(s)), and then once the location are selected
        /// displays them in the *location(s)*
        /// </summary>
        public MvxCommand SelectLocationCommand  => selectLocationCommand ?? 
                                                    (selectLocationCommand = new MvxCommand(async () => await SelectLocation()));
        private MvxCommand selectLocationCommand;

        public MvxCommand ToggleGeocoordinatesDisplayCommand => toggleGeocoordinatesDisplayCommand ?? 
                                                                (toggleGeocoordinatesDisplayCommand = new MvxCommand(() => ToggleGeocoordinatesDisplay()));
        private MvxCommand toggleGeocoordinatesDisplayCommand;

        /// <summary>
        /// Clears both the typed location fields and the stored location of every affected image.
        /// </summary>
        public MvxCommand ClearLocationFilterCommand => clearLocationFilterCommand ??
                                                        (clearLocationFilterCommand = new MvxCommand(async () => await ClearLocation()));
        private MvxCommand clearLocationFilterCommand;

        /// <summary>
        /// Saves the address and GPS detail panel; invalid coordinates show an alert and nothing is
        /// stored.
        /// </summary>
        public MvxCommand SaveLocationDetailsCommand => saveLocationDetailsCommand ??
                                                        (saveLocationDetailsCommand = new MvxCommand(async () => await SaveLocationDetails()));
        private MvxCommand saveLocationDetailsCommand;
    }
}
