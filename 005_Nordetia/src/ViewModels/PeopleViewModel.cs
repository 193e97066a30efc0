/*
 * Shows the people in NordetiaDataProvider.People whose status is Identified as a paged face
 * gallery. It supports sorting, a delayed name search, multi-selection, keyboard moves, and batch
 * merge, export and delete commands. ViewAppearing builds a filtered, sorted EntityCollectionView
 * over the people, then an EntityCollectionViewWindow that exposes one page of it. The window's
 * change events are copied into FaceGalleryItemViewModels, which the view binds to. Sort, filter,
 * page-size and page changes rebuild the window and reload the gallery, while WorkspaceState and
 * the platform registry keep the filter, page and sort choice between visits. ViewDisappearing
 * disposes the window and view, so ViewAppearing must run again before paging or filtering uses
 * _peopleView.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	/// <summary>
	/// Workspace for the people gallery; it keeps a page number, a name filter and a sort category
	/// in PeopleViewModelState.
	/// </summary>
	public class PeopleViewModel : WorkspaceViewModel<object, PeopleViewModelState>
	{
		private static readonly global::NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Services injected by the constructor and never replaced afterwards.
		/// </summary>
		private IThumbnailService _thumbnailService;
		private IDialogService _dialogService;
		private ILibraryService _libraryService;
		private ILicenseManagerService _licenseManagerService;
		private ISettingsService _settingsService;
		private IPlatformRegistryService _platformRegistryService;
		private IPhotoExportService _photoExportService;
		/// <summary>
		/// Created on first appearing; every access uses ?. because it is null before that.
		/// </summary>
		private PeopleCountPaneViewModel _peopleCountPane;
		/// <summary>
		/// Every person that passes the filter, in sort order; its Count drives the page
		/// arithmetic.
		/// </summary>
		private EntityCollectionView<TrackedPerson> _peopleView;
		/// <summary>
		/// One page of _peopleView: MaxPeopleDisplay items starting at CurrentPageNumber *
		/// MaxPeopleDisplay; rebuilt on every page, sort or size change.
		/// </summary>
		private EntityCollectionViewWindow<TrackedPerson> _peopleWindow;
		private int _currentPageNumber = 0;
		/// <summary>
		/// Page size, meaning the number of people per window.
		/// </summary>
		private int _maxPeopleDisplay = 20;
		private SortCategory _selectedSortCategory;
		/// <summary>
		/// Must hold exactly the gallery items whose Selected flag is true; every selection helper
		/// updates both together.
		/// </summary>
		private HashSet<PeopleFaceGalleryItemViewModel> _selectedPeople = new HashSet<PeopleFaceGalleryItemViewModel>();
		private string _nameFilter = "";
		/// <summary>
		/// Set between ViewAppearing and ViewDisappearing; most derived flags return false while it
		/// is unset, since _peopleView may not exist yet.
		/// </summary>
		private bool _appeared;
		/// <summary>
		/// Source for the pending delayed filter update; null when none is pending.
		/// </summary>
		private CancellationTokenSource _filterCancellation;
		/// <summary>
		/// SelectedSortCategory stores the position of a label in this list, and
		/// GetPeopleSortOption later uses that number to index SortCategories, so this order must
		/// match CreatePeopleSortCategories.
		/// </summary>
		private List<string> _sortOptionLabels = new List<string>
		{
			StringTable.StringTable.GetResourceString(207920),
			StringTable.StringTable.GetResourceString(207948)
		};
		/// <summary>
		/// Never assigned in this class; until it holds a positive value, UpdateRowCount leaves
		/// _rowCount unchanged and vertical moves stay disabled.
		/// </summary>
		public int facesByRow;
		public int rowsByCluster;
		/// <summary>
		/// Number of gallery rows, used by vertical keyboard moves; computed by UpdateRowCount.
		/// </summary>
		private int _rowCount;
		private bool _enableListAnimations;
		private bool _isNavigateToSettingsPromptDisplayed;
		private MvxCommand _navigateToSettingsCommand;
		private MvxCommand _importFromJalroliaCommand;
		private MvxCommand _clearNameFilterCommand;
		private MvxCommand _displayNextPageCommand;
		private MvxCommand _displayPreviousPageCommand;
		private MvxCommand _moveToTheRightFaceCommand;
		private MvxCommand _moveToTheLeftFaceCommand;
		private MvxCommand _moveToTheUpFaceCommand;
		private MvxCommand _moveToTheDownFaceCommand;
		private MvxCommand _displayFacesForSelectedFaceCommand;
		private MvxCommand _selectAllFacesCommand;

		public double FaceThumbnailSizeW { get; set; }

		public double FaceThumbnailSizeH { get; set; }

		public int CurrentPageNumber
		{
			get
			{
				return _currentPageNumber;
			}
			// Also written to WorkspaceState, so ViewAppearing can restore the page on the next
			// visit.
			set
			{
				SetProperty(ref _currentPageNumber, value, StringTable.StringTable.GetResourceString(207552));
				WorkspaceState.CurrentPageNumber = value;
			}
		}

		public int MaxPeopleDisplay
		{
			get
			{
				return _maxPeopleDisplay;
			}
			// The comparison skips a refresh when the same size is assigned again.
			set
			{
				if (_maxPeopleDisplay != value)
				{
					SetProperty(ref _maxPeopleDisplay, value, StringTable.StringTable.GetResourceString(207590));
					OnMaxPeopleDisplayChanged();
				}
			}
		}

		public SortCategory SelectedSortCategory
		{
			get
			{
				return _selectedSortCategory;
			}
			// Compared by reference, so only a different SortCategory instance from SortCategories
			// triggers the work below.
			set
			{
				if (!ReferenceEquals(SelectedSortCategory, value))
				{
					SetProperty(ref _selectedSortCategory, value, StringTable.StringTable.GetResourceString(207304));
					WorkspaceState.SortCategory = _selectedSortCategory;
					ApplySortCategory(value);
					// The page is reset before CreatePeopleWindow so the new order is shown from
					// its first page; then the choice is persisted.
					CurrentPageNumber = 0;
					CreatePeopleWindow();
					ReloadFaceGallery();
					SetPeopleSortOption(_sortOptionLabels.FindIndex(0, label => label.Equals(_selectedSortCategory.Label)));
				}
			}
		}

		public string NameFilter
		{
			get
			{
				return _nameFilter;
			}
			// Each keystroke only saves the text and restarts the delay; the view's filter changes
			// later in ScheduleFilterUpdate.
			set
			{
				SetProperty(ref _nameFilter, value, StringTable.StringTable.GetResourceString(207626));
				WorkspaceState.FilterText = _nameFilter;
				ScheduleFilterUpdate();
			}
		}

		public IList<SortCategory> SortCategories { get; private set; }

		/// <summary>
		/// Items for the current page only, in window order; the window change handler inserts and
		/// removes by index, so its order must match _peopleWindow.
		/// </summary>
		public MvxObservableCollection<CommonFaceItemViewModel> FaceGalleryItemViewModels { get; } = new MvxObservableCollection<CommonFaceItemViewModel>();

		public MvxObservableCollection<PeopleViewModel> PeopleViewModels { get; } = new MvxObservableCollection<PeopleViewModel>();

		/// <summary>
		/// Counts all faces in the data provider, not just the shown page, and is false while the
		/// settings prompt is up.
		/// </summary>
		private bool AtLeastOneFace
		{
			get
			{
				if (_appeared)
				{
					return NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
				}
				return false;
			}
		}

		/// <summary>
		/// True when the current page shows at least one person.
		/// </summary>
		private bool AtLeastOnePerson
		{
			get
			{
				if (_appeared)
				{
					return FaceGalleryItemViewModels.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
				}
				return false;
			}
		}

		public bool EnableListAnimations
		{
			get
			{
				return _enableListAnimations;
			}
			set
			{
				SetProperty(ref _enableListAnimations, value, StringTable.StringTable.GetResourceString(207650));
			}
		}

		public bool IsEmptyFacesMessageDisplayed
		{
			get
			{
				if (_appeared)
				{
					// Holds when the page is empty, no faces exist at all, no prompt is shown and
					// no search text is entered.
					return !AtLeastOnePerson && !AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed && string.IsNullOrEmpty(NameFilter);
				}
				return false;
			}
		}

		public bool HasNoPeopleButAtLeastOneFaceMessageDisplayed
		{
			get
			{
				if (_appeared)
				{
					return !AtLeastOnePerson && AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed && string.IsNullOrEmpty(NameFilter);
				}
				return false;
			}
		}

		public bool IsEmptyFacesSearchMessageDisplayed
		{
			get
			{
				// Not gated by _appeared, unlike the other message flags.
				return !AtLeastOneFace && !string.IsNullOrEmpty(NameFilter);
			}
		}

		public bool IsPageNavigationApplicable
		{
			get
			{
				if (_appeared)
				{
					// True only when the filtered people outnumber one page; for example, 21
					// people with a page size of 20 gives two pages.
					return _peopleView.Count > MaxPeopleDisplay;
				}
				return false;
			}
		}

		public bool IsNavigateToSettingsPromptDisplayed
		{
			get
			{
				return _isNavigateToSettingsPromptDisplayed;
			}
			set
			{
				SetProperty(ref _isNavigateToSettingsPromptDisplayed, value, StringTable.StringTable.GetResourceString(207694));
				RaisePropertyChanged(StringTable.StringTable.GetResourceString(207768));
				RaisePropertyChanged(StringTable.StringTable.GetResourceString(207828));
				// The count pane is hidden while the prompt is up and shown again once it closes.
				if (value)
				{
					_peopleCountPane?.MakeInvisible();
				}
				else
				{
					_peopleCountPane?.MakeVisible();
				}
			}
		}

		public MvxCommand NavigateToSettingsCommand
		{
			get
			{
				// Each command is created on first access and then reused.
				return _navigateToSettingsCommand ?? (_navigateToSettingsCommand = new MvxCommand(NavigateToSettings));
			}
		}

		public MvxCommand ImportFromJalroliaCommand
		{
			get
			{
				return _importFromJalroliaCommand ?? (_importFromJalroliaCommand = new MvxCommand(ImportFromJalrolia));
			}
		}

		public MvxCommand ClearNameFilterCommand
		{
			get
			{
				return _clearNameFilterCommand ?? (_clearNameFilterCommand = new MvxCommand(ClearNameFilter));
			}
		}

		public MvxCommand DisplayNextPageCommand
		{
			get
			{
				return _displayNextPageCommand ?? (_displayNextPageCommand = new MvxCommand(DisplayNextPage));
			}
		}

		public MvxCommand DisplayPreviousPageCommand
		{
			get
			{
				return _displayPreviousPageCommand ?? (_displayPreviousPageCommand = new MvxCommand(DisplayPreviousPage));
			}
		}

		public MvxCommand MoveToTheRightFaceCommand
		{
			get
			{
				return _moveToTheRightFaceCommand ?? (_moveToTheRightFaceCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Right)));
			}
		}

		public MvxCommand MoveToTheLeftFaceCommand
		{
			get
			{
				return _moveToTheLeftFaceCommand ?? (_moveToTheLeftFaceCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Left)));
			}
		}

		public MvxCommand MoveToTheUpFaceCommand
		{
			get
			{
				return _moveToTheUpFaceCommand ?? (_moveToTheUpFaceCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Up)));
			}
		}

		public MvxCommand MoveToTheDownFaceCommand
		{
			get
			{
				return _moveToTheDownFaceCommand ?? (_moveToTheDownFaceCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Down)));
			}
		}

		public MvxCommand DisplayFacesForSelectedFaceCommand
		{
			get
			{
				return _displayFacesForSelectedFaceCommand ?? (_displayFacesForSelectedFaceCommand = new MvxCommand(DisplayFacesForSelectedFace));
			}
		}

		public MvxCommand SelectAllFacesCommand
		{
			get
			{
				return _selectAllFacesCommand ?? (_selectAllFacesCommand = new MvxCommand(SelectAllFaces));
			}
		}

		public PeopleViewModel(IThumbnailService thumbnailService, ILibraryService libraryService, IDialogService dialogService, ILicenseManagerService licenseManagerService, ISettingsService settingsService, IPlatformRegistryService platformRegistryService, IPhotoExportService photoExportService)
		{
			Title = Resources.Strings.People_Title;
			_thumbnailService = thumbnailService;
			_libraryService = libraryService;
			_dialogService = dialogService;
			topNavViewModelType = typeof(CommonTopNavViewModel);
			_licenseManagerService = licenseManagerService;
			_settingsService = settingsService;
			_platformRegistryService = platformRegistryService;
			_photoExportService = photoExportService;
			FaceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
			// Height is one and a half times the width, so a width of 100 gives a height of 150.
			FaceThumbnailSizeH = FaceThumbnailSizeW + FaceThumbnailSizeW / 2d;
		}

		public override void ViewAppeared()
		{
			// Runs after appearing, once the gallery is loaded, so the row count reflects the
			// first page.
			UpdateRowCount();
		}

		public override async void ViewAppearing()
		{
			_logger.Trace(StringTable.StringTable.GetResourceString(239022));
			// Guards against a second build while the view is already set up; ViewDisappearing
			// clears the flag.
			if (_appeared)
			{
				return;
			}
			_appeared = true;
			// Steps run in order: SortCategories must exist before GetPeopleSortOption indexes it,
			// and _peopleView must exist before ApplySortCategory and CreatePeopleWindow use it.
			SortCategories = CreatePeopleSortCategories();
			// Written to the field directly so the NameFilter setter does not schedule a delayed
			// update; CreatePeopleView applies this text at once.
			_nameFilter = WorkspaceState.FilterText;
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(207626));
			CreatePeopleView();
			// Assigned to the field rather than the property, which would persist the choice again
			// and rebuild the window twice.
			_selectedSortCategory = GetPeopleSortOption();
			ApplySortCategory(_selectedSortCategory);
			// The saved page may be past the end now; CreatePeopleWindow moves it back into range.
			CurrentPageNumber = WorkspaceState.CurrentPageNumber;
			CreatePeopleWindow();
			ReloadFaceGallery();
			_peopleCountPane = new PeopleCountPaneViewModel(this);
			await NavigationService.Navigate(_peopleCountPane);
			using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
			{
				// With no library yet, the gallery is replaced by the settings prompt until
				// OnLibraryAdded clears it.
				if (_libraryService.GetQueryable().Count() < 1)
				{
					IsNavigateToSettingsPromptDisplayed = true;
				}
			}
			// Unsubscribed in ViewDisappearing; the guard on _appeared keeps the handler from
			// being added twice.
			_libraryService.LibraryAdded += OnLibraryAdded;
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(239058));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(207304));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(207768));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(208398));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(207828));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(207694));
			await RaisePropertyChanged(StringTable.StringTable.GetResourceString(205782));
		}

		public override void ViewDisappearing()
		{
			_logger.Trace(StringTable.StringTable.GetResourceString(204952));
			if (_appeared)
			{
				// DisposePeopleView disposes the window too; the first call already set it to
				// null, so the second does nothing.
				DisposePeopleWindow();
				DisposePeopleView();
				_libraryService.LibraryAdded -= OnLibraryAdded;
				_appeared = false;
			}
		}

		private void OnLibraryAdded(object sender, EventArgs e)
		{
			// Fired by the library service; hiding the prompt also makes the count pane visible
			// again.
			IsNavigateToSettingsPromptDisplayed = false;
		}

		/// <summary>
		/// Copies one page-window change into FaceGalleryItemViewModels, then refreshes the derived
		/// flags and the count pane.
		/// </summary>
		private void OnPeopleWindowCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (_logger.IsTraceEnabled)
			{
				_logger.Trace(StringTable.StringTable.GetResourceString(207972));
				_logger.Trace(StringTable.StringTable.GetResourceString(206302), e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
				_logger.Trace(StringTable.StringTable.GetResourceString(206480), FaceGalleryItemViewModels.Count);
			}
			try
			{
				// Runs on every window change, before the gallery is updated.
				if (_licenseManagerService.HasPeopleCountConstraint())
				{
					_licenseManagerService.UpdatePeopleCountConstraint();
				}
				switch (e.Action)
				{
				case NotifyCollectionChangedAction.Add:
					// New people are inserted at their window position; for example, two items
					// added at index 5 go to positions 5 and 6.
					for (int i = 0; i < e.NewItems.Count; i++)
					{
						TrackedPerson person = e.NewItems[i] as TrackedPerson;
						_logger.Debug(StringTable.StringTable.GetResourceString(208032), person.Name);
						CommonFaceItemViewModel item = CreateFaceItem(person);
						// A person without a thumbnail id has no item, so indexes would no longer
						// line up; the whole page is rebuilt instead, and break leaves the for
						// loop.
						if (item == null)
						{
							ReloadFaceGallery();
							break;
						}
						FaceGalleryItemViewModels.Insert(i + e.NewStartingIndex, item);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					// Each removal shifts the later items down, so the same start index is removed
					// once per old item.
					for (int i = 0; i < e.OldItems.Count; i++)
					{
						PeopleFaceGalleryItemViewModel item = FaceGalleryItemViewModels[e.OldStartingIndex] as PeopleFaceGalleryItemViewModel;
						_logger.Debug(StringTable.StringTable.GetResourceString(208118), item.Person.Name);
						FaceGalleryItemViewModels.RemoveAt(e.OldStartingIndex);
					}
					break;
				case NotifyCollectionChangedAction.Replace:
					foreach (TrackedPerson person in e.NewItems)
					{
						// Replacements are matched by person id and update the existing item in
						// place instead of recreating it.
						PeopleFaceGalleryItemViewModel item = FaceGalleryItemViewModels.Where(vm => ((PeopleFaceGalleryItemViewModel)vm).Person.Id == person.Id).FirstOrDefault() as PeopleFaceGalleryItemViewModel;
						TrackedPerson previousPerson = item.Person;
						item.Person = person;
						bool reloadThumbnail;
						// The thumbnail is reloaded when the id changed, or when it is unchanged
						// but none was loaded yet; a person with no thumbnail id keeps the current
						// image.
						if (person.ThumbnailId.HasValue)
						{
							if (previousPerson.ThumbnailId.HasValue && previousPerson.ThumbnailId.Value == person.ThumbnailId.Value)
							{
								reloadThumbnail = item.Thumbnail == null;
							}
							else
							{
								reloadThumbnail = true;
							}
						}
						else
						{
							reloadThumbnail = false;
						}
						if (reloadThumbnail)
						{
							using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
							{
								item.Thumbnail = _thumbnailService.Find(person.ThumbnailId.Value);
							}
						}
					}
					break;
				default:
					// Move and Reset are not copied item by item; the page is rebuilt from the
					// window.
					ReloadFaceGallery();
					break;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, StringTable.StringTable.GetResourceString(208208));
				ReloadFaceGallery();
			}
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(205782));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(208366));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(207768));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(207828));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(208398));
			_peopleCountPane?.UpdateCount();
		}

		/// <summary>
		/// Disposes the window before the view it reads from, and nulls both so later checks see
		/// them as gone.
		/// </summary>
		private void DisposePeopleView()
		{
			DisposePeopleWindow();
			if (_peopleView != null)
			{
				_peopleView.Dispose();
				_peopleView = null;
			}
		}

		private void DisposePeopleWindow()
		{
			if (_peopleWindow != null)
			{
				// Unsubscribed before disposal so a disposed window cannot reach the gallery.
				_peopleWindow.CollectionChanged -= OnPeopleWindowCollectionChanged;
				_peopleWindow.Dispose();
				_peopleWindow = null;
			}
		}

		private void CreatePeopleView()
		{
			// Built with the current filter text; sort descriptions are applied afterwards by
			// ApplySortCategory.
			_peopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, CreatePeopleFilter(_nameFilter));
		}

		/// <summary>
		/// Replaces the page window, moving the page number back until it points inside the view.
		/// </summary>
		private void CreatePeopleWindow()
		{
			DisposePeopleWindow();
			int page = _currentPageNumber;
			// Steps back while the page starts at or past the end; with 45 people and 20 per page,
			// page 3 starts at 60, so it moves to page 2, which starts at 40 and shows 5 people;
			// an empty view ends at page 0.
			while (page > 0 && page * MaxPeopleDisplay >= _peopleView.Count)
			{
				page--;
			}
			CurrentPageNumber = Math.Max(0, page);
			_peopleWindow = new EntityCollectionViewWindow<TrackedPerson>(_peopleView, MaxPeopleDisplay, CurrentPageNumber * MaxPeopleDisplay);
			_peopleWindow.CollectionChanged += OnPeopleWindowCollectionChanged;
		}

		/// <summary>
		/// Rebuilds every item for the current window; list animations are off during the rebuild
		/// so clearing and refilling does not animate item by item.
		/// </summary>
		private void ReloadFaceGallery()
		{
			try
			{
				EnableListAnimations = false;
				FaceGalleryItemViewModels.Clear();
				foreach (TrackedPerson person in _peopleWindow)
				{
					CommonFaceItemViewModel item = CreateFaceItem(person);
					// People without a thumbnail id are left out, so the gallery can hold fewer
					// items than the window.
					if (item != null)
						FaceGalleryItemViewModels.Add(item);
				}
			}
			finally
			{
				EnableListAnimations = true;
			}
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(205782));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(208366));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(207768));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(207828));
			RaisePropertyChanged(StringTable.StringTable.GetResourceString(208398));
			_peopleCountPane?.UpdateCount();
		}

		/// <summary>
		/// Returns null for a person without a thumbnail id; the gallery leaves that person out.
		/// </summary>
		private CommonFaceItemViewModel CreateFaceItem(TrackedPerson person)
		{
			PeopleFaceGalleryItemViewModel item = null;
			// The thumbnail is looked up by id.
			if (person.ThumbnailId.HasValue)
			{
				Thumbnail thumbnail = _thumbnailService.GetThumbnail(person.ThumbnailId.Value);
				item = new PeopleFaceGalleryItemViewModel(person, thumbnail, this);
			}
			return item;
		}

		/// <summary>
		/// Swaps the view's sort descriptions for those of the matching category; a category not in
		/// SortCategories, matched by reference, leaves the sort unchanged.
		/// </summary>
		private void ApplySortCategory(SortCategory sortCategory)
		{
			foreach (SortCategory category in SortCategories)
			{
				if (ReferenceEquals(category, sortCategory))
				{
					var sortDescriptions = _peopleView.SortDescriptions;
					sortDescriptions.Clear();
					foreach (SortDescription sortDescription in category.SortDescriptions)
					{
						sortDescriptions.Add(sortDescription);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Applies the filter 750 ms after the last change; each call cancels the previous token,
		/// so only the newest pending update runs.
		/// </summary>
		private void ScheduleFilterUpdate()
		{
			CancelPendingFilter();
			CancellationTokenSource cancellation = new CancellationTokenSource();
			_filterCancellation = cancellation;
			((Func<Task>)(async () =>
			{
				await Task.Delay(750);
				// Text that is only whitespace becomes empty, which selects the filter with no
				// name test.
				string filter = NameFilter.Trim().Length > 0 ? NameFilter : string.Empty;
				if (!cancellation.IsCancellationRequested)
				{
					_peopleView.Filter = CreatePeopleFilter(filter);
					// A new filter starts again from the first page.
					CurrentPageNumber = 0;
					RefreshPage();
				}
			}))();
		}

		/// <summary>
		/// Empty text matches every Identified person; otherwise every word must appear in the
		/// lowercased name. For example, "  Ann  Lee" becomes "ann  lee", splits into "ann", "" and
		/// "lee", drops the blank word, and matches "Leeann Smith".
		/// </summary>
		private static Predicate<TrackedPerson> CreatePeopleFilter(string filter)
		{
			if (string.IsNullOrEmpty(filter))
			{
				return person => person.IdentificationStatus == PersonIdentificationStatus.Identified;
			}
			filter = filter.TrimStart().ToLower();
			string[] words = filter.Split(' ');
			if (words.Any())
			{
				IEnumerable<string> blankWords = words.Where(string.IsNullOrWhiteSpace);
				if (blankWords.Any())
				{
					words = words.Where(word => !blankWords.Contains(word)).ToArray();
				}
			}
			return person =>
			{
				if (person.IdentificationStatus != PersonIdentificationStatus.Identified)
				{
					return false;
				}
				foreach (string word in words)
				{
					if (!person.Name.ToLower().Contains(word))
					{
						return false;
					}
				}
				return true;
			};
		}

		public void DisplayPersonDetailsView(TrackedPerson person)
		{
			// The person is passed both as the navigation argument and as the typed parameter.
			NordetiaNavigationService.NavigateToWorkspace<TrackedPerson>(typeof(PeopleDetailsFaceGalleryViewModel), person, person);
		}

		private IList<SortCategory> CreatePeopleSortCategories()
		{
			List<SortCategory> categories = new List<SortCategory>();
			// The first category sorts by one ascending key.
			categories.Add(new SortCategory(Resources.Strings.People_Sort_Alphabetical, new SortDescription[]
			{
				new SortDescription(StringTable.StringTable.GetResourceString(10644), ListSortDirection.Ascending)
			}));
			// The second category sorts by a descending key first and breaks ties with the same
			// ascending key as the first category; GetPeopleSortOption falls back to it.
			categories.Add(new SortCategory(Resources.Strings.People_Sort_Popularity, new SortDescription[]
			{
				new SortDescription(StringTable.StringTable.GetResourceString(208470), ListSortDirection.Descending),
				new SortDescription(StringTable.StringTable.GetResourceString(10644), ListSortDirection.Ascending)
			}));
			return categories;
		}

		/// <summary>
		/// Leaves the given item as the only selection.
		/// </summary>
		public void ReplaceSelectedPeople(PeopleFaceGalleryItemViewModel viewModel)
		{
			ClearSelection();
			SelectPerson(viewModel);
		}

		public void ClearSelectedPeople()
		{
			ClearSelection();
		}

		public void ToggleSelectionOfPerson(PeopleFaceGalleryItemViewModel viewModel)
		{
			if (viewModel.Selected)
			{
				DeselectPerson(viewModel);
			}
			else
			{
				SelectPerson(viewModel);
			}
		}

		/// <summary>
		/// AddToSelection below has the same effect, setting the flag and the set entry together.
		/// </summary>
		private void SelectPerson(PeopleFaceGalleryItemViewModel viewModel)
		{
			if (!viewModel.Selected)
			{
				viewModel.Selected = true;
				_selectedPeople.Add(viewModel);
			}
		}

		private void DeselectPerson(PeopleFaceGalleryItemViewModel viewModel)
		{
			if (viewModel.Selected)
			{
				viewModel.Selected = false;
				_selectedPeople.Remove(viewModel);
			}
		}

		/// <summary>
		/// Flags are cleared before the set is emptied so no item stays marked as selected.
		/// </summary>
		private void ClearSelection()
		{
			foreach (PeopleFaceGalleryItemViewModel item in _selectedPeople)
			{
				if (item.Selected)
				{
					item.Selected = false;
				}
			}
			_selectedPeople.Clear();
		}

		/// <summary>
		/// The target person is excluded by id, so only the other selected people are merged into
		/// it; with nothing else selected the array is empty.
		/// </summary>
		public async Task MergeSelectedItemsIntoPerson(PeopleFaceGalleryItemViewModel viewModel)
		{
			if (viewModel.Selected)
			{
				viewModel.Selected = false;
			}
			long[] personIds = _selectedPeople.Where(item => item.Person.Id != viewModel.Person.Id).Select(item => item.Person.Id).ToArray();
			MergePeopleCommand mergeCommand = new MergePeopleCommand(personIds, viewModel.Person.Id);
			await CommandManager.Execute(mergeCommand);
		}

		public async Task ExportAllFaceThumbnails(PeopleFaceGalleryItemViewModel viewModel)
		{
			// Works on a copy, so adding the clicked item does not change the real selection; the
			// set drops the item if it is already selected.
			HashSet<PeopleFaceGalleryItemViewModel> exportPeople = new HashSet<PeopleFaceGalleryItemViewModel>(_selectedPeople);
			if (!viewModel.Selected)
			{
				exportPeople.Add(viewModel);
			}
			string destinationFolder = _photoExportService.ChooseDestinationFolder();
			// An empty result means no folder was chosen; nothing is exported.
			if (string.IsNullOrEmpty(destinationFolder))
			{
				_logger.Warn(StringTable.StringTable.GetResourceString(238608));
				return;
			}
			try
			{
				ExportFaceThumbnailsCommand exportCommand = new ExportFaceThumbnailsCommand(null, string.Empty, destinationFolder, exportPeople.Select(item => item.Person.Id).ToArray());
				await CommandManager.Execute(exportCommand);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, StringTable.StringTable.GetResourceString(238750));
			}
		}

		public async Task ExportFaceIdentifyingThumbnails(PeopleFaceGalleryItemViewModel viewModel)
		{
			// The same as ExportAllFaceThumbnails, but runs the identifying-thumbnail export
			// command.
			HashSet<PeopleFaceGalleryItemViewModel> exportPeople = new HashSet<PeopleFaceGalleryItemViewModel>(_selectedPeople);
			if (!viewModel.Selected)
			{
				exportPeople.Add(viewModel);
			}
			string destinationFolder = _photoExportService.ChooseDestinationFolder();
			if (string.IsNullOrEmpty(destinationFolder))
			{
				_logger.Warn(StringTable.StringTable.GetResourceString(238856));
				return;
			}
			try
			{
				ExportFaceIdentifyingThumbnailsCommand exportCommand = new ExportFaceIdentifyingThumbnailsCommand(exportPeople.Select(item => item.Person.Id).ToArray(), destinationFolder);
				await CommandManager.Execute(exportCommand);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, StringTable.StringTable.GetResourceString(237408));
			}
		}

		/// <summary>
		/// Selects every item from the first selected item through the clicked one, in either
		/// direction. With A to E and B selected, clicking D adds B, C and D; with D selected,
		/// clicking B adds B, C and D and stops at D. Nothing happens when nothing is selected.
		/// </summary>
		public void RangeSelection(PeopleFaceGalleryItemViewModel selectedViewModel)
		{
			if (!_selectedPeople.Any())
			{
				return;
			}
			bool reachedTarget = false;
			bool reachedSelection = false;
			foreach (PeopleFaceGalleryItemViewModel item in FaceGalleryItemViewModels)
			{
				if (item.Selected)
				{
					reachedSelection = true;
					// A target that is already selected passes both bounds at once.
					reachedTarget |= ReferenceEquals(item, selectedViewModel);
				}
				else if (ReferenceEquals(item, selectedViewModel))
				{
					reachedTarget = true;
				}
				// Exactly one bound has been reached, so the item lies inside the range.
				if (reachedTarget != reachedSelection)
				{
					AddToSelection(item);
				}
				else if (reachedTarget && reachedSelection)
				{
					AddToSelection(item);
					break;
				}
			}
		}

		private void AddToSelection(PeopleFaceGalleryItemViewModel viewModel)
		{
			if (!viewModel.Selected)
			{
				_selectedPeople.Add(viewModel);
				viewModel.Selected = true;
			}
		}

		internal void DeleteSelectedPeople(PeopleFaceGalleryItemViewModel viewModel)
		{
			// The clicked item joins the selection for this delete only; if the dialog is
			// cancelled it is taken out again.
			bool addedForDeletion = !_selectedPeople.Contains(viewModel);
			if (addedForDeletion)
			{
				_selectedPeople.Add(viewModel);
			}
			if (!_selectedPeople.Any())
			{
				return;
			}
			// The confirm text replaces a placeholder with extra wording only when image metadata
			// export is on.
			string message = _settingsService.GetSettings().ExportImageMetadata
				? Resources.Strings.DeletePeople_ConfirmDeletePeople.Replace(StringTable.StringTable.GetResourceString(208494), Resources.Strings.DeletePeople_ConfirmDeletePeopleMDOn)
				: Resources.Strings.DeletePeople_ConfirmDeletePeople.Replace(StringTable.StringTable.GetResourceString(208494), string.Empty);
			DialogResult result = _dialogService.ConfirmDialogYesNoCancel(message, Resources.Strings.DeletePeople_ConfirmTitle);
			if (result == DialogResult.Cancel)
			{
				if (addedForDeletion)
				{
					_selectedPeople.Remove(viewModel);
				}
				return;
			}
			// Yes deletes with metadata and No deletes without it; only Cancel keeps the people.
			bool deleteMetadata = result == DialogResult.Yes;
			long[] personIds = _selectedPeople.Select(item => item.Person.Id).ToArray();
			DeletePeopleCommand deleteCommand = new DeletePeopleCommand(personIds, deleteMetadata);
			CommandManager.Execute(deleteCommand);
			// Deleted people leave the set; the license constraint is refreshed afterwards.
			ClearSelection();
			if (_licenseManagerService.HasPeopleCountConstraint())
			{
				_licenseManagerService.UpdatePeopleCountConstraint();
			}
		}

		private void CancelPendingFilter()
		{
			_filterCancellation?.Cancel();
			_filterCancellation = null;
		}

		/// <summary>
		/// Clears the text and applies the empty filter at once instead of after the delay.
		/// </summary>
		private void ClearNameFilter()
		{
			if (string.IsNullOrEmpty(NameFilter))
			{
				return;
			}
			NameFilter = string.Empty;
			// The setter has just scheduled a delayed update, so it is cancelled here; unlike that
			// update, this path does not reset the page or call RefreshPage.
			CancelPendingFilter();
			_peopleView.Filter = CreatePeopleFilter(_nameFilter);
		}

		private void OnMaxPeopleDisplayChanged()
		{
			// Before appearing there is no view to page.
			if (_appeared)
			{
				RefreshPage();
			}
		}

		private void DisplayNextPage()
		{
			// Wraps to the first page past the end; with 45 people and 20 per page, page 2 goes to
			// page 0.
			int page = _currentPageNumber + 1;
			if (page * MaxPeopleDisplay >= _peopleView.Count)
			{
				page = 0;
			}
			CurrentPageNumber = page;
			RefreshPage();
		}

		private void DisplayPreviousPage()
		{
			int page = _currentPageNumber - 1;
			if (page < 0)
			{
				// Wraps from the first page to the last; with 45 people, (45 - 1) / 20 gives page
				// 2, and an empty view gives page 0.
				page = (_peopleView.Count - 1) / MaxPeopleDisplay;
			}
			else if (page * MaxPeopleDisplay >= _peopleView.Count)
			{
				page = 0;
			}
			CurrentPageNumber = page;
			RefreshPage();
		}

		/// <summary>
		/// Order matters: the window must be rebuilt before the gallery reads it, and the row count
		/// comes from the reloaded gallery.
		/// </summary>
		private void RefreshPage()
		{
			CreatePeopleWindow();
			ReloadFaceGallery();
			UpdateRowCount();
		}

		/// <summary>
		/// Counts the selected items for other people; for example, with three selected including
		/// the given face's person, the result is two.
		/// </summary>
		internal int CountOtherSelectedFaces(PeopleFaceGalleryItemViewModel face)
		{
			if (face == null)
			{
				return _selectedPeople.Count();
			}
			return _selectedPeople.Count() - _selectedPeople.Count(item => item.Person.Id == face.Person.Id);
		}

		/// <summary>
		/// Keyboard moves act only when exactly one item is selected; with none selected, Up and
		/// Left pick the last item and Down and Right pick the first, and with two or more nothing
		/// happens.
		/// </summary>
		private void MoveSelection(FaceSelectionDirection direction)
		{
			if (direction == FaceSelectionDirection.Up || direction == FaceSelectionDirection.Down)
			{
				// A vertical move also needs more than one row, so the number of faces per row
				// must be known.
				if (FaceGalleryItemViewModels.Count > 1 && _selectedPeople.Count == 1 && _rowCount > 1)
				{
					int currentIndex = GetSelectedFaceIndex();
					int nextIndex = FaceSelection.VerticalFaceSelection(direction, FaceGalleryItemViewModels.Count, facesByRow, _rowCount, currentIndex);
					DeselectPerson(FaceGalleryItemViewModels[currentIndex] as PeopleFaceGalleryItemViewModel);
					ReplaceSelectedPeople(FaceGalleryItemViewModels[nextIndex] as PeopleFaceGalleryItemViewModel);
				}
				else if (FaceGalleryItemViewModels.Count > 0 && _selectedPeople.Count == 0)
				{
					if (direction == FaceSelectionDirection.Up)
					{
						ReplaceSelectedPeople(FaceGalleryItemViewModels[FaceGalleryItemViewModels.Count - 1] as PeopleFaceGalleryItemViewModel);
					}
					else
					{
						ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
					}
				}
			}
			else if (FaceGalleryItemViewModels.Count > 1 && _selectedPeople.Count == 1)
			{
				int currentIndex = GetSelectedFaceIndex();
				int nextIndex = FaceSelection.HorizontalFaceSelection(direction, FaceGalleryItemViewModels.Count, currentIndex);
				DeselectPerson(FaceGalleryItemViewModels[currentIndex] as PeopleFaceGalleryItemViewModel);
				ReplaceSelectedPeople(FaceGalleryItemViewModels[nextIndex] as PeopleFaceGalleryItemViewModel);
			}
			else if (FaceGalleryItemViewModels.Count > 0 && _selectedPeople.Count == 0)
			{
				if (direction == FaceSelectionDirection.Left)
				{
					ReplaceSelectedPeople(FaceGalleryItemViewModels[FaceGalleryItemViewModels.Count - 1] as PeopleFaceGalleryItemViewModel);
				}
				else
				{
					ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
				}
			}
		}

		/// <summary>
		/// Index of the first selected gallery item, or 0 when none is selected.
		/// </summary>
		private int GetSelectedFaceIndex()
		{
			int index = 0;
			foreach (PeopleFaceGalleryItemViewModel item in FaceGalleryItemViewModels)
			{
				if (item.Selected)
				{
					return index;
				}
				index++;
			}
			return 0;
		}

		private void UpdateRowCount()
		{
			// Ceiling division: 23 faces at 5 per row is 4 full rows plus 1 partial, so 5 rows;
			// with no faces or no row width the old count stays.
			if (FaceGalleryItemViewModels.Count > 0 && facesByRow > 0)
			{
				if (FaceGalleryItemViewModels.Count % facesByRow != 0)
				{
					_rowCount = FaceGalleryItemViewModels.Count / facesByRow + 1;
				}
				else
				{
					_rowCount = FaceGalleryItemViewModels.Count / facesByRow;
				}
			}
		}

		public void SetFirstFaceSelected()
		{
			if (FaceGalleryItemViewModels.Count > 0)
			{
				// With nothing selected the index falls back to 0 and DeselectPerson does nothing.
				DeselectPerson(FaceGalleryItemViewModels[GetSelectedFaceIndex()] as PeopleFaceGalleryItemViewModel);
				ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
			}
		}

		public void DisplayFacesForSelectedFace()
		{
			// Acts only when the gallery holds exactly one item, opening that item's details.
			if (FaceGalleryItemViewModels.Count == 1)
			{
				PeopleFaceGalleryItemViewModel item = FaceGalleryItemViewModels[GetSelectedFaceIndex()] as PeopleFaceGalleryItemViewModel;
				item.DisplayPersonDetailsCommand.Execute();
			}
		}

		/// <summary>
		/// Selects only the items on the current page, since the gallery holds one window.
		/// </summary>
		private void SelectAllFaces()
		{
			foreach (PeopleFaceGalleryItemViewModel item in FaceGalleryItemViewModels)
			{
				if (!item.Selected)
				{
					_selectedPeople.Add(item);
					item.Selected = true;
				}
			}
		}

		public void SetPeopleSortOption(int selectedIndex)
		{
			// Saves the position as text under the current user; GetPeopleSortOption reads it
			// back.
			_platformRegistryService.WriteString(RegistryLocation.CurrentUser, StringTable.StringTable.GetResourceString(208504), selectedIndex.ToString());
		}

		public SortCategory GetPeopleSortOption()
		{
			// Without a saved choice, index 1 is saved and returned; a saved value is parsed with
			// Convert.ToInt16 and used to index SortCategories.
			if (_platformRegistryService.KeyExists(RegistryLocation.CurrentUser, StringTable.StringTable.GetResourceString(208504)))
			{
				int selectedIndex = Convert.ToInt16(_platformRegistryService.ReadString(RegistryLocation.CurrentUser, StringTable.StringTable.GetResourceString(208504)));
				return SortCategories[selectedIndex];
			}
			SetPeopleSortOption(1);
			return SortCategories[1];
		}

		private void NavigateToSettings()
		{
			// Opens the settings workspace with no parameter.
			NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null);
		}

		private void ImportFromJalrolia()
		{
			// Opens the import parameters view.
			NavigationService.Navigate<ImportSelectParametersViewModel>();
		}
	}
}
