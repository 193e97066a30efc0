/*
 * Drives a photo search screen. It holds the filter settings: file types, date range, file name
 * text, people and keyword include and exclude lists, face flags and an optional base folder.
 * Initialize restores these from navigation parameters or saved workspace state. UpdateFilters
 * turns them into an ImageFileSearchCriteria, queries the image file service on a background task
 * and passes the mapped items to a result view model chosen by display style. While the view is
 * shown, the keyword and people name lists mirror sorted entity collection views. ViewAppeared
 * must run before searching or clearing, because it creates the count pane and the result view
 * model that those paths use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Search;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Child result view models receive this instance through SearchResultsViewModelParams, and
    /// every SearchResultItem is built with it as well. Selection, active results and the display
    /// style therefore live in the child view model, while filters and the raw result list stay
    /// here.
    /// </summary>
    public class SearchViewModel :
        WorkspaceViewModel<SearchViewModelParameters, SearchViewModelState>, ISearchParentViewModel
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #region Fields

        private readonly IMvxViewModelLoader _viewModelLoader;
        /// <summary>
        /// Created anew in each ViewAppeared and null before that, so ClearFilters, UpdateFilters
        /// and ActiveSearchResultsChanged all depend on the view having appeared first.
        /// </summary>
        private SearchCountPaneViewModel _searchCountPaneViewModel;
        /// <summary>
        /// Replaced each time LoadSearchResultView runs. Some readers guard it with
        /// null-conditional access and others dereference it directly.
        /// </summary>
        private SearchResultsBaseViewModel _searchResultsViewModel;
        /// <summary>
        /// Set to FolderView in Initialize and changed by UpdateSearchResultStyle. ViewAppeared
        /// uses it to choose which result view model to load.
        /// </summary>
        private SearchResultStyle _searchResultStyle;

        private readonly INordetiaImageKeywordService _nordetiaImageKeywordService;
        private readonly IFaceService _faceService;
        private readonly IApplicationManagerService _applicationManagerService;
        private readonly IImageFileService _imageFileService;
        private readonly ILibraryService _libraryService;
        private readonly IDialogService _dialogService;
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Exists only between ViewAppearing and ViewDisappearing, which creates, subscribes to,
        /// disposes and nulls it.
        /// </summary>
        private EntityCollectionView<TrackedKeyword> _keywordsCollectionView;
        private EntityCollectionView<TrackedPerson> _peopleCollectionView;

        /// <summary>
        /// Belongs to the latest search only. UpdateFilters replaces it, and both a new search and
        /// ClearFilters cancel it. The search's finally block nulls it only while it still refers
        /// to that same search.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Criteria of the most recently started search. It is assigned from the background task,
        /// not on the main thread.
        /// </summary>
        private ImageFileSearchCriteria _activeSearchCriteria;

        private bool _keepJpeg;
        private bool _keepPng;
        private bool _keepTiff;
        private bool _keepHeic;
        private bool _keepRaw;
        private bool _showRaw;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _nameFilterText;
        private bool _includePhotosWithZeroFaces;
        private bool _includePhotosWithOnlyPeople;
        private string _searchBaseDirectory;
        /// <summary>
        /// The base folder limits a search only while this is true. SaveSearchState also writes the
        /// folder to workspace state only in that case.
        /// </summary>
        private bool _isBaseDirectorySet;
        private bool _processingSearchRequest;
        /// <summary>
        /// Guards Initialize so its restore logic runs at most once for this instance, even if
        /// Initialize is called again.
        /// </summary>
        private bool _setByWorkspaceState;
        /// <summary>
        /// Set when navigation parameters supplied the filters. ViewAppeared then starts a search
        /// at once instead of waiting for the user.
        /// </summary>
        private bool _setByParameter;
        /// <summary>
        /// Name lists bound to the view. AllKeywords and AllIdentifiedPeople are kept index-aligned
        /// with the sorted entity collection views by the CollectionChanged handlers, while the
        /// four filter lists are edited in place and read when a search starts.
        /// </summary>
        private readonly MvxObservableCollection<string> _allKeywords;
        private MvxObservableCollection<string> _keywordFilter;
        private MvxObservableCollection<string> _keywordExclusionFilter;
        private MvxObservableCollection<string> _allIdentifiedPeople;
        private MvxObservableCollection<string> _peopleFilter;
        private MvxObservableCollection<string> _peopleExclusionFilter;
        /// <summary>
        /// Result list of the last search. A finished search replaces it with a new list, and
        /// ClearSearchResults empties it in place. The same instance is handed to the result view
        /// model whenever a result view is loaded.
        /// </summary>
        private ICollection<SearchResultItem> _searchResults;

        #endregion

        #region Properties

        public bool KeepJpeg
        {
            get => _keepJpeg;
            set => SetProperty(ref _keepJpeg, value, () => KeepJpeg);
        }

        public bool KeepPng
        {
            get => _keepPng;
            set => SetProperty(ref _keepPng, value, () => KeepPng);
        }

        public bool KeepTiff
        {
            get => _keepTiff;
            set => SetProperty(ref _keepTiff, value, () => KeepTiff);
        }

        public bool KeepHeic
        {
            get => _keepHeic;
            set => SetProperty(ref _keepHeic, value, () => KeepHeic);
        }

        public bool KeepRaw
        {
            get => _keepRaw;
            set => SetProperty(ref _keepRaw, value, () => KeepRaw);
        }

        /// <summary>
        /// Its starting value comes from the RAW licence check in the constructor. No other member
        /// of this class reads it.
        /// </summary>
        public bool ShowRaw {
            get => _showRaw;
            set => SetProperty(ref _showRaw, value, () => ShowRaw);
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value, () => StartDate);
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value, () => EndDate);
        }

        public string NameFilterText
        {
            get => _nameFilterText;
            set => SetProperty(ref _nameFilterText, value, () => NameFilterText);
        }

        public bool IncludePhotosWithZeroFaces
        {
            get => _includePhotosWithZeroFaces;
            set => SetProperty(ref _includePhotosWithZeroFaces, value, () => IncludePhotosWithZeroFaces);
        }

        public bool IncludePhotosWithOnlyPeople
        {
            get => _includePhotosWithOnlyPeople;
            set => SetProperty(ref _includePhotosWithOnlyPeople, value, () => IncludePhotosWithOnlyPeople);
        }

        public bool IncludePhotosWithUntaggedFaces
        {
            get => _includePhotosWithUntaggedFaces;
            set => SetProperty(ref _includePhotosWithUntaggedFaces, value, () => IncludePhotosWithUntaggedFaces);
        }

        public string SearchBaseDirectory
        {
            get => _searchBaseDirectory;
            set => SetProperty(ref _searchBaseDirectory, value, () => SearchBaseDirectory);
        }

        public bool IsBaseDirectorySet
        {
            get => _isBaseDirectorySet;
            set => SetProperty(ref _isBaseDirectorySet, value, () => IsBaseDirectorySet);
        }

        /// <summary>
        /// Also forwards the flag to the result view model, so _searchResultsViewModel must already
        /// be loaded when this is set.
        /// </summary>
        public bool ProcessingSearchRequest
        {
            get => _processingSearchRequest;
            set
            {
                SetProperty(ref _processingSearchRequest, value, () => ProcessingSearchRequest);
                _searchResultsViewModel.IsExecutingSearch = value;
            }
        }

        public MvxObservableCollection<string> AllKeywords => _allKeywords;

        /// <summary>
        /// These setters raise no property change. Views see the in-place edits made by Initialize
        /// and ClearFilters through the collections' own change events instead.
        /// </summary>
        public MvxObservableCollection<string> KeywordFilter
        {
            get => _keywordFilter;
            set => _keywordFilter = value;
        }

        public MvxObservableCollection<string> KeywordExclusionFilter
        {
            get => _keywordExclusionFilter;
            set => _keywordExclusionFilter = value;
        }

        public MvxObservableCollection<string> AllIdentifiedPeople
        {
            get => _allIdentifiedPeople;
            set => _allIdentifiedPeople = value;
        }

        public MvxObservableCollection<string> PeopleFilter
        {
            get => _peopleFilter;
            set => _peopleFilter = value;
        }

        public MvxObservableCollection<string> PeopleExclusionFilter
        {
            get => _peopleExclusionFilter;
            set => _peopleExclusionFilter = value;
        }

        /// <summary>
        /// Null until a result view model has been loaded. Members that call Count, Any or Clear on
        /// it directly rely on that having happened.
        /// </summary>
        public ICollection<SearchResultItem> SelectedItems => _searchResultsViewModel?.SelectedItems;

        #endregion

        #region Commands

        public MvxCommand ClearFiltersCommand => _clearFiltersCommand ?? (_clearFiltersCommand = new MvxCommand(ClearFilters));

        private MvxCommand _clearFiltersCommand;

        public MvxCommand ClearBaseDirectoryCommand => _clearBaseDirectoryCommand =
                                                           new MvxCommand(ClearBaseDirectory);

        private MvxCommand _clearBaseDirectoryCommand;

        public MvxCommand SearchCommand => _searchCommand ?? (_searchCommand = new MvxCommand(UpdateFilters));

        private MvxCommand _searchCommand;

        public MvxCommand SelectSearchFolderCommand =>
            _selectSearchFolderCommand ?? (_selectSearchFolderCommand = new MvxCommand(SelectSearchFolder));

        private MvxCommand _selectSearchFolderCommand;

        public MvxCommand ExportSelectedCommand =>
            _exportSelectedCommand ?? (_exportSelectedCommand = new MvxCommand(async () => await ExportSelected()));

        private MvxCommand _exportSelectedCommand;

        public MvxCommand ExportAllCommand =>
            _exportAllCommand ?? (_exportAllCommand = new MvxCommand(async () => await ExportAll()));

        private MvxCommand _exportAllCommand;

        /// <summary>
        /// Passes 0 as the image to display, together with the current selection.
        /// </summary>
        public MvxCommand OpenSelectedInNordetiaViewerCommand =>
            _openSelectedInNordetiaViewerCommand ??
            (_openSelectedInNordetiaViewerCommand = new MvxCommand(async () => await PhotoViewerOpen(0, SelectedItems)));

        private MvxCommand _openSelectedInNordetiaViewerCommand;

        private MvxCommand _rotateImageLeftCommand;

        public MvxCommand RotateImageLeftCommand
        {
            get
            {
                // A local async method wraps the await so that MvxCommand can take a plain
                // synchronous action.
                async void RotateImageLeftAction()
                {
                    await RotateImage(RotationDirection.CCW90);
                }

                // The discard assignment has no effect. The getter returns the cached command and
                // creates it only on the first read.
                return _ = _rotateImageLeftCommand ??
                           (_rotateImageLeftCommand = new MvxCommand(RotateImageLeftAction));
            }
        }

        private MvxCommand _rotateImageRightCommand;

        public MvxCommand RotateImageRightCommand
        {
            get
            {
                async void RotateImageRightAction()
                {
                    await RotateImage(RotationDirection.CW90);
                }

                return _ = _rotateImageRightCommand ??
                           (_rotateImageRightCommand = new MvxCommand(RotateImageRightAction));
            }
        }

        /// <summary>
        /// Backing field for IncludePhotosWithUntaggedFaces.
        /// </summary>
        private bool _includePhotosWithUntaggedFaces;

        /// <summary>
        /// False when no result view is loaded, because SelectedItems is then null.
        /// SelectedItemsChanged and ClearSearchResults raise its change notification.
        /// </summary>
        public bool OneOrMoreAreSelected => SelectedItems != null && SelectedItems.Any();

        /// <summary>
        /// Comparing with true turns a missing result view or a null result list into false.
        /// </summary>
        public bool AnySearchResults => _searchResultsViewModel?.ActiveSearchResults?.Any() == true;

        private MvxCommand _openAllInNordetiaViewerCommand;

        public MvxCommand OpenAllInNordetiaViewerCommand
        {
            get
            {
                void OpenAllInNordetiaViewerAction()
                {
                    // The command returns at once. The navigation runs on the main thread and
                    // reads ActiveSearchResults at that moment, not when the command was invoked.
                    _ = Task.Run(() => InvokeOnMainThread(async () => { await PhotoViewerOpen(0, _searchResultsViewModel.ActiveSearchResults); }));
                }

                return _ = _openAllInNordetiaViewerCommand ??
                           (_openAllInNordetiaViewerCommand = new MvxCommand(OpenAllInNordetiaViewerAction));
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Defaults keep every file type, leave both dates empty and start all name and filter
        /// lists and the result list empty. The services are only stored here, except for the
        /// licence manager, which is queried once at the end.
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
            ISettingsService settingsService)
        {
            _keepJpeg = true;
            _keepPng = true;
            _keepTiff = true;
            _keepHeic = true;
            _keepRaw = true;
            _showRaw = true;
            _startDate = null;
            _endDate = null;
            _allKeywords = new MvxObservableCollection<string>();
            _keywordFilter = new MvxObservableCollection<string>();
            _keywordExclusionFilter = new MvxObservableCollection<string>();
            _allIdentifiedPeople = new MvxObservableCollection<string>();
            _peopleFilter = new MvxObservableCollection<string>();
            _peopleExclusionFilter = new MvxObservableCollection<string>();
            _searchResults = new List<SearchResultItem>();
            topNavViewModelType = typeof(CommonTopNavViewModel);
            _nordetiaImageKeywordService = nordetiaImageKeywordService;
            _applicationManagerService = applicationManagerService;
            _imageFileService = imageFileService;
            _dialogService = dialogService;
            _libraryService = libraryService;
            _faceService = faceService;
            _viewModelLoader = viewModelLoader;
            _licenseManagerService = licenseManagerService;
            _settingsService = settingsService;
            // Replaces the earlier default, so ShowRaw is true only when the licence supports
            // scanning RAW files.
            _showRaw = licenseManagerService.IsFeatureSupported(SupportedFeature.ScanRAWFiles);
        }

        /// <summary>
        /// If any navigation parameters are present, only the folder and the included people come
        /// from them and every other filter keeps its constructor default. Otherwise all filters
        /// are restored from WorkspaceState. Either branch then resets the display style to
        /// FolderView before the base initialization runs.
        /// </summary>
        public override async Task Initialize()
        {
            if (!_setByWorkspaceState)
            {
                _setByWorkspaceState = true;

                if (Parameter.HasParameters())
                {
                    if (!string.IsNullOrEmpty(Parameter.SearchFolder))
                    {
                        SearchBaseDirectory = Parameter.SearchFolder;
                        IsBaseDirectorySet = true;
                    }

                    if (Parameter.IncludedPeople != null)
                    {
                        foreach (var person in Parameter.IncludedPeople)
                        {
                            PeopleFilter.Add(person);
                        }
                    }

                    _setByParameter = true;
                }
                else
                {
                    // Assigns the backing field directly, so no property change is raised for the
                    // name filter here.
                    _nameFilterText = WorkspaceState.NameFilter;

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
                    IncludePhotosWithOnlyPeople = WorkspaceState.IncludePhotosWithOnlyPeople;
                    IncludePhotosWithUntaggedFaces = WorkspaceState.IncludePhotosWithUntaggedFaces;
                    // Saved lists are only added. On the first Initialize the filter lists are
                    // still empty, so they end up equal to the saved lists.
                    if (WorkspaceState.IncludePeople != null && WorkspaceState.IncludePeople.Any())
                    {
                        PeopleFilter.AddRange(WorkspaceState.IncludePeople);
                    }

                    if (WorkspaceState.ExcludePeople != null && WorkspaceState.ExcludePeople.Any())
                    {
                        PeopleExclusionFilter.AddRange(WorkspaceState.ExcludePeople);
                    }

                    if (WorkspaceState.IncludeKeywords != null && WorkspaceState.IncludeKeywords.Any())
                    {
                        KeywordFilter.AddRange(WorkspaceState.IncludeKeywords);
                    }

                    if (WorkspaceState.ExcludeKeywords != null && WorkspaceState.ExcludeKeywords.Any())
                    {
                        KeywordExclusionFilter.AddRange(WorkspaceState.ExcludeKeywords);
                    }

                    // Dates are restored only when saved, so a missing date keeps the
                    // constructor's null.
                    if (WorkspaceState.StartDate != null)
                    {
                        StartDate = WorkspaceState.StartDate;
                    }

                    if (WorkspaceState.Enddate != null)
                    {
                        EndDate = WorkspaceState.Enddate;
                    }
                }

                _searchResultStyle = SearchResultStyle.FolderView;

                await base.Initialize();
            }
        }

        public override void ViewAppearing()
        {
            // Keywords accept every entity. People below are limited to Identified ones, so
            // unidentified faces never appear in the name list.
            _keywordsCollectionView = new EntityCollectionView<TrackedKeyword>(NordetiaDataProvider.Keywords,
                obj => true);

            _keywordsCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedKeyword.Text), ListSortDirection.Ascending));

            // The handler inserts and removes by the view's indexes. The name list is therefore
            // rebuilt in the view's sorted order right after subscribing, so both share the same
            // positions.
            _keywordsCollectionView.CollectionChanged += AllKeywordsView_CollectionChanged;
            // Clearing first stops a repeated appearance from adding every name a second time.
            AllKeywords.Clear();
            foreach (var keyword in _keywordsCollectionView)
            {
                AllKeywords.Add(keyword.Text);
            }

            _peopleCollectionView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People,
                obj => obj.IdentificationStatus == PersonIdentificationStatus.Identified);

            _peopleCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedPerson.Name), ListSortDirection.Ascending));

            _peopleCollectionView.CollectionChanged += AllIdentifiedPeopleView_CollectionChanged;
            AllIdentifiedPeople.Clear();
            foreach (var person in _peopleCollectionView)
            {
                AllIdentifiedPeople.Add(person.Name);
            }
        }

        /// <summary>
        /// Unsubscribes before disposing, so the name lists get no further updates once the view is
        /// gone. Nulling the fields turns a second call into a no-op.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (_keywordsCollectionView != null)
            {
                _keywordsCollectionView.CollectionChanged -= AllKeywordsView_CollectionChanged;
                _keywordsCollectionView.Dispose();
                _keywordsCollectionView = null;
            }

            if (_peopleCollectionView != null)
            {
                _peopleCollectionView.CollectionChanged -= AllIdentifiedPeopleView_CollectionChanged;
                _peopleCollectionView.Dispose();
                _peopleCollectionView = null;
            }
        }

        /// <summary>
        /// Each appearance makes a fresh count pane and reloads the result view model for the
        /// current style, then hands it the existing results so they survive the view being hidden
        /// and shown again.
        /// </summary>
        public override void ViewAppeared()
        {
            _searchCountPaneViewModel = new SearchCountPaneViewModel();
            NavigationService.Navigate(_searchCountPaneViewModel);

            LoadSearchResultView(_searchResultStyle);
            _searchResultsViewModel.UpdateSearchResults(_searchResults);

            // _setByParameter is not reset here, so every later appearance also reruns the search.
            if (_setByParameter)
            {
                UpdateFilters();
            }
        }

        #endregion

        #region Events / Event Handlers

        /// <summary>
        /// Keeps AllIdentifiedPeople aligned with the sorted people view by index. Add inserts each
        /// new name at its view position, and Remove deletes the same number of entries from the
        /// old position. Other actions such as Replace, Move and Reset are ignored. Exceptions are
        /// logged and not rethrown, so a failed update leaves the list as it was partly changed.
        /// </summary>
        private void AllIdentifiedPeopleView_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("AllIdentifiedPeople.CollectionChanged()");
                Logger.Debug("e.Action: {0} e.NewItems.Count: {1} e.NewStartingIndex: {2} e.OldItems.Count: {3} e.OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                Logger.Debug("AllIdentifiedPeople.Count: {0}", AllIdentifiedPeople.Count);
            }

            try
            {
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        // Example: two people added at NewStartingIndex 3 are inserted at
                        // positions 3 and 4.
                        for (var i = 0; i < e.NewItems.Count; ++i)
                        {

                            var person = e.NewItems[i] as TrackedPerson;
                            AllIdentifiedPeople.Insert(i + e.NewStartingIndex, person.Name);
                        }

                        break;

                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        // The loop variable only counts removals. Each RemoveAt at the same start
                        // index shifts the next entry into that slot, so two items removed from
                        // index 5 are both deleted by RemoveAt(5).
                        for (var i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; ++i)
                        {
                            AllIdentifiedPeople.RemoveAt(e.OldStartingIndex);
                        }

                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "AllIdentifiedPeople.CollectionChanged");
            }
        }

        /// <summary>
        /// Same index mirroring as the people handler, but for keyword text and with no filter on
        /// which keywords are included.
        /// </summary>
        private void AllKeywordsView_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("AllKeywords.CollectionChanged()");
                Logger.Debug("e.Action: {0} e.NewItems.Count: {1} e.NewStartingIndex: {2} e.OldItems.Count: {3} e.OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                Logger.Debug("AllKeywords.Count: {0}", AllKeywords.Count);
            }

            try
            {
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        for (var i = 0; i < e.NewItems.Count; ++i)
                        {
                            // A direct cast is used here. An item of another type throws, and the
                            // catch below logs it.
                            var trackedKeyword = (TrackedKeyword) e.NewItems[i];
                            AllKeywords.Insert(i + e.NewStartingIndex, trackedKeyword.Text);
                        }

                        break;

                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        for (var i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; ++i)
                        {
                            AllKeywords.RemoveAt(e.OldStartingIndex);
                        }

                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "AllKeywords.CollectionChanged");
            }
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Cancels any running search and puts every filter back to its constructor default: all
        /// file types kept, face flags off, lists emptied, no dates and an empty name. It then
        /// clears the folder, the results and the counts. Saving at the end makes the workspace
        /// state hold these cleared values.
        /// </summary>
        private void ClearFilters()
        {
            _cancellationTokenSource?.Cancel();

            EndDate = null;
            StartDate = null;

            KeywordExclusionFilter.Clear();
            KeywordFilter.Clear();
            PeopleExclusionFilter.Clear();
            PeopleFilter.Clear();
            IncludePhotosWithZeroFaces = false;
            IncludePhotosWithOnlyPeople = false;
            IncludePhotosWithUntaggedFaces = false;
            NameFilterText = string.Empty;
            KeepJpeg = true;
            KeepPng = true;
            KeepTiff = true;
            KeepRaw = true;
            KeepHeic = true;

            ClearBaseDirectory();
            ClearSearchResults();
            _searchCountPaneViewModel.UpdateCount(0, 0);
            SaveSearchState();
        }

        private void ClearBaseDirectory()
        {
            IsBaseDirectorySet = false;
            SearchBaseDirectory = string.Empty;
        }

        /// <summary>
        /// Empties the shared list in place, so the instance the result view holds is emptied too,
        /// then passes it to the view again and drops the selection. The view model must be loaded,
        /// because SelectedItems is used without a null check.
        /// </summary>
        private void ClearSearchResults()
        {
            _searchResults.Clear();
            _searchResultsViewModel.UpdateSearchResults(_searchResults);

            SelectedItems.Clear();

            RaisePropertyChanged(nameof(AnySearchResults));
            RaisePropertyChanged(nameof(OneOrMoreAreSelected));
        }

        /// <summary>
        /// Runs a search. The previous search is cancelled and the old results and counts are
        /// cleared on the calling thread. The query, counting and mapping then run on a background
        /// task, and the count pane update and the final flag reset are sent back to the main
        /// thread.
        /// </summary>
        public void UpdateFilters()
        {
            _cancellationTokenSource?.Cancel();

            _applicationManagerService.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);

            ClearSearchResults();
            _searchCountPaneViewModel.UpdateCount(0, 0);

            _cancellationTokenSource = new CancellationTokenSource();
            // The task keeps its own token source in this local. If a newer search replaces the
            // field, this task still checks its own token and can tell, by comparing with the
            // field, whether it is still the latest search.
            var cancellationTokenSource = _cancellationTokenSource;

            ProcessingSearchRequest = true;

            // Fire and forget. Every exception is caught inside the task, so none reaches the
            // caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    SaveSearchState();

                    // Only the checked file types are added. For example, with only JPEG and PNG
                    // kept, the list holds those two values.
                    var includedFileTypesRepo = new List<ImageFileType>();

                    if (KeepJpeg)
                    {
                        includedFileTypesRepo.Add(ImageFileType.Jpeg);
                    }

                    if (KeepPng)
                    {
                        includedFileTypesRepo.Add(ImageFileType.Png);
                    }

                    if (KeepTiff)
                    {
                        includedFileTypesRepo.Add(ImageFileType.Tiff);
                    }

                    if (KeepHeic)
                    {
                        includedFileTypesRepo.Add(ImageFileType.Heic);
                    }

                    if (KeepRaw)
                    {
                        includedFileTypesRepo.Add(ImageFileType.Raw);
                    }

                    // A blank or null name filter becomes an empty string, and any other text is
                    // trimmed. BaseDirectory is null unless a folder is set.
                    _activeSearchCriteria = new ImageFileSearchCriteria
                    {
                        EndTime = EndDate,
                        StartTime = StartDate,
                        IncludedPeopleNames = PeopleFilter,
                        ExcludedPeopleNames = PeopleExclusionFilter,
                        IncludePhotosWithZeroFaces = IncludePhotosWithZeroFaces,
                        IncludePhotosWithOnlyPeople = IncludePhotosWithOnlyPeople,
                        IncludePhotosWithUntaggedFaces = IncludePhotosWithUntaggedFaces,
                        IncludedKeywords = KeywordFilter,
                        ExcludedKeywords = KeywordExclusionFilter,
                        FileNameFilter = string.IsNullOrEmpty(NameFilterText) ? "" : NameFilterText.Trim(),
                        IncludedImageFileTypes = includedFileTypesRepo,
                        BaseDirectory = IsBaseDirectorySet ? SearchBaseDirectory : null
                    };

                    // The using declaration keeps the ambient context scope open to the end of the
                    // try block, so the deferred query below runs inside it.
                    using var dbContext =
                        DbContextScopeFactory.Create();

                    var imageFiles = await _imageFileService.GetWithSearchCriteria(_activeSearchCriteria);

                    // Counts all matches before the cap below, so the count pane can show more
                    // matches than are loaded.
                    var filesFoundCount = await imageFiles.CountAsync(cancellationTokenSource.Token);

                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Ordering by name before Take means the cap keeps the alphabetically first
                    // files. For example, 30000 matches load the first 25000 names, and the pane
                    // receives 30000 as the found count.
                    imageFiles = imageFiles.OrderBy(a => a.Name);

                    var results = await imageFiles.Take(25000).ToListAsync(cancellationTokenSource.Token);

                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Assigns a new list to the field rather than filling the old one.
                    _searchResults = results.Select(ImageFileToSearchResultItem).ToList();

                    await _searchResultsViewModel.UpdateSearchResults(_searchResults);

                    InvokeOnMainThread(() =>
                    {
                        // The second number is the result view model's own count, taken after it
                        // received the new results.
                        _searchCountPaneViewModel.UpdateCount(filesFoundCount,
                            _searchResultsViewModel.SearchResults.Count);

                        Logger.Debug("Found {0} results.", _searchResults.Count);
                    });
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn("Search result processing was cancelled.");
                    // Clearing runs on the main thread because the results list is shared with the
                    // UI-bound result views.
                    // A newer search has its own results, which this one must not clear.
                    InvokeOnMainThread(() =>
                    {
                        if (_cancellationTokenSource == cancellationTokenSource)
                        {
                            _searchResults.Clear();
                        }
                    });
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                finally
                {
                    // Every exit path runs this block, so the processing status is always reset.
                    // The busy flag and the token source are reset only by the latest search, so
                    // a newer search keeps its own.
                    InvokeOnMainThread(() =>
                    {
                        if (_cancellationTokenSource == cancellationTokenSource)
                        {
                            ProcessingSearchRequest = false;
                            _cancellationTokenSource = null;
                        }
                        _applicationManagerService.RaiseCommandProcessingStatusChanged(this,
                            CommandProcessingStatus.Complete);
                    });
                }
            });
        }

        /// <summary>
        /// Copies each filter list into a new List, so later edits to the live filters do not
        /// change the saved state. The folder is written only while one is set. This also runs on
        /// the background search task.
        /// </summary>
        private void SaveSearchState()
        {
            WorkspaceState.NameFilter = NameFilterText;
            WorkspaceState.IncludePeople = new List<string>(PeopleFilter);
            WorkspaceState.ExcludePeople = new List<string>(PeopleExclusionFilter);
            WorkspaceState.IncludeKeywords = new List<string>(KeywordFilter);
            WorkspaceState.ExcludeKeywords = new List<string>(KeywordExclusionFilter);
            WorkspaceState.IncludePhotosWithZeroFaces = IncludePhotosWithZeroFaces;
            WorkspaceState.IncludePhotosWithOnlyPeople = IncludePhotosWithOnlyPeople;
            WorkspaceState.IncludePhotosWithUntaggedFaces = IncludePhotosWithUntaggedFaces;
            if (IsBaseDirectorySet)
            {
                WorkspaceState.SearchInFolder = SearchBaseDirectory;
            }

            WorkspaceState.KeepJpeg = KeepJpeg;
            WorkspaceState.KeepPng = KeepPng;
            WorkspaceState.KeepTiff = KeepTiff;
            WorkspaceState.KeepHeic = KeepHeic;
            WorkspaceState.KeepRaw = KeepRaw;
            WorkspaceState.StartDate = StartDate;
            WorkspaceState.Enddate = EndDate;
        }

        /// <summary>
        /// Opens the folder picker at the current base folder, or at its default when none is set.
        /// A folder accepted only if FindLibraryFromPath finds a library for it; otherwise an alert
        /// is shown and the current folder is kept.
        /// </summary>
        private void SelectSearchFolder()
        {
            var options = new FolderPickerDialogOptions
            {
                Title = Strings.Search_FolderPickerDialog_Title,
                InitialDirectory = string.IsNullOrEmpty(SearchBaseDirectory) ? null : SearchBaseDirectory
            };

            var result = _dialogService.FolderPickerDialog(options);

            if (result.DialogResult != DialogResult.OK)
            {
                return;
            }

            var selectedPath = result.SelectedPath;

            Library library = null;
            // Uses a read-only scope, because the library lookup only reads.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                library = _libraryService.FindLibraryFromPath(selectedPath);
            }

            if (library == null)
            {
                _dialogService.AlertDialog(Strings.Search_FolderPicker_InvalidFolderSelection);
                return;
            }

            SearchBaseDirectory = selectedPath;
            IsBaseDirectorySet = true;
        }

        /// <summary>
        /// Shows an alert when there are no results at all and another when nothing is selected,
        /// and opens the export dialog only when both checks pass. Only the ids of the selected
        /// items are passed on.
        /// </summary>
        private async Task ExportSelected()
        {
            if (_searchResults.Count < 1)
            {
                _dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            if (SelectedItems.Count < 1)
            {
                _dialogService.AlertDialog(Strings.Search_Export_NoSelectedItems);
                return;
            }

            var parameters = new ImageExportDialogViewModelParameters
            {
                ImageIds = SelectedItems.Select(x => x.ImageFileId).ToArray()
            };

            await NavigationService.Navigate<ImageExportDialogViewModel, ImageExportDialogViewModelParameters>(
                parameters);
        }

        /// <summary>
        /// Exports the result view's active results, which ActiveSearchResultsChanged counts
        /// separately from the full _searchResults list.
        /// </summary>
        private async Task ExportAll()
        {

            if (_searchResults.Count < 1)
            {
                _dialogService.AlertDialog(Strings.Search_Export_NoSearchResults);
                return;
            }

            var parameters = new ImageExportDialogViewModelParameters
            {
                ImageIds = _searchResultsViewModel.ActiveSearchResults.Select(x => x.ImageFile.Id).ToArray()
            };

            await NavigationService.Navigate<ImageExportDialogViewModel, ImageExportDialogViewModelParameters>(
                parameters);
        }

        /// <summary>
        /// The selection is used when any items are selected, and the active results otherwise.
        /// When both are empty the list stays null and PhotoViewerOpen does nothing. imageFileId
        /// tells the viewer which image to show first.
        /// </summary>
        public async Task OpenInNordetiaPhotoViewer(long? imageFileId)
        {
            ICollection<SearchResultItem> list = null;

            if (SelectedItems.Count > 0)
            {
                list = SelectedItems;
            }
            else
            {
                if (_searchResultsViewModel?.ActiveSearchResults.Count > 0)
                {
                    list = _searchResultsViewModel?.ActiveSearchResults;
                }
            }
            
            await PhotoViewerOpen(imageFileId, list);

        }

        /// <summary>
        /// Does nothing for a null or empty list. Otherwise the viewer receives the items' image
        /// files in list order.
        /// </summary>
        private async Task PhotoViewerOpen(long? imageFileId, ICollection<SearchResultItem> searchResultItems)
        {
            if (searchResultItems != null && searchResultItems.Any())
            {
                var parameters = new PhotoViewerViewModelParams
                {
                    ImageFiles = searchResultItems.Select(x => x.ImageFile).ToList(), ImageFileToDisplay = imageFileId
                };

                await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(parameters);
            }
        }

        #endregion

        #region Image Rotation

        /// <summary>
        /// The selection wins over the item that was acted on. For example, with three items
        /// selected, rotating an unselected fourth item rotates the three selected ones, and the
        /// fourth only when nothing is selected.
        /// </summary>
        public async Task RotateImage(RotationDirection rotationDirection, SearchResultItem searchResultItem)
        {
            if (SelectedItems.Any())
            {
                await RotateImage(rotationDirection, SelectedItems);
            }
            else
            {
                await RotateImage(rotationDirection, new List<SearchResultItem> { searchResultItem });
            }
        }

        /// <summary>
        /// Used by the toolbar commands, which do nothing when no item is selected.
        /// </summary>
        private async Task RotateImage(RotationDirection rotationDirection)
        {

            if (!SelectedItems.Any())
            {
                return;
            }

            await RotateImage(rotationDirection, SelectedItems);

            
        }

        /// <summary>
        /// Refuses to rotate unless metadata writing is enabled in settings. If even one item has a
        /// file type in the unsupported set, the whole batch is refused. After the rotate command
        /// runs, each item is told its image content changed.
        /// </summary>
        private async Task RotateImage(RotationDirection rotationDirection, ICollection<SearchResultItem> searchResultItems)
        {

            if (!_settingsService.GetSettings().ExportImageMetadata)
            {
                _dialogService.AlertDialog(Strings.RequiresMetadataWritingEnabledPrompt_Message, Strings.FeatureUnavailablePrompt_Title);
                return;
            }

            if (searchResultItems != null && searchResultItems.Any())
            {
                var files = searchResultItems.Select(x => x.ImageFile);

                var unsupportedFiletypeCount = searchResultItems.Count(x => ImageUtils.UNSUPPORTED_FILETYPE_TO_ROTATE.Contains(x.FileType));

                if (unsupportedFiletypeCount > 0)
                {
                    _dialogService.AlertDialog(Strings.UnsupportedFiletypeRotationPrompt_Message, Strings.FeatureUnavailablePrompt_Title);
                    return;
                }

                // Distinct makes an image id shared by several search items rotate only once.
                var imageIds = files.Select(x => x.NordetiaImageId).Distinct().ToArray();

                var rotateImageCommand = new RotateImageCommand(imageIds, rotationDirection);

                await CommandManager.Execute(rotateImageCommand);

                foreach (var searchResultItem in searchResultItems)
                {
                    searchResultItem.ImageContentChanged();
                }
            }

        }

        /// <summary>
        /// Blocks the calling thread until the face lookup completes. Faces with no PersonId are
        /// dropped, and only the linked Person of each remaining face is returned.
        /// </summary>
        internal IEnumerable<Person> GetIdentifiedPeopleByImageFile(long imageFileId)
        {
            var facesForFile = _faceService.GetFacesByNordetiaImage(imageFileId, true).Result;
            return facesForFile.Where(a => a.PersonId != null).Select(c => c.Person);
        }

        /// <summary>
        /// Also blocks on the service task, then returns the keyword linked to each image keyword
        /// entry.
        /// </summary>
        internal IEnumerable<Keyword> GetKeywordsForImage(long imageFileId)
        {
            var imageFileKeywords = _nordetiaImageKeywordService.GetByNordetiaImage(imageFileId).Result;
            return imageFileKeywords.Select(x => x.Keyword);
        }

        /// <summary>
        /// Swaps the result view model and gives it the current results, so changing style shows
        /// the same items without a new query.
        /// </summary>
        public void UpdateSearchResultStyle(SearchResultStyle newStyle)
        {
            Logger.Info("UpdateSearchResultStyle style={0}", newStyle);

            _searchResultStyle = newStyle;

            LoadSearchResultView(newStyle);
            _searchResultsViewModel.UpdateSearchResults(_searchResults);
        }

        /// <summary>
        /// FolderView loads the folder view model, while ListView and any other value fall through
        /// to the list view model. The `as` cast gives null if the loaded model is not a
        /// SearchResultsBaseViewModel.
        /// </summary>
        private void LoadSearchResultView(SearchResultStyle searchResultOption)
        {
            var searchResultsParameters = new SearchResultsViewModelParams(this, searchResultOption);

            switch (searchResultOption)
            {
                case SearchResultStyle.FolderView:

                    _searchResultsViewModel = _viewModelLoader.LoadViewModel(
                        new MvxViewModelRequest<SearchResultsFolderViewModel>(), searchResultsParameters,
                        null) as SearchResultsBaseViewModel;

                    break;

                case SearchResultStyle.ListView:
                default:

                    _searchResultsViewModel = _viewModelLoader.LoadViewModel(
                        new MvxViewModelRequest<SearchResultsListViewModel>(), searchResultsParameters,
                        null) as SearchResultsBaseViewModel;

                    break;
            }

            NavigationService.Navigate(_searchResultsViewModel);
        }

        /// <summary>
        /// Shows the total in _searchResults next to the active count, using 0 when the result view
        /// has no active list.
        /// </summary>
        public void ActiveSearchResultsChanged()
        {
            _searchCountPaneViewModel.UpdateCount(_searchResults.Count, _searchResultsViewModel.ActiveSearchResults?.Count ?? 0);
            RaisePropertyChanged(nameof(AnySearchResults));
        }

        public void SelectedItemsChanged()
        {
            RaisePropertyChanged(nameof(OneOrMoreAreSelected));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each item keeps a reference back to this view model.
        /// </summary>
        private SearchResultItem ImageFileToSearchResultItem(ImageFile imageFile)
        {
            return new SearchResultItem(this, imageFile);
        }

        #endregion
    }



}
