/*
 * Holds the state of a photo viewer info tab that edits title, description, date, keywords and
 * location for one selected image or for a whole set of images at once. Two flags, EditAllMode and
 * BatchTaggingMode, choose the scope: when either is on, edits and the "multiple values" watermark
 * texts apply to every image in the images list, otherwise only to the selected image. Computed
 * properties derive labels and visibility from these flags and the image count. Setters that
 * change bound state raise change notifications by hand for the properties that depend on them.
 * The commands are created lazily and hand work to methods defined elsewhere in this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
{
    private IKeywordService keywordService;

    private INordetiaImageService imageService;

    private IDialogService dialogService;

    private ILocationApi locationApi;

    private readonly ILicenseManagerService licenseManager;

    /// <summary>
    /// Static, so one logger is shared by every instance of this view model.
    /// </summary>
    private static ILogger logger;

    /// <summary>
    /// The full set of images the tab can edit; GetTargetImages, the count-based labels and
    /// GetPrimaryImage all read this list.
    /// </summary>
    private List<NordetiaImage> images;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private NordetiaImage selectedImage;

    private EntityCollectionView<TrackedKeyword> allKeywordsView;

    private EntityCollectionView<TrackedNordetiaImageKeyword> associatedKeywordsView;

    private CancellationTokenSource cancellationSource;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool isInitialized;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private IPhotoViewerInfoTabParent parent;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool batchTaggingMode;

    private bool editAllMode;

    /// <summary>
    /// The three keyword collections are readonly, so bindings keep the same instances for the life
    /// of the view model and only their contents change.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly MvxObservableCollection<CommonKeywordItemViewModel> associatedKeywords;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly MvxObservableCollection<CommonKeywordItemViewModel> allKeywords;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly MvxObservableCollection<string> allKeywordStrings;

    private bool displayAllKeywords;

    private string keywordSearchField;

    /// <summary>
    /// The location collections are also readonly and feed the location search and suggestion UI.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly MvxObservableCollection<string> filteredLocations;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly MvxObservableCollection<MapDisplayComponents> suggestedLocations;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string locationChangeTrackerText;

    private MapDisplayComponents selectedLocation;

    private bool displaySuggestedLocationPopup;

    private MapDisplayComponents locationInfo;

    private bool displayGeocoordinates;

    private string locationSearchField;

    private bool isConnectedToInternet;

    private string appliedTitle;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string imageTitleField;

    private string appliedDescription;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string imageDescriptionField;

    /// <summary>
    /// Updated by the ImageDateField setter to the date it has just written to the target images.
    /// </summary>
    private DateTime? appliedDate;

    /// <summary>
    /// Backing field of ImageDateField; the setter compares incoming values against it to skip
    /// writes that change nothing.
    /// </summary>
    private DateTime? imageDate;

    private MvxCommand saveImageTitleCommand;

    private MvxCommand saveImageDescriptionCommand;

    private MvxCommand setEditSingleModeCommand;

    private MvxCommand setEditAllModeCommand;

    private MvxCommand toggleKeywordViewCommand;

    private MvxCommand keywordFilterEnterPressedCommand;

    private MvxCommand locationFilterEnterPressedCommand;

    private MvxCommand selectLocationCommand;

    private MvxCommand toggleGeocoordinatesDisplayCommand;

    private MvxCommand clearLocationFilterCommand;

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private NordetiaImage GetSelectedImage()
    {
        return selectedImage;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSelectedImage(NordetiaImage value)
    {
        selectedImage = value;
    }

    /// <summary>
    /// Decides which images an edit touches: only the selected image in single mode, every image in
    /// EditAllMode or BatchTaggingMode.
    /// </summary>
    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<NordetiaImage> GetTargetImages()
    {
        if (!EditAllMode && !BatchTaggingMode)
        {
            // Wraps the selected image in a new one-item list, so the result here holds one entry
            // even when the selected image is null.
            return new List<NordetiaImage> { GetSelectedImage() };
        }
        // Returns the images field itself rather than a copy, so callers see and change the same
        // list.
        return images;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<long> GetImageIds()
    {
        // Projects the current target images to their ids, so the result follows the same mode
        // rules as GetTargetImages.
        return GetTargetImages().Select((NordetiaImage i) => i.Id).ToList();
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private NordetiaImage GetPrimaryImage()
    {
        // Falls back to the first image when none is selected; First throws
        // InvalidOperationException if images is then empty.
        return GetSelectedImage() ?? images.First();
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool GetIsInitialized()
    {
        return isInitialized;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetIsInitialized(bool value)
    {
        isInitialized = value;
    }

    public IPhotoViewerInfoTabParent Parent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return parent;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            parent = value;
        }
    }

    public bool BatchTaggingMode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return batchTaggingMode;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            batchTaggingMode = value;
        }
    }

    public bool EditAllMode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return editAllMode;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            editAllMode = value;
            // Blocks the calling thread until the location filter has been reapplied for the new
            // mode, so location state matches the scope as soon as the setter returns; no change
            // notification is raised for EditAllMode itself.
            ApplyLocationFilterAsync().Wait();
        }
    }

    public bool ShowEditAllToggle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // The toggle is hidden during batch tagging and needs more than one image: for example
            // 3 images with batch tagging off gives true, 1 image gives false.
            if (!BatchTaggingMode)
            {
                return images.Count > 1;
            }
            return false;
        }
    }

    /// <summary>
    /// Mirrors BatchTaggingMode directly.
    /// </summary>
    public bool ShowTaggingNPhotos => BatchTaggingMode;

    public string EditAllPhotosText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Both count labels insert images.Count into a localized format string.
            return string.Format(Strings.PhotoViewer_InfoTab_EditAllPhotos_Label, images.Count);
        }
    }

    public string TaggingNPhotosText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return string.Format(Strings.PhotoViewer_InfoTab_TagNPhotos_Label, images.Count);
        }
    }

    /// <summary>
    /// The time picker shows in single mode, and in a multi-image mode only when the list holds
    /// exactly one image, since a single time cannot fit several photos.
    /// </summary>
    public bool ShowTimePicker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (!EditAllMode && !BatchTaggingMode)
            {
                return true;
            }
            return images.Count == 1;
        }
    }

    public string DateTimeLabelText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Without the time picker the label names only the date; with it, date and time.
            if (!ShowTimePicker)
            {
                return Strings.PhotoViewer_InfoTab_Date_Label;
            }
            return Strings.PhotoViewer_InfoTab_DateAndTime_Label;
        }
    }

    public MvxObservableCollection<CommonKeywordItemViewModel> AssociatedKeywords
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return associatedKeywords;
        }
    }

    public MvxObservableCollection<CommonKeywordItemViewModel> AllKeywords
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return allKeywords;
        }
    }

    public MvxObservableCollection<string> AllKeywordStrings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return allKeywordStrings;
        }
    }

    public string SelectedPerson
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // Write-only: assigning a value starts AddTagAsync and returns without awaiting it, so
            // the tag is added after the setter finishes.
            AddTagAsync(value);
        }
    }

    public bool DisplayEmptyAssociatedKeywords
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // This and DisplayAssociatedKeywords are mutually exclusive on the keyword count, and
            // both are false while the full keyword list is shown.
            if (AssociatedKeywords.Count < 1)
            {
                return !DisplayAllKeywords;
            }
            return false;
        }
    }

    public bool DisplayAssociatedKeywords
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (AssociatedKeywords.Count > 0)
            {
                return !DisplayAllKeywords;
            }
            return false;
        }
    }

    public bool DisplayAllKeywords
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return displayAllKeywords;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private set
        {
            // The two dependent properties are raised by hand because their getters read
            // DisplayAllKeywords and would otherwise not refresh in the view.
            SetProperty(ref displayAllKeywords, value, "DisplayAllKeywords");
            RaisePropertyChanged("DisplayEmptyAssociatedKeywords");
            RaisePropertyChanged("DisplayAssociatedKeywords");
        }
    }

    public string KeywordSearchField
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return keywordSearchField;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetProperty(ref keywordSearchField, value, "KeywordSearchField");
        }
    }

    public string AssociatedKeywordLabelText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (EditAllMode || BatchTaggingMode)
            {
                // Counts through Parent.ImagesCount rather than images.Count; a null Parent gives
                // 0. For example, EditAllMode with a parent holding 4 images gives the multi-photo
                // label, and a null Parent gives the single-photo one.
                var num = ((Parent != null) ? new int?(Parent.ImagesCount) : ((int?)null)) ?? 0;
                if (num > 1)
                {
                    return Strings.PhotoViewer_InfoTab_AssociatedKeywordMultiPhoto_Label;
                }
            }
            return Strings.PhotoViewer_InfoTab_AssociatedKeywordSinglePhoto_Label;
        }
    }

    public MvxObservableCollection<string> FilteredLocations
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return filteredLocations;
        }
    }

    public MvxObservableCollection<MapDisplayComponents> SuggestedLocations
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return suggestedLocations;
        }
    }

    public string LocationChangeTrackerText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return locationChangeTrackerText;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // Plain assignment with no change notification.
            locationChangeTrackerText = value;
        }
    }

    public MapDisplayComponents SelectedLocation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return selectedLocation;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetProperty(ref selectedLocation, value, "SelectedLocation");
        }
    }

    /// <summary>
    /// Computed from the collection count; it raises no notification of its own, so a view must be
    /// told to refresh it elsewhere.
    /// </summary>
    public bool DisplaySuggestedLocation => SuggestedLocations.Count > 0;

    public bool DisplayAssociatedLocation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // No location means nothing to show; in a multi-image mode a location shows only when
            // all target images agree on it.
            if (LocationInfo != null)
            {
                if (EditAllMode || BatchTaggingMode)
                {
                    return !HasDifferentLocations();
                }
                return true;
            }
            return false;
        }
    }

    public bool DisplaySuggestedLocationPopup
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return displaySuggestedLocationPopup;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetProperty(ref displaySuggestedLocationPopup, value, "DisplaySuggestedLocationPopup");
        }
    }

    public MapDisplayComponents LocationInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return locationInfo;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // DisplayAssociatedLocation reads LocationInfo, so it is raised after every
            // assignment, and MarkLocationChanged runs on each set.
            SetProperty(ref locationInfo, value, "LocationInfo");
            RaisePropertyChanged("DisplayAssociatedLocation");
            MarkLocationChanged();
        }
    }

    public bool DisplayGeocoordinates
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return displayGeocoordinates;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private set
        {
            SetProperty(ref displayGeocoordinates, value, "DisplayGeocoordinates");
        }
    }

    public string LocationSearchField
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return locationSearchField;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetProperty(ref locationSearchField, value, "LocationSearchField");
        }
    }

    public string LocationWatermarkText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // The multiple-locations text needs three things at once: a multi-image mode, at least
            // one image with a location, and locations that differ; otherwise the plain prompt is
            // shown.
            if ((EditAllMode || BatchTaggingMode) && !AllImagesLackLocation() && HasDifferentLocations())
            {
                return Strings.PhotoViewer_InfoTab_MultipleLocations_Text;
            }
            return Strings.PhotoViewer_InfoTab_EnterALocation_Text;
        }
    }

    public string LocationEmptyMapText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Uses the same condition as LocationWatermarkText, so the map placeholder and the
            // search watermark always agree.
            if ((EditAllMode || BatchTaggingMode) && !AllImagesLackLocation() && HasDifferentLocations())
            {
                return Strings.PhotoViewer_InfoTab_MultipleLocations_Text;
            }
            return Strings.PhotoViewer_InfoTab_Empty_Location_Text;
        }
    }

    public bool IsConnectedToInternet
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return isConnectedToInternet;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetProperty(ref isConnectedToInternet, value, "IsConnectedToInternet");
        }
    }

    public string ImageTitleField
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return imageTitleField;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // Stores the typed text only, raising no notification and writing nothing to the
            // images; ImageDescriptionField below behaves the same way.
            imageTitleField = value;
        }
    }

    public string ImageTitleWatermarkText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Same three-part rule as the location watermark, applied to titles: multi-image mode,
            // not all titles empty, and titles that differ.
            if ((EditAllMode || BatchTaggingMode) && !AreAllTitlesEmpty() && HasDifferentTitles())
            {
                return Strings.PhotoViewer_InfoTab_MultipleTitles_Text;
            }
            return Strings.PhotoViewer_InfoTab_EnterATitle_Text;
        }
    }

    public string ImageDescriptionField
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return imageDescriptionField;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            imageDescriptionField = value;
        }
    }

    public string ImageDescriptionWatermarkText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Same three-part rule again, applied to descriptions.
            if ((EditAllMode || BatchTaggingMode) && !AreAllDescriptionsEmpty() && HasDifferentDescriptions())
            {
                return Strings.PhotoViewer_InfoTab_MultipleDescriptions_Text;
            }
            return Strings.PhotoViewer_InfoTab_EnterADescription_Text;
        }
    }

    public DateTime? ImageDateField
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return imageDate;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // Continues only when the nullability changes or both values exist and differ; for
            // example null to a date, or a date to null, passes, while null to null returns at
            // once.
            if (value.HasValue != imageDate.HasValue || (value.HasValue && value.GetValueOrDefault() != imageDate.GetValueOrDefault()))
            {
                // The targets are read before imageDate changes, so the edit scope reflects the
                // current mode flags.
                List<NordetiaImage> list = GetTargetImages();
                // Tells each image whether this is a one-image edit; with EditAllMode on and 5
                // images this is false for all five.
                bool isSingleImageEdit = list.Count == 1;
                imageDate = value;
                foreach (NordetiaImage item in list)
                {
                    item.SetImageDate(imageDate, isSingleImageEdit);
                    // Parent must be set here, because every changed image is reported to it under
                    // the date-taken section.
                    Parent.NotifyMetadataChanged(item, MetadataSections.DateTimeTaken);
                }
                // Posts HandleImageChanged to the current synchronization context so it runs after
                // this setter returns; this needs a non-null SynchronizationContext.Current, such
                // as on the UI thread.
                SynchronizationContext.Current.Post(HandleImageChanged, null);
                appliedDate = imageDate;
                // Raises the dependent names rather than ImageDateField itself, so bindings read
                // the new date through SelectedDate and the format string.
                RaisePropertyChanged("SelectedDate");
                RaisePropertyChanged("DateTimeFormatString");
            }
        }
    }

    public string ImageDateWatermarkText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Same three-part rule, applied to dates.
            if ((EditAllMode || BatchTaggingMode) && !AreAllDatesEmpty() && HasDifferentDates())
            {
                return Strings.PhotoViewer_InfoTab_MultipleDates_Text;
            }
            return Strings.PhotoViewer_InfoTab_EnterADate_Text;
        }
    }

    public string DateTimeFormatString
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // The full pattern with seconds is used only when the time picker shows and the
            // current date carries a time part; otherwise the format is date only.
            if (ShowTimePicker && DateTimeExtensions.HasTime(ImageDateField))
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            return "yyyy-MM-dd";
        }
    }

    /// <summary>
    /// Each command is built on first access and cached in its field, so later reads return the
    /// same instance.
    /// </summary>
    public MvxCommand SaveImageTitleCommand => saveImageTitleCommand ?? (saveImageTitleCommand = new MvxCommand(delegate
    {
        // Runs ReloadInfo when the command executes.
        ReloadInfo();
    }));

    public MvxCommand SaveImageDescriptionCommand => saveImageDescriptionCommand ?? (saveImageDescriptionCommand = new MvxCommand(delegate
    {
        // Runs CommitEdits when the command executes.
        CommitEdits();
    }));

    public MvxCommand SetEditSingleModeCommand => setEditSingleModeCommand ?? (setEditSingleModeCommand = new MvxCommand(delegate
    {
        // Runs UseSingleEditMode when the command executes.
        UseSingleEditMode();
    }));

    public MvxCommand SetEditAllModeCommand => setEditAllModeCommand ?? (setEditAllModeCommand = new MvxCommand(delegate
    {
        // Runs UseAllEditMode when the command executes.
        UseAllEditMode();
    }));

    public MvxCommand ToggleKeywordViewCommand => toggleKeywordViewCommand ?? (toggleKeywordViewCommand = new MvxCommand(delegate
    {
        // Runs ApplyPendingChanges when the command executes.
        ApplyPendingChanges();
    }));

    public MvxCommand KeywordFilterEnterPressedCommand => keywordFilterEnterPressedCommand ?? (keywordFilterEnterPressedCommand = new MvxCommand(delegate
    {
        // Starts SaveImageAsync without awaiting it.
        SaveImageAsync();
    }));

    public MvxCommand LocationFilterEnterPressedCommand => locationFilterEnterPressedCommand ?? (locationFilterEnterPressedCommand = new MvxCommand(delegate
    {
        // Starts RefreshKeywordsAsync without awaiting it.
        RefreshKeywordsAsync();
    }));

    public MvxCommand SelectLocationCommand => selectLocationCommand ?? (selectLocationCommand = new MvxCommand(delegate
    {
        // Starts ReloadTitlesAsync without awaiting it.
        ReloadTitlesAsync();
    }));
}
}
