/*
 * Runs a photo search screen. It holds the user's filters (keywords, people, groups, dates, file
 * types, text, base folder), restores them from or saves them to the workspace state, and runs
 * each search on a background task. Initialize applies navigation parameters or saved state once.
 * ViewAppearing builds sorted live views over keywords, identified people and groups and mirrors
 * them into string lists, and ViewDisappearing tears those views down. ViewAppeared creates the
 * count pane and results child view models, which UpdateFilters then fills with deduplicated,
 * capped results that the export, report, slideshow, viewer and rotate commands act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Search;
using Zejji.Entity;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Commands;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model used to organise the search criteria for a user visible
    /// search
    /// </summary>
    public class SearchViewModel : WorkspaceViewModel<SearchViewModelParameters, Search.SearchViewModelState>, ISearchParentViewModel
    {
        /// <summary>
        /// Logger to use for this class.
        /// </summary>
        private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sorted list of all keywords
        /// </summary>
        public MvxObservableCollection<string> AllKeywords { get; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the selected keywords.
        /// </summary>
        public MvxObservableCollection<string> KeywordFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the selected keywords to be withheld.
        /// </summary>
        public MvxObservableCollection<string> KeywordExclusionFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted list of all people that are identified
        /// </summary>       
        public MvxObservableCollection<string> AllIdentifiedPeople { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the identified people.
        /// </summary>
        public MvxObservableCollection<string> PeopleFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the identified people to be withheld.
        /// </summary>
        public MvxObservableCollection<string> PeopleExclusionFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted list of all groups.
        /// </summary>       
        public MvxObservableCollection<string> AllGroups { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the selected groups.
        /// </summary>
        public MvxObservableCollection<string> GroupsFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Sorted List of the groups to be withheld.
        /// </summary>
        public MvxObservableCollection<string> GroupsExclusionFilter { get; set; } = new MvxObservableCollection<string>();

        /// <summary>
        /// Whether to include JPEG files in the search.
        /// </summary>
        private bool keepJpeg = true;
        /// <summary>
        /// Whether to include png files in the search.
        /// </summary>
        private bool keepPng = true;
        /// <summary>
        /// Whether to include TIFF files in the search.
        /// </summary>
        private bool keepTiff = true;
        /// <summary>
        /// Whether to include HEIC files in the search.
        /// </summary>
        private bool keepHeic = true;
        /// <summary>
        /// Whether to include raw files in the search.
        /// </summary>
        private bool keepRaw = true;
        /// <summary>
        /// Whether to show raw files in the results.
        /// </summary>
        private bool showRaw = true;

        /// <summary>
        /// The date to use to filter the results. 
        /// The tool will return photos that were created after
        /// this date
        /// </summary>
        private DateTime? startDate = default(DateTime?);
        /// <summary>
        /// The date to use to filter the results.
        /// The tool will return photos that were created before
        /// this date.
        /// </summary>
        private DateTime? endDate = default(DateTime?);

        /// <summary>
        /// Each file-type flag starts true, so a new search includes every listed type until the
        /// user or saved state turns one off; UpdateFilters turns the true flags into the list of
        /// included image file types.
        /// </summary>
        public bool KeepJpeg { get => keepJpeg; set => SetProperty(ref keepJpeg, value); }
        public bool KeepPng { get => keepPng; set => SetProperty(ref keepPng, value); }
        public bool KeepTiff { get => keepTiff; set => SetProperty(ref keepTiff, value); }
        public bool KeepHeic { get => keepHeic; set => SetProperty(ref keepHeic, value); }
        public bool KeepRaw { get => keepRaw; set => SetProperty(ref keepRaw, value); }
        /// <summary>
        /// Its starting value comes from whether the licence supports scanning RAW files, set
        /// directly on the field in the constructor.
        /// </summary>
        public bool ShowRaw { get => showRaw; set => SetProperty(ref showRaw, value); }
        /// <summary>
        /// Both dates are null when no bound applies; UpdateFilters passes them as the criteria's
        /// StartTime and EndTime, and ClearFilters resets both to null.
        /// </summary>
        public DateTime? StartDate { get => startDate; set => SetProperty(ref startDate, value); }
        public DateTime? EndDate { get => endDate; set => SetProperty(ref endDate, value); }

        /// <summary>
        /// Maximum number of results that can be displayed given the current version
        /// </summary>      
        private const int MAX_RESULTS = 25000;

        /// <summary>
        /// Used by UpdateSearchResultsView to build the folder or list results view model for the
        /// chosen style.
        /// </summary>
        private IMvxViewModelLoader viewModelLoader;
        /// <summary>
        /// Created afresh in ViewAppeared, so it is null until the view first appears;
        /// ClearFilters, UpdateFilters and ActiveSearchResultsChanged all update it and need that
        /// to have happened.
        /// </summary>
        private SearchCountPaneViewModel countPaneViewModel;
        /// <summary>
        /// Replaced whenever the view appears or the style changes; ProcessingSearchRequest,
        /// SelectedItems and the active result set all read through it.
        /// </summary>
        private SearchResultsBaseViewModel searchResultsViewModel;
        /// <summary>
        /// Initialize sets folder view and UpdateSearchResultStyle changes it, so each later
        /// ViewAppeared recreates the layout the user last picked.
        /// </summary>
        private SearchResultStyle selectedSearchResultStyle;

        private INordetiaImageKeywordService nordetiaImageKeywordService;
        private IFaceService faceService;
        private IApplicationManagerService applicationManagerService;
        private IImageFileService imageFileService;
        private ILibraryService libraryService;
        private IDialogService dialogService;
        private ILicenseManagerService licenseManagerService;
        private ISettingsService settingsService;
        private IPhotoHtmlReportService photoHtmlReportService;
        private IPhotoHtmlSlideshowService photoHtmlSlideshowService;
        private IPlatformServices platformServices;
        /// <summary>
        /// Live sorted views over the data provider's tracked entities; created in ViewAppearing,
        /// disposed and nulled in ViewDisappearing, with their change events mirrored into
        /// AllKeywords, AllIdentifiedPeople and AllGroups.
        /// </summary>
        private EntityCollectionView<TrackedKeyword> allKeywordsView;
        private EntityCollectionView<TrackedPerson> allIdentifiedPeopleView;
        private EntityCollectionView<TrackedPersonGroup> allGroupsView;
        /// <summary>
        /// Source for the search that is running, or null when none is; a finishing search clears
        /// it only if it still holds that search's own instance, so an older search cannot reset
        /// state owned by a newer one.
        /// </summary>
        private CancellationTokenSource searchCancelTokenSource;
        /// <summary>
        /// The filter used to search for image files.
        /// </summary>
        private ImageFileSearchCriteria latestUsedFileSearchCriteria;

        /// <summary>
        /// Initialize writes these text fields directly from the saved state, so no property change
        /// notification is raised for them at that point.
        /// </summary>
        private string nameFilterText;
        private string metadataFilterText;
        private string locationFilterText;
        /// <summary>
        /// Face and duplicate options go straight into the search criteria; ClearFilters resets
        /// them all to false.
        /// </summary>
        private bool includePhotosWithZeroFaces;
        private bool includeAllSelectedPeople;
        private bool includePhotosWithOnlyPeople;
        private bool includePhotosWithUntaggedFaces;
        private bool duplicatesOnly;

        /// <summary>
        /// The folder limits the search only while isBaseDirectorySet is true; otherwise the
        /// criteria and saved state get null.
        /// </summary>
        private string searchBaseDirectory;
        private bool isBaseDirectorySet;
        /// <summary>
        /// Starts as an empty list so ViewAppeared can hand it to a new results view model before
        /// any search has run; UpdateFilters later replaces the instance rather than editing it.
        /// </summary>
        private ICollection<SearchResultItem> searchResults = new List<SearchResultItem>();
        private bool processingSearchRequest;

        public string NameFilterText { get => nameFilterText; set => SetProperty(ref nameFilterText, value); }

        public string MetadataFilterText { get => metadataFilterText; set => SetProperty(ref metadataFilterText, value); }

        public string LocationFilterText { get => locationFilterText; set => SetProperty(ref locationFilterText, value); }

        public bool IncludePhotosWithZeroFaces { get => includePhotosWithZeroFaces; set => SetProperty(ref includePhotosWithZeroFaces, value); }

        public bool IncludeAllSelectedPeople { get => includeAllSelectedPeople; set => SetProperty(ref includeAllSelectedPeople, value); }

        public bool IncludePhotosWithOnlyPeople { get => includePhotosWithOnlyPeople; set => SetProperty(ref includePhotosWithOnlyPeople, value); }

        public bool IncludePhotosWithUntaggedFaces { get => includePhotosWithUntaggedFaces; set => SetProperty(ref includePhotosWithUntaggedFaces, value); }

        public bool DuplicatesOnly { get => duplicatesOnly; set => SetProperty(ref duplicatesOnly, value); }

        public string SearchBaseDirectory { get => searchBaseDirectory; set => SetProperty(ref searchBaseDirectory, value); }

        public bool IsBaseDirectorySet { get => isBaseDirectorySet; set => SetProperty(ref isBaseDirectorySet, value); }

        /// <summary>
        /// Busy flag shared by searches, reports and slideshows; the setter also pushes the value
        /// to the results view model.
        /// </summary>
        public bool ProcessingSearchRequest
        {
            get => processingSearchRequest; set
            {
                SetProperty(ref processingSearchRequest, value);
                // searchResultsViewModel must exist before this runs, which holds once
                // ViewAppeared has created it.
                searchResultsViewModel.IsExecutingSearch = value;
            }
        }

        /// <summary>
        /// The selection lives in the results view model; this is null until ViewAppeared has
        /// created one.
        /// </summary>
        public ICollection<SearchResultItem> SelectedItems => searchResultsViewModel?.SelectedItems;

        /// <summary>
        /// Each lazily built command is created on first read and kept in its backing field,
        /// declared near the end of the class, so bindings receive the same instance.
        /// </summary>
        public MvxCommand ClearFiltersCommand => clearFiltersCommand ?? (clearFiltersCommand = new MvxCommand(() => ClearFilters()));
        public MvxCommand ClearBaseDirectoryCommand => clearBaseDirectoryCommand = new MvxCommand(() => ClearBaseDirectory());
        public MvxCommand SearchCommand => searchCommand ?? (searchCommand = new MvxCommand(() => Search()));
        public MvxCommand SelectSearchFolderCommand => selectSearchFolderCommand ?? (selectSearchFolderCommand = new MvxCommand(() => SelectSearchFolder()));
        /// <summary>
        /// The async lambda runs inside MvxCommand's synchronous action, so Execute returns to its
        /// caller as soon as the awaited method first yields.
        /// </summary>
        public MvxCommand ExportSelectedCommand => exportSelectedCommand ?? (exportSelectedCommand = new MvxCommand(async () => await ExportSelectedAsync()));
        public MvxCommand ExportAllCommand => exportAllCommand ?? (exportAllCommand = new MvxCommand(async () => await ExportAllAsync()));
        public MvxCommand ReportSelectedCommand => reportSelectedCommand ?? (reportSelectedCommand = new MvxCommand(async () => await ReportSelectedAsync()));
        public MvxCommand ReportAllCommand => reportAllCommand ?? (reportAllCommand = new MvxCommand(async () => await ReportAllAsync()));
        public MvxCommand SlideshowSelectedCommand => slideshowSelectedCommand ?? (slideshowSelectedCommand = new MvxCommand(async () => await SlideshowSelectedAsync()));
        public MvxCommand SlideshowAllCommand => slideshowAllCommand ?? (slideshowAllCommand = new MvxCommand(async () => await SlideshowAllAsync()));
        public MvxCommand OpenSelectedInNordetiaViewerCommand => openSelectedInNordetiaViewerCommand ?? (openSelectedInNordetiaViewerCommand = new MvxCommand(async () => await OpenSelectedInNordetiaViewerAction()));
        /// <summary>
        /// Rotation through these commands touches only the selection; RotateSelectedImages returns
        /// at once when nothing is selected.
        /// </summary>
        public MvxCommand RotateImageLeftCommand =>
            rotateImageLeftCommand ?? (rotateImageLeftCommand = new MvxCommand(async () => await RotateSelectedImages(RotationDirection.CCW90)));
        public MvxCommand RotateImageRightCommand =>
            rotateImageRightCommand ?? (rotateImageRightCommand = new MvxCommand(async () => await RotateSelectedImages(RotationDirection.CW90)));
        /// <summary>
        /// False when there is no results view model or its selection is empty;
        /// SelectedItemsChanged and ClearResults raise change notifications for it.
        /// </summary>
        public bool OneOrMoreAreSelected => SelectedItems != null && SelectedItems.Any();

        /// <summary>
        /// False when the results view model or its active results are missing or empty;
        /// ActiveSearchResultsChanged and ClearResults raise notifications for it.
        /// </summary>
        public bool AnySearchResults => searchResultsViewModel?.ActiveSearchResults?.Any() ?? false;

        /// <summary>
        /// Queues the work on the thread pool, which then marshals the open action back to the main
        /// thread, so Execute returns immediately while navigation still runs on the main thread.
        /// </summary>
        public MvxCommand OpenAllInNordetiaViewerCommand =>
            openAllInNordetiaViewerCommand ?? (openAllInNordetiaViewerCommand = new MvxCommand(() => Task.Run(() => InvokeOnMainThread(async () => await OpenAllInNordetiaViewerAction()))));

        /// <summary>
        /// Stores the injected services and sets the top navigation type; child view models are not
        /// created here but in ViewAppeared.
        /// </summary>
        public SearchViewModel(
                INordetiaImageKeywordService nordetiaImageKeywordService,
                IFaceService faceService,
                IApplicationManagerService applicationManagerService,
                IImageFileService imageFileService,
                IDialogService dialogService,
                ILibraryService libraryService,
                IMvxViewModelLoader viewModelLoader,
                ILicenseManagerService licenseManagerService,
                ISettingsService settingsService,
                IPhotoHtmlReportService photoHtmlReportService,
                IPhotoHtmlSlideshowService photoHtmlSlideshowService,
                IPlatformServices platformServices)
        {
            topNavViewModelType = typeof(CommonTopNavViewModel);

            this.nordetiaImageKeywordService = nordetiaImageKeywordService;
            this.applicationManagerService = applicationManagerService;
            this.imageFileService = imageFileService;
            this.dialogService = dialogService;
            this.libraryService = libraryService;
            this.faceService = faceService;
            this.viewModelLoader = viewModelLoader;
            this.licenseManagerService = licenseManagerService;
            this.settingsService = settingsService;
            this.photoHtmlReportService = photoHtmlReportService;
            this.photoHtmlSlideshowService = photoHtmlSlideshowService;
            this.platformServices = platformServices;
            // Written to the field, not the property, so no change notification is raised; RAW
            // results are shown only when the licence supports scanning RAW files.
            showRaw = licenseManagerService.IsFeatureSupported(SupportedFeature.ScanRAWFiles);
        }

        /// <summary>
        /// Guards Initialize so parameters or saved state are applied only on the first call.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Set when navigation parameters were supplied; ViewAppeared starts a search whenever it
        /// is true.
        /// </summary>
        private bool _executeSearchOnInitiate = false;

        public override async Task Initialize()
        {

            // The base class Initialize() will reload the WorkspaceState (which overwrites the current SearchViewModelState).
            // We ignore any SearchViewModelState state that's been specified in the ParameterViewModel when showing this ViewModel 
            // if it has already been initialized previously. Only on the first initialisation do we want to apply the 
            // ParameterViewModelState data.
            if (_isInitialized == false)
            {
                _isInitialized = true;

                // It __can__ be sensible to have parameters... if 
                // search is opened with arguments...
                if (Parameter.HasParameters())
                {
                    // A null or empty folder parameter leaves the base directory settings as they
                    // were.
                    if (!string.IsNullOrEmpty(Parameter.SearchFolder))
                    {
                        SearchBaseDirectory = Parameter.SearchFolder;
                        IsBaseDirectorySet = true;
                    }

                    // Names are added as given, with no check for duplicates or for names already
                    // in PeopleFilter.
                    if (Parameter.IncludedPeople != null)
                    {
                        foreach (var personName in Parameter.IncludedPeople)
                        {
                            PeopleFilter.Add(personName);
                        }
                    }

                    if (Parameter.IncludedGroups != null)
                    {
                        foreach (var groupName in Parameter.IncludedGroups)
                        {
                            GroupsFilter.Add(groupName);
                        }
                    }

                    // Deferred to ViewAppeared because the count pane and results view model that
                    // UpdateFilters writes to do not exist yet.
                    _executeSearchOnInitiate = true;
                }
                else
                {
                    // Without parameters the last saved state is restored; these three assignments
                    // bypass SetProperty, while the properties set below notify the view.
                    nameFilterText = WorkspaceState.NameFilter;
                    metadataFilterText = WorkspaceState.MetadataFilter;
                    locationFilterText = WorkspaceState.LocationFilter;

                    if (!string.IsNullOrEmpty(WorkspaceState.SearchInFolder))
                    {
                        SearchBaseDirectory = WorkspaceState.SearchInFolder;
                        IsBaseDirectorySet = true;
                    }

                    KeepJpeg = WorkspaceState.KeepJpeg;
                    KeepPng = WorkspaceState.KeepPng;
                    KeepTiff = WorkspaceState.KeepTiff;
                    KeepHeic = WorkspaceState.KeepHeic;
                    KeepRaw = WorkspaceState.KeepRaw;
                    IncludePhotosWithZeroFaces = WorkspaceState.IncludePhotosWithZeroFaces;
                    IncludeAllSelectedPeople = WorkspaceState.IncludeAllSelectedPeople;
                    IncludePhotosWithOnlyPeople = WorkspaceState.IncludePhotosWithOnlyPeople;
                    IncludePhotosWithUntaggedFaces = WorkspaceState.IncludePhotosWithUntaggedFaces;
                    DuplicatesOnly = WorkspaceState.DuplicatesOnly;

                    // Each saved list is added only when present and non-empty, so a null list
                    // leaves the matching filter as it was.
                    if (WorkspaceState.IncludePeople != null && WorkspaceState.IncludePeople.Any())
                    {
                        PeopleFilter.AddRange(WorkspaceState.IncludePeople);
                    }

                    if (WorkspaceState.ExcludePeople != null && WorkspaceState.ExcludePeople.Any())
                    {
                        PeopleExclusionFilter.AddRange(WorkspaceState.ExcludePeople);
                    }

                    if (WorkspaceState.IncludeGroups != null && WorkspaceState.IncludeGroups.Any())
                    {
                        GroupsFilter.AddRange(WorkspaceState.IncludeGroups);
                    }

                    if (WorkspaceState.ExcludeGroups != null && WorkspaceState.ExcludeGroups.Any())
                    {
                        GroupsExclusionFilter.AddRange(WorkspaceState.ExcludeGroups);
                    }

                    if (WorkspaceState.IncludeKeywords != null && WorkspaceState.IncludeKeywords.Any())
                    {
                        KeywordFilter.AddRange(WorkspaceState.IncludeKeywords);
                    }

                    if (WorkspaceState.ExcludeKeywords != null && WorkspaceState.ExcludeKeywords.Any())
                    {
                        KeywordExclusionFilter.AddRange(WorkspaceState.ExcludeKeywords);
                    }

                    // A missing saved date keeps the current value rather than overwriting it with
                    // null.
                    if (WorkspaceState.StartDate.HasValue)
                        StartDate = WorkspaceState.StartDate;

                    if (WorkspaceState.Enddate.HasValue)
                        EndDate = WorkspaceState.Enddate;
                }

                // Every first initialisation starts in folder view; the style is not read from the
                // saved state.
                selectedSearchResultStyle = SearchResultStyle.FolderView;

                await base.Initialize();
            }
        }

        /// <summary>
        /// Builds three live sorted views and copies their current contents into the bound string
        /// lists; the CollectionChanged handlers keep the lists in step until ViewDisappearing
        /// detaches them.
        /// </summary>
        public override void ViewAppearing()
        {
            
            // The filter accepts every keyword; sorting by Text ascending keeps AllKeywords in the
            // same order as the view, which the index-based Add and Remove handling depends on.
            allKeywordsView = new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords, k => true);
            allKeywordsView.SortDescriptions.Add(new SortDescription("Text", ListSortDirection.Ascending));
            allKeywordsView.CollectionChanged += AllKeywordsView_CollectionChanged;

            // Cleared first because the view can appear several times and each time the list is
            // rebuilt from the new view.
            AllKeywords.Clear();
            foreach (TrackedKeyword keyword in allKeywordsView)
            {
                AllKeywords.Add(keyword.Text);
            }

            // Only people whose status is Identified are listed, sorted by Name.
            allIdentifiedPeopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p => p.IdentificationStatus == Repository.Models.PersonIdentificationStatus.Identified);
            allIdentifiedPeopleView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            allIdentifiedPeopleView.CollectionChanged += AllIdentifiedPeopleView_CollectionChanged;
                       
            AllIdentifiedPeople.Clear();
            foreach (TrackedPerson tp in allIdentifiedPeopleView)
            {
                AllIdentifiedPeople.Add(tp.Name);
            }

            // Changes to this view are handled by a full rebuild instead of index deltas.
            allGroupsView = new EntityCollectionView<TrackedPersonGroup>(NordetiaDataProvider.Groups, k => true);
            allGroupsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            allGroupsView.CollectionChanged += AllGroupsView_CollectionChanged;

            AllGroups.Clear();
            foreach (TrackedPersonGroup group in allGroupsView)
            {
                AllGroups.Add(group.Name);
            }
        }
        /// <summary>
        /// Unsubscribes before disposing so no further event reaches the handlers, and nulls each
        /// field so the rebuild helpers see no view and leave their lists empty.
        /// </summary>
        public override void ViewDisappearing()
        {
            
            if (allKeywordsView != null)
            {
                allKeywordsView.CollectionChanged -= AllKeywordsView_CollectionChanged;
                allKeywordsView.Dispose();
                allKeywordsView = null;
            }

            if (allIdentifiedPeopleView != null)
            {
                allIdentifiedPeopleView.CollectionChanged -= AllIdentifiedPeopleView_CollectionChanged;
                allIdentifiedPeopleView.Dispose();
                allIdentifiedPeopleView = null;
            }

            if (allGroupsView != null)
            {
                allGroupsView.CollectionChanged -= AllGroupsView_CollectionChanged;
                allGroupsView.Dispose();
                allGroupsView = null;
            }
        }
        public override void ViewAppeared()
        {
            // A new count pane and results view model are created every time the view appears, and
            // the current results are handed to them, so a view shown again keeps its results.
            countPaneViewModel = new SearchCountPaneViewModel();

            NavigationService.Navigate(countPaneViewModel);

            // Must run before the Search call below, since a search writes into
            // searchResultsViewModel and ProcessingSearchRequest pushes its value to it.
            UpdateSearchResultsView(selectedSearchResultStyle);
            searchResultsViewModel.UpdateSearchResults(searchResults);

            // If the search view can be initiated with parameters, then perform a search after loading based on those params
            if (_executeSearchOnInitiate)
            {
                // Runs on every appearance while the flag set from navigation parameters stays
                // true.
                Search();
            }
        }

        /// <summary>
        /// Mirrors index-based changes from the identified-people view into AllIdentifiedPeople;
        /// only Add and Remove are handled, other actions change nothing, and any exception is
        /// logged and swallowed.
        /// </summary>
        private void AllIdentifiedPeopleView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            logger.Debug("AllIdentifiedPeopleView_CollectionChanged");
            logger.Debug("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
            logger.Debug("NumViewModels: {0}", AllIdentifiedPeople.Count);
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // New names go in at NewStartingIndex plus their offset; for example two
                        // people added at index 4 go to positions 4 and 5, matching their sorted
                        // places in the view.
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            TrackedPerson newTrackedPerson = e.NewItems[i] as TrackedPerson;
                            AllIdentifiedPeople.Insert(i + e.NewStartingIndex, newTrackedPerson.Name);
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Each RemoveAt shifts the later items down by one, so every removal is
                        // made at the start index. For example, removing 2 items from index 3
                        // removes the items originally at 3 and 4.
                        for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; i++)
                        {
                            AllIdentifiedPeople.RemoveAt(e.OldStartingIndex);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "AllIdentifiedPeopleView_CollectionChanged Received bad arguments!");
            }
        }

        /// <summary>
        /// Every change, whatever its action, leads to a full rebuild from the group view.
        /// </summary>
        private void AllGroupsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildAllGroupsFromView();
        }

        /// <summary>
        /// Clears first, so when the view has been disposed and nulled the list ends empty rather
        /// than stale.
        /// </summary>
        private void RebuildAllGroupsFromView()
        {
            AllGroups.Clear();

            if (allGroupsView == null)
                return;

            foreach (var group in allGroupsView)
                AllGroups.Add(group.Name);
        }

        /// <summary>
        /// Keeps AllKeywords in step with the sorted keyword view by applying Add and Remove at the
        /// reported indices, and rebuilds the whole list whenever the event arguments do not fit
        /// the current list.
        /// </summary>
        private void AllKeywordsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            logger.Debug("AllKeywordsView_CollectionChanged");
            logger.Debug("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
            logger.Debug("NumViewModels: {0}", AllKeywords.Count);

            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Prefer rebuild on malformed args to avoid partial-state crashes
                        if (e.NewItems is null || e.NewStartingIndex < 0)
                        {
                            RebuildAllKeywordsFromView();
                            break;
                        }

                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            var trackedKeyword = (TrackedKeyword)e.NewItems[i];

                            // An index one past the end is allowed because Insert then appends;
                            // for example with 10 items, index 10 is accepted and 11 triggers a
                            // rebuild.
                            int insertIndex = i + e.NewStartingIndex;
                            // Defensive: ensure insert index is within bounds
                            if (insertIndex < 0 || insertIndex > AllKeywords.Count)
                            {
                                RebuildAllKeywordsFromView();
                                // Returns instead of continuing the loop, since the rebuilt list
                                // already reflects the whole view.
                                return;
                            }

                            AllKeywords.Insert(insertIndex, trackedKeyword.Text);
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        if (e.OldItems is null || e.OldStartingIndex < 0)
                        {
                            RebuildAllKeywordsFromView();
                            break;
                        }

                        int removeCount = e.OldItems.Count;
                        // Defensive: ensure the range is valid
                        if (e.OldStartingIndex + removeCount > AllKeywords.Count)
                        {
                            RebuildAllKeywordsFromView();
                            break;
                        }

                        // Prefer Remove-by-index instead trying to find keyword to remove
                        for (int j = 0; j < removeCount; j++)
                        {
                            AllKeywords.RemoveAt(e.OldStartingIndex);
                        }
                        break;

                    default:
                        // Fallback for any other action (Reset, Move, Replace...)
                        RebuildAllKeywordsFromView();
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "AllKeywordsView_CollectionChanged Received bad arguments!");

                // Fall back to a rebuild to sync with underlying data
                RebuildAllKeywordsFromView();
            }

        }

        /// <summary>
        /// Copies every keyword text in the view's sorted order; with no view the list is left
        /// empty.
        /// </summary>
        private void RebuildAllKeywordsFromView()
        {
            AllKeywords.Clear();

            if (allKeywordsView == null)
                return;

            foreach (TrackedKeyword keyword in allKeywordsView)
            {
                AllKeywords.Add(keyword.Text);
            }
        }

        /// <summary>
        /// Cancels any running search, resets every filter to its default, clears the folder and
        /// results, zeroes the counts and saves the cleared state; needs ViewAppeared to have
        /// created the child view models.
        /// </summary>
        private void ClearFilters()
        {
            CancelExistingSearches();
            
            EndDate = StartDate = default(DateTime?);
            KeywordExclusionFilter.Clear();
            KeywordFilter.Clear();
            PeopleExclusionFilter.Clear();
            PeopleFilter.Clear();
            GroupsExclusionFilter.Clear();
            GroupsFilter.Clear();

            IncludePhotosWithZeroFaces = false;
            IncludeAllSelectedPeople = false;
            IncludePhotosWithOnlyPeople = false;
            IncludePhotosWithUntaggedFaces = false;
            DuplicatesOnly = false;

            NameFilterText = "";
            MetadataFilterText = "";
            LocationFilterText = "";

            KeepJpeg = true;
            KeepPng = true;
            KeepTiff = true;
            // Matches the field initialisers: every file type included.
            KeepHeic = KeepRaw = true;
            // Clears the folder flag and path, so the criteria and saved state get no base
            // directory.
            ClearBaseDirectory();

            ClearResults();
            // Counts reset to zero total and zero shown.
            countPaneViewModel.UpdateCount(0, 0);

            // Saves the cleared filters so the next first Initialize restores them rather than the
            // old ones.
            UpdateWorkspaceState();
        }

        /// <summary>
        /// Clears the result list in place and passes it to the results view model, then clears the
        /// selection and notifies the two derived flags.
        /// </summary>
        private void ClearResults()
        {
            searchResults.Clear();
            searchResultsViewModel.UpdateSearchResults(searchResults);
            SelectedItems.Clear();
            RaisePropertyChanged(nameof(AnySearchResults));
            RaisePropertyChanged(nameof(OneOrMoreAreSelected));
        }

        /// <summary>
        /// Starts a new search through UpdateFilters, which also validates the filters.
        /// </summary>
        private void Search()
        {
            UpdateFilters();
        }

        /// <summary>
        /// Update Filters and prepare the WPF Control with the new properties
        /// </summary>
        public void UpdateFilters()
        {
            // Cancellation comes before validation, so even a search rejected by the wildcard
            // checks below stops the one in flight.
            CancelExistingSearches();

            // Blank keywords are dropped and the rest trimmed; these trimmed lists, not
            // KeywordFilter, go into the criteria.
            var includedKeywords = KeywordFilter
                .Where((k) => !string.IsNullOrWhiteSpace(k))
                .Select((k) => k.Trim())
                .ToList();

            var excludedKeywords = KeywordExclusionFilter
                .Where((k) => !string.IsNullOrWhiteSpace(k))
                .Select((k) => k.Trim())
                .ToList();

            // Null becomes an empty string here, so the wildcard checks and criteria never see
            // null for this filter.
            var metadataFilter = string.IsNullOrEmpty(MetadataFilterText)
                    ? ""
                    : MetadataFilterText.Trim();

            var locationFilter = string.IsNullOrEmpty(LocationFilterText)
                    ? ""
                    : LocationFilterText.Trim();

            // Included and excluded keywords are checked together and each bad pattern is reported
            // once, ignoring case; for example 'ab*' in one list and 'AB*' in the other give a
            // single entry, 'ab*'.
            var invalidWildcardKeywords = includedKeywords
                .Concat(excludedKeywords)
                .Where(IsInvalidSearchWildcard)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Validation stops at the first failing category, so one alert is shown and no search
            // starts and no status is raised.
            if (invalidWildcardKeywords.Count > 0)
            {
                dialogService.AlertDialog(
                    string.Format(Strings.Search_InvalidKeywordWildcard, string.Join(", ", invalidWildcardKeywords)));
                return;
            }

            if (IsInvalidSearchWildcard(metadataFilter))
            {
                dialogService.AlertDialog(
                    string.Format(Strings.Search_InvalidMetadataWildcard, metadataFilter));
                return;
            }

            if (IsInvalidSearchWildcard(locationFilter))
            {
                dialogService.AlertDialog(
                    string.Format(Strings.Search_InvalidLocationWildcard, locationFilter));
                return;
            }

            // Started is raised only after validation passes; the task's finally block raises the
            // matching Complete.
            applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);

            // These run on the calling thread before the task starts, so the old results and
            // counts disappear at once.
            ClearResults();
            countPaneViewModel.UpdateCount(0, 0);
            // A fresh source for each search; the local copy is what the task's handlers compare
            // against the field to tell whether they still belong to the newest search.
            searchCancelTokenSource = new CancellationTokenSource();
            var cancelTokenSource = searchCancelTokenSource;
            ProcessingSearchRequest = true;
            // The task is not awaited; UpdateFilters returns straight away and results arrive when
            // the task finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Saved before the criteria are built, so a search that later fails or is
                    // cancelled still leaves its filters saved.
                    UpdateWorkspaceState();

                    // Maps each true Keep flag to a file type; when all are false the list is
                    // empty and is still passed on.
                    var supportedExtensions = new List<ImageFileType>();

                    if (KeepJpeg)
                        supportedExtensions.Add(ImageFileType.Jpeg);

                    if (KeepPng)
                        supportedExtensions.Add(ImageFileType.Png);

                    if (KeepTiff)
                        supportedExtensions.Add(ImageFileType.Tiff);

                    if (KeepHeic)
                        supportedExtensions.Add(ImageFileType.Heic);

                    if (KeepRaw)
                        supportedExtensions.Add(ImageFileType.Raw);

                    // Kept in a field as the criteria of the newest search; the file name filter
                    // is trimmed here, and the folder is null unless IsBaseDirectorySet is true.
                    latestUsedFileSearchCriteria = new ImageFileSearchCriteria()
                    {
                        EndTime = EndDate,
                        StartTime = StartDate,
                        IncludedPeopleNames = PeopleFilter,
                        ExcludedPeopleNames = PeopleExclusionFilter,
                        IncludedGroupNames = GroupsFilter,
                        ExcludedGroupNames = GroupsExclusionFilter,
                        IncludePhotosWithZeroFaces = IncludePhotosWithZeroFaces,
                        IncludeAllSelectedPeople = IncludeAllSelectedPeople,
                        IncludePhotosWithOnlyPeople = IncludePhotosWithOnlyPeople,
                        IncludePhotosWithUntaggedFaces = includePhotosWithUntaggedFaces,
                        DuplicatesOnly = DuplicatesOnly,
                        IncludedKeywords = includedKeywords,
                        ExcludedKeywords = excludedKeywords,
                        FileNameFilter = string.IsNullOrEmpty(NameFilterText) ? "" : NameFilterText.Trim(),
                        MetadataFilter = metadataFilter,
                        LocationFilter = locationFilter,
                        IncludedImageFileTypes = supportedExtensions,
                        BaseDirectory = IsBaseDirectorySet ? SearchBaseDirectory : null
                    };

                    // Joins any existing database scope rather than opening a separate one, and
                    // keeps it open until the results and their display metadata are loaded.
                    using (var dbScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                    {
                        var matchingFilesQuery = await imageFileService.GetWithSearchCriteria(latestUsedFileSearchCriteria);
                        // Ordering by name and then path fixes the order before grouping, so the
                        // same data yields the same result order.
                        var orderedFilesQuery = matchingFilesQuery
                            .OrderBy(i => i.Name)
                            .ThenBy(i => i.Path);

                        // The token comes from this search's own source, captured before the task
                        // started, so a later search replacing the field does not affect it.
                        var matchingFiles = await orderedFilesQuery.ToListAsync(cancelTokenSource.Token);

                        // Checked again after the await in case cancellation arrived after the
                        // query finished.
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // Deduplicate by NordetiaImageId: multiple ImageFile rows can share the same NordetiaImageId
                        // (JPEG + RAW, exact duplicates, etc.). The photo is what matters for the search results.
                        var groupResults = matchingFiles
                            .GroupBy(i => i.NordetiaImageId)
                            .Select(g => 
                            {
                                // The representative file is the earliest created in the group,
                                // with path and then name breaking ties; for example a JPEG
                                // created at 10:00 is chosen over its RAW created at 10:05.
                                var first = g.OrderBy(i => i.FileCreationTimeUtc).ThenBy(i => i.Path).ThenBy(i => i.Name).First();

                                // The count comes from all of the photo's image files when they
                                // are loaded, otherwise from how many files matched; for example a
                                // photo with three files gives 2, and Math.Max keeps a count of
                                // zero files from going negative.
                                int referencedPhotoCount = g.First()?.NordetiaImage?.ImageFiles?.Count ?? g.Count();

                                return new { RepresentativeImageFile = first, DuplicateCount = Math.Max(0, referencedPhotoCount - 1) };
                            })
                            .ToList();

                        // The total counts every photo before the cap, so the pane can show 30000
                        // found while only 25000 are shown.
                        var totalItemCount = groupResults.Count; 

                        // Replaces the field with a new list rather than clearing the old one,
                        // keeping at most MAX_RESULTS items in the grouped order.
                        searchResults = groupResults
                            .Take(MAX_RESULTS)
                            .Select(i => new SearchResultItem(this, i.RepresentativeImageFile, i.DuplicateCount))
                            .ToList();


                        // Display metadata loads one item at a time, in order, while the database
                        // scope is still open.
                        foreach (var searchResult in searchResults)
                        {
                            await searchResult.LoadDisplayMetadataAsync();
                        }

                        // Results are handed over before the count update, because the count pane
                        // reads the shown count back from the results view model.
                        await searchResultsViewModel.UpdateSearchResults(searchResults);

                        // The count pane is updated on the main thread because the view is bound
                        // to it.
                        InvokeOnMainThread(() =>
                        {
                            countPaneViewModel.UpdateCount(totalItemCount, searchResultsViewModel.SearchResults.Count);
                            logger.Debug($"Added {searchResults.Count()} items to display");
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    logger.Warn("Search cancelled");
                    InvokeOnMainThread(() =>
                    {
                        // A newer search has its own results, which this one must not clear.
                        if (this.searchCancelTokenSource == cancelTokenSource)
                            this.searchResults.Clear();
                    });
                }
                catch (Exception ex)
                {
                    // Other failures are only logged; no message is shown to the user.
                    logger.Error(ex);
                }
                finally
                {
                    // Reset runs on the main thread whatever the outcome (success, cancellation or
                    // error), so the Completed status always pairs with the Started status raised
                    // before the task. The busy flag is reset only by the latest search.
                    InvokeOnMainThread(() =>
                    {
                        if (this.searchCancelTokenSource == cancelTokenSource)
                        {
                            this.ProcessingSearchRequest = false;
                            this.searchCancelTokenSource = null;
                        }
                        this.applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);
                    });
                }

            });
        }

        /// <summary>
        /// Copies the current filters into the workspace state; the lists go into new List
        /// instances, so later edits to the bound collections do not change the saved state.
        /// </summary>
        private void UpdateWorkspaceState()
        {
            WorkspaceState.NameFilter = NameFilterText;
            WorkspaceState.MetadataFilter = MetadataFilterText;
            WorkspaceState.LocationFilter = LocationFilterText;

            WorkspaceState.IncludePeople = new List<string>(PeopleFilter);
            WorkspaceState.ExcludePeople = new List<string>(PeopleExclusionFilter);
            WorkspaceState.IncludeGroups = new List<string>(GroupsFilter);
            WorkspaceState.ExcludeGroups = new List<string>(GroupsExclusionFilter);
            WorkspaceState.IncludeKeywords = new List<string>(KeywordFilter);
            WorkspaceState.ExcludeKeywords = new List<string>(KeywordExclusionFilter);

            // Written from the backing fields, which hold the same values as the properties.
            WorkspaceState.IncludePhotosWithZeroFaces = includePhotosWithZeroFaces;

            WorkspaceState.IncludeAllSelectedPeople = includeAllSelectedPeople;

            WorkspaceState.IncludePhotosWithOnlyPeople = includePhotosWithOnlyPeople;

            WorkspaceState.IncludePhotosWithUntaggedFaces = includePhotosWithUntaggedFaces;

            WorkspaceState.DuplicatesOnly = duplicatesOnly;

            // Null when no base folder is set, which Initialize reads as no folder to restore.
            WorkspaceState.SearchInFolder = IsBaseDirectorySet ? SearchBaseDirectory : null;

            WorkspaceState.KeepJpeg = KeepJpeg;
            WorkspaceState.KeepPng = KeepPng;
            WorkspaceState.KeepTiff = KeepTiff;
            WorkspaceState.KeepHeic = KeepHeic;
            WorkspaceState.KeepRaw = KeepRaw;

            WorkspaceState.StartDate = StartDate;
            WorkspaceState.Enddate = EndDate;
        }

        /// <summary>
        /// Only signals the token; the search stops at its next check, and its own handlers decide
        /// whether to clear the field.
        /// </summary>
        private void CancelExistingSearches()
        {
            if (searchCancelTokenSource != null)
                searchCancelTokenSource.Cancel();
        }

        /// <summary>
        /// A pattern is rejected when it has a wildcard but fewer than three other characters; for
        /// example 'ab*' leaves 'ab' and is rejected, 'abc*' passes, and text without '*' always
        /// passes.
        /// </summary>
        private static bool IsInvalidSearchWildcard(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !value.Contains("*"))
                return false;

            return value.Replace("*", string.Empty).Length < 3;
        }

        /// <summary>
        /// Opens the viewer on the selection, or on all active results when nothing is selected;
        /// with neither, the private overload does nothing.
        /// </summary>
        public async Task OpenInNordetiaPhotoViewer(long? imageFileId)
        {
            ICollection<SearchResultItem> itemsToOpen = null;

            if (SelectedItems.Count > 0)
            {
                itemsToOpen = SelectedItems;
            }
            else if (searchResultsViewModel?.ActiveSearchResults.Count > 0)
                itemsToOpen = searchResultsViewModel?.ActiveSearchResults;

            await OpenInNordetiaPhotoViewer(imageFileId, itemsToOpen);

        }

        /// <summary>
        /// Passes the image files of the given items and the id of the one to show first; a null or
        /// empty collection skips navigation.
        /// </summary>
        private async Task OpenInNordetiaPhotoViewer(long? imageFileId, ICollection<SearchResultItem> searchResultItems)
        {
            if (searchResultItems?.Any() == true)
            {
                PhotoViewerViewModelParams photoViewerParameters = new PhotoViewerViewModelParams()
                {
                    ImageFiles = searchResultItems.Select(s => s.ImageFile).ToList(),
                    ImageFileToDisplay = imageFileId
                };

                await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(photoViewerParameters);
            }
        }

        /// <summary>
        /// Reads the libraries in a read-only database scope that closes before the dialog opens,
        /// then stores the picked folder; a blank result leaves the current folder unchanged.
        /// </summary>
        private void SelectSearchFolder()
        {
            List<Library> libraries;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                libraries = libraryService.GetLibraries();
            }

            // With no libraries there is nothing to pick from, so the user is alerted and the
            // picker is not shown.
            if (libraries == null || libraries.Count == 0)
            {
                dialogService.AlertDialog(Strings.Search_FolderPicker_InvalidFolderSelection);
                return;
            }

            var result = dialogService.PromptForLibraryFolder(libraries, Strings.Search_FolderPickerDialog_Title);

            if (string.IsNullOrWhiteSpace(result))
                return;

            SearchBaseDirectory = result;
            IsBaseDirectorySet = true;
        }

        /// <summary>
        /// Clearing the flag is what stops the folder being used; the path is also emptied for the
        /// view.
        /// </summary>
        private void ClearBaseDirectory()
        {
            IsBaseDirectorySet = false;
            SearchBaseDirectory = string.Empty;
        }

        /// <summary>
        /// Checks for any results first, then for a selection, and only then opens the export
        /// dialog with the selected items' image file ids.
        /// </summary>
        private async Task ExportSelectedAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
            }
            else if (SelectedItems.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSelectedItems);
            }
            else
            {
                var imageExportDialogViewModelParameters = new ImageExportDialogViewModelParameters()
                {
                    ImageIds = SelectedItems.Select(r => r.ImageFileId).ToArray()
                };

                await NavigationService.Navigate<ImageExportDialogViewModelParameters>(typeof(ImageExportDialogViewModel),
                    imageExportDialogViewModelParameters);
            }
        }

        /// <summary>
        /// The full result list is checked before the selection, so when both are missing the user
        /// gets the no-results message.
        /// </summary>
        private async Task ReportSelectedAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            if (SelectedItems == null || SelectedItems.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSelectedItems);
                return;
            }

            await GeneratePhotoReportAsync(SelectedItems);
        }

        /// <summary>
        /// Reports on the results view model's active results, while the empty check looks at the
        /// searchResults field.
        /// </summary>
        private async Task ReportAllAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            await GeneratePhotoReportAsync(searchResultsViewModel.ActiveSearchResults);
        }

        private async Task SlideshowSelectedAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            if (SelectedItems == null || SelectedItems.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSelectedItems);
                return;
            }

            await GeneratePhotoSlideshowAsync(SelectedItems);
        }

        private async Task SlideshowAllAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            await GeneratePhotoSlideshowAsync(searchResultsViewModel.ActiveSearchResults);
        }

        /// <summary>
        /// Confirms large batches, asks for a folder, writes a time-stamped HTML slideshow there on
        /// a worker thread and offers to open it; errors go to a dialog, and the busy flag and
        /// status are reset in every case.
        /// </summary>
        private async Task GeneratePhotoSlideshowAsync(ICollection<SearchResultItem> items)
        {
            if (items == null || items.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            // The threshold is inclusive: exactly 100 items asks for confirmation, 99 does not.
            if (items.Count() >= 100)
            {
                DialogResult confirmLarge = dialogService.ConfirmDialogYesNo(
                    string.Format(Strings.Search_Slideshow_LargeConfirm_Message, items.Count()),
                    Strings.Search_Slideshow_LargeConfirm_Title);

                // Any answer other than Yes stops before the folder picker opens.
                if (confirmLarge != DialogResult.Yes)
                    return;
            }

            FolderPickerDialogOptions options = new FolderPickerDialogOptions()
            {
                Title = Strings.Search_Slideshow_FolderPicker_Title,
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop)
            };

            FilePickerDialogResult folderPickerResult = dialogService.FolderPickerDialog(options);

            // A cancelled picker is logged and nothing is written.
            if (folderPickerResult.DialogResult != DialogResult.OK)
            {
                logger.Info("Photo slideshow cancelled by user.");
                return;
            }

            // The name carries the local time down to the second.
            string fileName = $"NORDETIA_Photo_Slideshow_{DateTime.Now:yyyyMMdd_HHmmss}.html";
            string filePath = System.IO.Path.Combine(folderPickerResult.SelectedPath, fileName);
            // The image files are collected here, so the worker thread gets a fixed list.
            var imageFiles = items.Select(i => i.ImageFile).ToList();

            try
            {
                applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);
                // Sets the shared busy flag, which also marks the results view model as executing,
                // for the length of the export.
                ProcessingSearchRequest = true;

                // Runs the generator on the thread pool and awaits it, so the dialogs below appear
                // only after the file is written.
                await Task.Run(() => photoHtmlSlideshowService.GenerateSlideshowAsync(imageFiles, filePath));

                DialogResult open = dialogService.ConfirmDialogYesNo(
                    string.Format(Strings.Search_Slideshow_Completed_Message, filePath),
                    Strings.Search_Slideshow_Completed_Title);

                if (open == DialogResult.Yes)
                {
                    // A failure to open is caught separately, so a file that was written is
                    // reported with its own message rather than as a failed export.
                    try
                    {
                        platformServices.LaunchExternalUrl(filePath);
                    }
                    catch (Exception openEx)
                    {
                        logger.Error(openEx, "Slideshow exported but failed to open in browser");
                        dialogService.ErrorDialog(
                            string.Format(Strings.Search_Slideshow_CouldNotOpen_Message, filePath, openEx.Message),
                            Strings.Search_Slideshow_CouldNotOpen_Title);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to export photo slideshow");
                dialogService.ErrorDialog(
                    string.Format(Strings.Search_Slideshow_Failed_Message, ex.Message),
                    Strings.Search_HtmlExport_Failed_Title);
            }
            finally
            {
                // Runs after success or failure, so the Started status raised above is always
                // paired with Complete.
                ProcessingSearchRequest = false;
                applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);
            }
        }

        /// <summary>
        /// Same flow as the slideshow: empty check, confirmation at 100 or more items, folder pick,
        /// HTML generation on a worker thread, then an offer to open the file.
        /// </summary>
        private async Task GeneratePhotoReportAsync(ICollection<SearchResultItem> items)
        {
            if (items == null || items.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            if (items.Count() >= 100)
            {
                DialogResult confirmLarge = dialogService.ConfirmDialogYesNo(
                    string.Format(Strings.Search_Report_LargeConfirm_Message, items.Count()),
                    Strings.Search_Report_LargeConfirm_Title);

                if (confirmLarge != DialogResult.Yes)
                    return;
            }

            FolderPickerDialogOptions options = new FolderPickerDialogOptions()
            {
                Title = Strings.Search_Report_FolderPicker_Title,
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop)
            };

            FilePickerDialogResult folderPickerResult = dialogService.FolderPickerDialog(options);

            if (folderPickerResult.DialogResult != DialogResult.OK)
            {
                logger.Info("Photo report cancelled by user.");
                return;
            }

            // Report files get their own prefix and a local time stamp to the second.
            string fileName = $"NORDETIA_Photo_Report_{DateTime.Now:yyyyMMdd_HHmmss}.html";
            string filePath = System.IO.Path.Combine(folderPickerResult.SelectedPath, fileName);
            var imageFiles = items.Select(i => i.ImageFile).ToList();

            try
            {
                applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);
                ProcessingSearchRequest = true;

                await Task.Run(() => photoHtmlReportService.GenerateReportAsync(imageFiles, filePath));

                DialogResult open = dialogService.ConfirmDialogYesNo(
                    string.Format(Strings.Search_Report_Completed_Message, filePath),
                    Strings.Search_Report_Completed_Title);

                if (open == DialogResult.Yes)
                {
                    try
                    {
                        platformServices.LaunchExternalUrl(filePath);
                    }
                    catch (Exception openEx)
                    {
                        logger.Error(openEx, "Report exported but failed to open in browser");
                        dialogService.ErrorDialog(
                            string.Format(Strings.Search_Report_CouldNotOpen_Message, filePath, openEx.Message),
                            Strings.Search_Report_CouldNotOpen_Title);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to export photo report");
                dialogService.ErrorDialog(
                    string.Format(Strings.Search_Report_Failed_Message, ex.Message),
                    Strings.Search_HtmlExport_Failed_Title);
            }
            finally
            {
                ProcessingSearchRequest = false;
                applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);
            }
        }

        /// <summary>
        /// Exports every active result by image file id; the empty check looks at searchResults,
        /// while the ids come from the results view model's active results.
        /// </summary>
        private async Task ExportAllAsync()
        {
            if (searchResults.Count() < 1)
            {
                dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
            }
            else
            {
                var imageExportDialogViewModelParameters = new ImageExportDialogViewModelParameters()
                {
                    ImageIds = searchResultsViewModel.ActiveSearchResults.Select(r => r.ImageFile.Id).ToArray()
                };

                await NavigationService.Navigate<ImageExportDialogViewModelParameters>(typeof(ImageExportDialogViewModel),
                    imageExportDialogViewModelParameters);
            }
        }

        /// <summary>
        /// Backing fields for the cached command properties declared near the top of the class.
        /// </summary>
        private MvxCommand clearFiltersCommand;
        private MvxCommand clearBaseDirectoryCommand;
        private MvxCommand searchCommand;
        private MvxCommand selectSearchFolderCommand;
        private MvxCommand exportSelectedCommand;
        private MvxCommand exportAllCommand;
        private MvxCommand reportSelectedCommand;
        private MvxCommand reportAllCommand;
        private MvxCommand slideshowSelectedCommand;
        private MvxCommand slideshowAllCommand;
        private MvxCommand openSelectedInNordetiaViewerCommand;
        private MvxCommand rotateImageLeftCommand;
        private MvxCommand rotateImageRightCommand;
        private MvxCommand openAllInNordetiaViewerCommand;

        /// <summary>
        /// Passes 0 as the id to display, with all active results as the set to page through.
        /// </summary>
        private async Task OpenAllInNordetiaViewerAction()
        {
            await OpenInNordetiaPhotoViewer(0, searchResultsViewModel.ActiveSearchResults);
        }

        private async Task OpenSelectedInNordetiaViewerAction()
        {
            await OpenInNordetiaPhotoViewer(0, SelectedItems);
        }

        /// <summary>
        /// When a selection exists the whole selection is rotated; the given item is rotated only
        /// when nothing is selected.
        /// </summary>
        public async Task RotateImage(RotationDirection rotationDirection, SearchResultItem searchResultItem)
        {
            if (SelectedItems.Any())
                await RotateImages(rotationDirection, SelectedItems);
            else
                await RotateImages(rotationDirection, new List<SearchResultItem>() { searchResultItem });
        }

        /// <summary>
        /// With nothing selected the method returns without a message.
        /// </summary>
        private async Task RotateSelectedImages(RotationDirection rotationDirection)
        {
            if (!SelectedItems.Any())
                return;

            await RotateImages(rotationDirection, SelectedItems);
        }

        /// <summary>
        /// Refuses to rotate unless the metadata export setting is on, then refuses the whole batch
        /// if any item's file type is in the unsupported rotation list, so no partial rotation
        /// happens.
        /// </summary>
        private async Task RotateImages(RotationDirection rotationDirection, ICollection<SearchResultItem> searchResultItems)
        {
            if(!settingsService.GetSettings().ExportImageMetadata)
            {
                dialogService.AlertDialog(Strings.RequiresMetadataWritingEnabledPrompt_Message,
                    Strings.FeatureUnavailablePrompt_Title);
                return;
            }

            if (searchResultItems?.Any() == true)
            {
                // A lazy query; it is enumerated only when the distinct image ids are built below.
                var selectedImageFiles = searchResultItems.Select(s => s.ImageFile);

                var unsupportedFilesToRotate = searchResultItems.Count(u => 
                        ImageUtils.UNSUPPORTED_FILETYPE_TO_ROTATE.Contains(u.FileType));
                // Ensure we can't even rotate photos of unsupported file types
                if (unsupportedFilesToRotate > 0)
                {
                    dialogService.AlertDialog(Strings.UnsupportedFiletypeRotationPrompt_Message,
                        Strings.FeatureUnavailablePrompt_Title);
                    return;
                }

                // Ensure we're executing this command only once for each Nordetia Image in each image file.
                var nordetiaImageIds = selectedImageFiles.Select(i => i.NordetiaImageId).Distinct().ToArray();

                // One command rotates every distinct photo; for example a JPEG and its RAW sharing
                // one image id produce a single id here.
                await CommandManager.Execute(new RotateImageCommand(nordetiaImageIds, rotationDirection));

                // Update all applicable results view models
                foreach (SearchResultItem item in searchResultItems)
                    item.ImageContentChanged();
            }

        }

        /// <summary>
        /// Returns only faces linked to a person; faces without a PersonId are left out.
        /// </summary>
        internal async Task<IEnumerable<Repository.Models.Person>> GetPeopleInImageAsync(long nordetiaImageId)
        {
            var faces = await faceService.GetFacesByNordetiaImage(nordetiaImageId, includePeople: true);
            return faces.Where(f => f.PersonId.HasValue).Select(f => f.Person);
        }

        /// <summary>
        /// Maps each image-keyword link to its keyword.
        /// </summary>
        internal async Task<IEnumerable<Repository.Models.Keyword>> GetKeywordsInImageAsync(long nordetiaImageId)
        {
            var imageKeywordRelationships = await nordetiaImageKeywordService.GetByNordetiaImage(nordetiaImageId);
            return imageKeywordRelationships.Select(r => r.Keyword);
        }

        /// <summary>
        /// Keeps the style for later ViewAppeared calls, rebuilds the results view model for it and
        /// hands over the current results, so switching style keeps the results without a new
        /// search.
        /// </summary>
        public void UpdateSearchResultStyle(SearchResultStyle newStyle)
        {
            logger.Info("UpdateSearchResultStyle: {0}", newStyle);
            selectedSearchResultStyle = newStyle;
            UpdateSearchResultsView(newStyle);
            searchResultsViewModel.UpdateSearchResults(searchResults);
        }

        /// <summary>
        /// Folder style loads the folder results view model and every other style loads the list
        /// one; this view model and the style go into the parameters, and the loaded model is then
        /// navigated to.
        /// </summary>
        private void UpdateSearchResultsView(SearchResultStyle searchResultStyle)
        {
            var viewModelParams = new SearchResultsViewModelParams(this, searchResultStyle);
            switch (searchResultStyle)
            {
                case SearchResultStyle.FolderView:
                    searchResultsViewModel = viewModelLoader.LoadViewModel(
                        MvxViewModelRequest.GetDefaultRequest(typeof(SearchResultsFolderViewModel)), viewModelParams, null, null) as SearchResultsBaseViewModel;
                    break;
                default:
                    searchResultsViewModel = viewModelLoader.LoadViewModel(
                        MvxViewModelRequest.GetDefaultRequest(typeof(SearchResultsListViewModel)), viewModelParams, null, null) as SearchResultsBaseViewModel;
                    break;
            }

            NavigationService.Navigate(searchResultsViewModel);
        }

        /// <summary>
        /// Sends the full result count and the active count, which is 0 when the active list is
        /// missing; for example 120 results with 40 active updates the pane with 120 and 40.
        /// </summary>
        public void ActiveSearchResultsChanged()
        {
            countPaneViewModel.UpdateCount(searchResults.Count(), searchResultsViewModel.ActiveSearchResults?.Count ?? 0);
            RaisePropertyChanged(nameof(AnySearchResults));
        }

        /// <summary>
        /// Only notifies the view that the selection flag may have changed; the selection itself
        /// lives in the results view model.
        /// </summary>
        public void SelectedItemsChanged()
        {
            RaisePropertyChanged(nameof(OneOrMoreAreSelected));
        }
    }
}
