/*
 * Shows the photos linked to one tracked person as a paged, sortable gallery. Users select photos
 * by click, range, select-all or arrow keys, and the selection feeds a photo details pane, a photo
 * viewer or an export dialog. Initialize sets up the sort choices, and ViewAppeared starts the
 * first load and creates the details and count panes. PopulateImages cancels any running load and
 * runs PopulateImagesTask in the background; that task counts and sorts the person's images, picks
 * one page and adds item view models on the main thread. Selection lives in _selectedImages, kept
 * in step with each item's Selected flag, and OnSelectionChanged pushes the selected images to the
 * details pane.
 */
using Nordetia.Repository.Models;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Zejji.Entity;
using Nordetia.Core.Collections;
using Nordetia.Core.Utility;
using static System.Linq.Enumerable;
using System.Linq.Expressions;
using MvvmCross.Commands;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Data.Common;
using NLog;
using SelectionIndexing;
namespace Nordetia.ViewModels
{
	public class PeopleDetailsImageGalleryViewModel: WorkspaceViewModel<TrackedPerson>, IPhotoDetailsPaneParent
	{
		private ILogger _logger = LogManager.GetCurrentClassLogger();
		private readonly IMvxViewModelLoader _mvxViewModelLoader;
		private readonly INordetiaImageService _nordetiaImageService;
		private readonly IDialogService _dialogService;
		private readonly ILibraryService _libraryService;		
		private readonly INordetiaNavigationService _nordetiaNavigationService;
		/// <summary>
		/// Guards Initialize so its body runs once even if the framework calls it again.
		/// </summary>
		private bool _initialized = false;
		/// <summary>
		/// Becomes true as soon as the first load is started; until then a change to MaxFaceDisplay
		/// only stores the value and does not reload.
		/// </summary>
		private bool _imagesPopulated = false;

		/// <summary>
		/// Items per row. SetCountRowCluster divides by it and vertical arrow moves pass it on, so
		/// it must hold a positive value before a page with items is laid out.
		/// </summary>
		public int imagesByRow;

		public int rowsByCluster;

		/// <summary>
		/// Number of rows the current page fills, the ceiling of item count over imagesByRow; Up
		/// and Down moves are ignored unless it is above one.
		/// </summary>
		private int _countRowCluster;

		/// <summary>
		/// Loaded in ViewAppeared; OnSelectionChanged and the passover handling send image sets to
		/// it or clear it.
		/// </summary>
		private PhotoDetailsPaneBaseViewModel _PhotoDetailsPaneViewModel;
		public PhotoDetailsPaneBaseViewModel PhotoDetailsPaneViewModel { 
			get => _PhotoDetailsPaneViewModel;
			set {
				SetProperty(ref _PhotoDetailsPaneViewModel, value);
			}
		}

		private bool _isPopulatingImages;
		public bool IsPopulatingImages { 
			get => _isPopulatingImages;
			set 
			{
				SetProperty(ref _isPopulatingImages, value);
			}
		}

		/// <summary>
		/// Created in ViewAppeared with this view model as its source; each load writes the total
		/// to it and each added item asks it to update its count.
		/// </summary>
		private PeopleDetailsImageCountPaneViewModel _imageCountPaneViewModel;

		/// <summary>
		/// Filled from the passover parameters. Its values are compared with NordetiaImage ids
		/// during a selection-keeping load and passed to GetNordetiaImageFiles in ViewAppeared.
		/// </summary>
		private ISet<long> trackedFaceIdsToUpdate;

		/// <summary>
		/// Count of all the person's images from the last load, not just the shown page; paging
		/// bounds and the export check both use it.
		/// </summary>
		private int _totalItemCount;

		public int AssociatedImagesCount { get => _totalItemCount; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly MvxObservableCollection<PeopleDetailsImageGalleryItemViewModel> _imageGalleryItemViewModels = new MvxObservableCollection<PeopleDetailsImageGalleryItemViewModel>();
		public MvxObservableCollection<PeopleDetailsImageGalleryItemViewModel> ImageGalleryItemViewModels => _imageGalleryItemViewModels;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICollection<SortCategory> _sortCategories;
		public ICollection<SortCategory> SortCategories
		{
			get => _sortCategories;
			private set => _sortCategories = value;
		}

		private SortCategory _selectedSortCategory;
		public SortCategory SelectedSortCategory
		{
			get => _selectedSortCategory;
			set
			{
				// The first assignment, made by Initialize while the old value is still null, only
				// stores the category, because ViewAppeared performs the first load; any later
				// change reloads with keepSelections false.
				if (SelectedSortCategory != value)
				{
					// Read before SetProperty, since afterwards the old value can no longer be
					// tested for null.
					var wasInitialSet = SelectedSortCategory == null;

					SetProperty(ref _selectedSortCategory, value);

					if (!wasInitialSet)
					{
						PopulateImages();
					}
				}
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _screenSizeChanged = false;
		/// <summary>
		/// Plain setter with no change notification. PopulateImagesTask reads the flag once, hands
		/// it to SelectionIndexHelper and resets it to false.
		/// </summary>
		public bool ScreenSizeChanged
		{
			get => _screenSizeChanged;
			set
			{
				_screenSizeChanged = value;
			}
		}

		/// <summary>
		/// Page size, default 20. A real change after the first load returns to page 0 and reloads,
		/// since the old page index may not exist at the new size.
		/// </summary>
		private int _maxFaceDisplay = 20;
		public int MaxFaceDisplay
		{
			get => _maxFaceDisplay;
			set
			{
				if (_maxFaceDisplay != value)
				{
					SetProperty(ref _maxFaceDisplay, value);
					if (_imagesPopulated)
					{
						OnPageSettingsChanged();
					}
				}
			}
		}

		private bool _isPageNavigationApplicable = false;
		/// <summary>
		/// Set by each load to whether the total exceeds the page size, e.g. 25 images at 20 per
		/// page gives true, 20 images gives false.
		/// </summary>
		public bool IsPageNavigationApplicable
		{
			get => _isPageNavigationApplicable;
			set
			{
				SetProperty(ref _isPageNavigationApplicable, value);
			}
		}

		/// <summary>
		/// Zero-based page index, moved by the page commands and corrected by PopulateImagesTask
		/// when it points past the end.
		/// </summary>
		private int _currentPageNumber = 0;
		public int CurrentPageNumber { get => _currentPageNumber; }

		/// <summary>
		/// Each command below is created on first read and cached, so bindings always get the same
		/// instance.
		/// </summary>
		private MvxCommand _moveToPreviousViewCommand;
		public MvxCommand MoveToPreviousViewCommand
		{
			get
			{
				return _moveToPreviousViewCommand ??
					   (_moveToPreviousViewCommand = new MvxCommand(OnMoveToPreviousView));
			}
		}

		private MvxCommand _searchInSearchViewCommand;
		public MvxCommand SearchInSearchViewCommand
		{
			get
			{
				return _searchInSearchViewCommand ??
					   (_searchInSearchViewCommand = new MvxCommand(OnSearchInSearchView));
			}
		}

		private MvxCommand _displayNextPageCommand;
		public MvxCommand DisplayNextPageCommand
		{
			get
			{
				return _displayNextPageCommand ?? (_displayNextPageCommand = new MvxCommand(OnDisplayNextPage));
			}
		}

		private MvxCommand _displayPreviousPageCommand;
		public MvxCommand DisplayPreviousPageCommand
		{
			get
			{
				return _displayPreviousPageCommand ?? (_displayPreviousPageCommand = new MvxCommand(OnDisplayPreviousPage));
			}
		}

		private MvxCommand _refreshImagesCommand;
		public MvxCommand RefreshImagesCommand
		{
			get
			{
				return _refreshImagesCommand ?? (_refreshImagesCommand = new MvxCommand(OnRefreshImages));
			}
		}

		private MvxCommand _selectAllImagesCommand;
		public MvxCommand SelectAllImagesCommand
		{
			get
			{
				return _selectAllImagesCommand ?? (_selectAllImagesCommand = new MvxCommand(OnSelectAllImages));
			}
		}

		private MvxCommand _clearSelectionsCommand;
		public MvxCommand ClearSelectionsCommand
		{
			get
			{
				return _clearSelectionsCommand ?? (_clearSelectionsCommand = new MvxCommand(OnClearSelections));
			}
		}

		#region ImageToggleNavigationCommands
		private MvxCommand _moveRightImageCommand;
		public MvxCommand MoveRightImageCommand
		{
			get
			{
				return _moveRightImageCommand ?? (_moveRightImageCommand = new MvxCommand(OnMoveRight));
			}
		}

		private MvxCommand _moveLeftImageCommand;
		public MvxCommand MoveLeftImageCommand
		{
			get
			{
				return _moveLeftImageCommand ?? (_moveLeftImageCommand = new MvxCommand(OnMoveLeft));
			}
		}

		private MvxCommand _moveUpImageCommand;
		public MvxCommand MoveUpImageCommand
		{
			get
			{
				return _moveUpImageCommand ?? (_moveUpImageCommand = new MvxCommand(OnMoveUp));
			}
		}

		private MvxCommand _moveDownImageCommand;
		public MvxCommand MoveDownImageCommand
		{
			get
			{
				return _moveDownImageCommand ?? (_moveDownImageCommand = new MvxCommand(OnMoveDown));
			}
		}
		#endregion

		/// <summary>
		/// Source for the load in progress. PopulateImagesTask's finally sets it back to null, and
		/// OnRefreshImages treats null as no load running.
		/// </summary>
		private CancellationTokenSource _populateImagesCts;

		public PeopleDetailsImageGalleryViewModel(
			IMvxViewModelLoader mvxViewModelLoader,
			INordetiaImageService nordetiaImageService,
			IDialogService dialogService,
			INordetiaNavigationService nordetiaNavigationService,
			ILibraryService libraryService)
		{
			_mvxViewModelLoader = mvxViewModelLoader;
			_nordetiaImageService = nordetiaImageService;
			_dialogService = dialogService;
			_nordetiaNavigationService = nordetiaNavigationService;
			_libraryService = libraryService;
			topNavViewModelType = typeof(PeopleDetailsTopNavViewModel);
		}

		/// <summary>
		/// Sort categories must exist before the first sort choice; picking the first one selects
		/// date, newest first, without starting a load.
		/// </summary>
		public override async Task Initialize()
		{
			if (!_initialized)
			{
				_initialized = true;

				await base.Initialize();

				SortCategories = GetSortCategories();
				SelectedSortCategory = SortCategories.FirstOrDefault();
			}
		}

		public override async void ViewAppeared()
		{
			base.ViewAppeared();
			// Keeps selections so that images whose ids arrived in trackedFaceIdsToUpdate come
			// back selected.
			PopulateImages(true);

			// A fresh details pane is loaded each time the view appears and given this view model
			// as its parent.
			PhotoDetailsPaneViewModel = _mvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(PhotoDetailsPaneBaseViewModel)), null, null) as PhotoDetailsPaneBaseViewModel;
			PhotoDetailsPaneViewModel.parent = this;
			_imageCountPaneViewModel = new PeopleDetailsImageCountPaneViewModel(this);
			await NavigationService.Navigate(_imageCountPaneViewModel);
			// When ids were passed over, each is fetched with its files inside one read-only scope
			// and the whole set is shown in the details pane at once.
			if (trackedFaceIdsToUpdate != null && trackedFaceIdsToUpdate.Count > 0)
			{
				using (var scope = DbContextScopeFactory.CreateReadOnly())
				{
					var imagesToAddToPhotoDetails = new HashSet<NordetiaImage>();
					foreach (var id in trackedFaceIdsToUpdate)
					{
						var nordetiaImage = await _nordetiaImageService.GetNordetiaImageFiles(id);
						imagesToAddToPhotoDetails.Add(nordetiaImage);
					}
					PhotoDetailsPaneViewModel.UpdateDisplayedImages(imagesToAddToPhotoDetails);
				}
			}
		}

		/// <summary>
		/// Opens the export dialog on the photos selected in the gallery.
		/// </summary>
		public async Task ExportSelectedPhotosAsync()
		{
			// The no-images alert is checked first, so an empty gallery never reaches the
			// selection check. The export receives ImageFile ids, not NordetiaImage ids.
			if (_totalItemCount < 1)
			{
				_dialogService.AlertDialog(Strings.PeopleDetails_Export_NoImages);
			}
			else if (_selectedImages.Count < 1)
			{
				_dialogService.AlertDialog(Strings.PeopleDetails_Export_NoSelectedItems);
			}
			else
			{
				var parameters = new ImageExportDialogViewModelParameters()
				{
					ImageIds = _selectedImages.Select(i => i.ImageFile.Id).ToArray()
				};
				await NavigationService.Navigate<ImageExportDialogViewModelParameters>(typeof(ImageExportDialogViewModel), parameters);
			}
		}

		/// <summary>
		/// Opens the export dialog on every photo of the person, one file per photo as in the gallery.
		/// </summary>
		public async Task ExportAllPhotosAsync()
		{
			long[] imageFileIds;
			using (var scope = DbContextScopeFactory.CreateReadOnly())
			{
				var nordetiaImages = await _nordetiaImageService.GetNordetiaImagesForPerson(Parameter.Id);
				// Takes the first file of each image, as the gallery does. The cast to long? makes
				// an image with no files yield null instead of 0, so it is dropped; three images
				// with one fileless gives two ids.
				imageFileIds = nordetiaImages
					.Select(i => i.ImageFiles.Select(f => (long?)f.Id).FirstOrDefault())
					.Where(id => id.HasValue)
					.Select(id => id.Value)
					.ToArray();
			}

			if (imageFileIds.Length < 1)
			{
				_dialogService.AlertDialog(Strings.PeopleDetails_Export_NoImages);
				return;
			}

			var parameters = new ImageExportDialogViewModelParameters() { ImageIds = imageFileIds };
			await NavigationService.Navigate<ImageExportDialogViewModelParameters>(typeof(ImageExportDialogViewModel), parameters);
		}

		/// <summary>
		/// Two categories, date newest first and filename A to Z. The order matters because
		/// Initialize selects the first one.
		/// </summary>
		private ICollection<SortCategory> GetSortCategories()
		{
			var sortCategories = new List<SortCategory>();

			sortCategories.Add(new SortCategory(Strings.Image_Sort_Date,
				new SortDescription[] { new SortDescription(nameof(NordetiaImage.ImageDate), ListSortDirection.Descending) }));

			sortCategories.Add(new SortCategory(Strings.Image_Sort_Filename, new SortDescription[] { new SortDescription(nameof(NordetiaImage.Name), ListSortDirection.Ascending) }));

			return sortCategories;
		}

		/// <summary>
		/// Stops a running load so it does not keep adding items after the view goes away.
		/// </summary>
		public override void ViewDisappearing()
		{
			CancelPopulatingImages();
		}

		private void CancelPopulatingImages()
		{
			if (_populateImagesCts != null)
			{
				_populateImagesCts.Cancel();
			}
		}

		/// <summary>
		/// The old load is cancelled and the new source stored before the task starts, so a later
		/// call can cancel this one. The task checks the token between images. _imagesPopulated is
		/// set when the load starts, not when it finishes.
		/// </summary>
		private void PopulateImages(bool keepSelections = false)
		{
			CancelPopulatingImages();
			var cancellationSource = new CancellationTokenSource();
			_populateImagesCts = cancellationSource;
			Task.Run(async () => await PopulateImagesTask(keepSelections, cancellationSource), cancellationSource.Token);
			_imagesPopulated = true;
		}

		/// <summary>
		/// Sorts by reading the named property through reflection, e.g. ImageDate descending. The
		/// property must exist on the runtime type. A new list is returned, so callers must use the
		/// result.
		/// </summary>
		private IList<NordetiaImage> SortIList(IList<NordetiaImage> nordetiaImages, SortDescription sortDescription)
		{
			if (sortDescription.Direction == ListSortDirection.Ascending)
			{
				nordetiaImages = nordetiaImages.OrderBy(x => x.GetType().GetProperty(sortDescription.PropertyName)!.GetValue(x, null)).ToList();
			}
			else
			{
				nordetiaImages = nordetiaImages.OrderByDescending(x => x.GetType().GetProperty(sortDescription.PropertyName)!.GetValue(x, null)).ToList();
			}
			return nordetiaImages;
		}

		/// <summary>
		/// Blocks on the file lookup and uses the image's first file, returning null when it has
		/// none; the display path joins the library root with the file's relative path. The item
		/// comes back selected when keepSelection is set or when a selected item has the same file
		/// id. The id is compared because selected items from an earlier load are different
		/// objects.
		/// </summary>
		private PeopleDetailsImageGalleryItemViewModel ProcessNordetiaImageWithId(NordetiaImage nordetiaImage, bool keepSelection = false)
		{
			PeopleDetailsImageGalleryItemViewModel? imageViewModel = null;
			using (var scope = DbContextScopeFactory.CreateReadOnly())
			{
				var imageFile = _nordetiaImageService.GetNordetiaImageFiles(nordetiaImage.Id).Result.ImageFiles.FirstOrDefault();
				if (imageFile == null) return null;
				var library = _libraryService.GetLibrary(imageFile.LibraryId);
				var path = Path.Combine(library.Path, imageFile.Path);
				imageViewModel = new PeopleDetailsImageGalleryItemViewModel(imageFile, path, this);

				if (keepSelection)
				{
					imageViewModel.Selected = true;
				}

				foreach (var imageItem in _selectedImages)
				{
					if (imageFile.Id == imageItem.ImageFile.Id)
					{
						imageViewModel.Selected = true;
					}
				}
			}
			return imageViewModel;
		}

		private async Task<NordetiaImage> ProcessNordetiaImageWithFace(TrackedFace face)
		{
			NordetiaImage nordetiaImage = null;
			using (var scope = DbContextScopeFactory.CreateReadOnly())
			{
				var nordetiaImageId = face.NordetiaImageId;
				if (nordetiaImageId != null)
				{
					nordetiaImage = await _nordetiaImageService.FindAsync((long)nordetiaImageId);
				}
			}
			return nordetiaImage;
		}

		/// <summary>
		/// Runs off the UI thread. The busy flag is raised, the page is chosen and queried inside a
		/// read-only scope, and items are added one at a time with cancellation checks between
		/// them. Any exception is logged as a warning and swallowed, and finally always clears the
		/// busy flag and the stored source.
		/// </summary>
		private async Task PopulateImagesTask(bool keepSelections, CancellationTokenSource cancellationSource)
		{
			try
			{
				IsPopulatingImages = true;
				var cancellationToken = cancellationSource.Token;
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				// The key is chosen by comparing the category label with the date string. Missing
				// dates become DateTime.MinValue, so undated images come last when sorting newest
				// first.
				Func<NordetiaImage, object> sortKeySelector = SelectedSortCategory.Label.Equals(Strings.Image_Sort_Date)
					? (NordetiaImage x) => x.ImageDate ?? DateTime.MinValue
					: (NordetiaImage x) => x.Name;

				List<NordetiaImage> nordetiaImages = new List<NordetiaImage>();
				using (var scope = DbContextScopeFactory.CreateReadOnly())
				{
					var nordetiaImageResult = await _nordetiaImageService.GetNordetiaImagesForPerson(Parameter.Id);
					IQueryable<NordetiaImage> sortedNordetiaImages = nordetiaImageResult;
					// Counts the whole query for this person before paging, so _totalItemCount
					// covers every page.
					_totalItemCount = sortedNordetiaImages.Count();
					IsPageNavigationApplicable = _totalItemCount > MaxFaceDisplay;

					_imageCountPaneViewModel.TotalCount = _totalItemCount;
					// SelectionIndexHelper's result is taken as the page to show; the screen-size
					// flag is consumed here and reset right after.
					var requestedPage = SelectionIndexHelper.FindGalleryImageSlotIndex(_currentPageNumber, MaxFaceDisplay, ScreenSizeChanged, _selectedImages, _imageGalleryItemViewModels);
					ScreenSizeChanged = false;

					_currentPageNumber = requestedPage;
					var startIndex = requestedPage * MaxFaceDisplay;
					// Falls back to page 0 when the page starts past the end, e.g. 45 images, 20
					// per page, page 3 starts at 60, so page 0 is shown.
					if (_totalItemCount <= startIndex)
					{
						_currentPageNumber = 0;
						startIndex = 0;
					}
					// Only the first sort description's direction is used; the key always comes
					// from sortKeySelector above.
					var sortDirection = SelectedSortCategory.SortDescriptions.FirstOrDefault().Direction;
					// Sorting is done before Skip and Take, e.g. page 1 at 20 per page takes
					// sorted items 20 to 39.
					nordetiaImages = (sortDirection == ListSortDirection.Descending
						? sortedNordetiaImages.OrderByDescending(sortKeySelector)
						: sortedNordetiaImages.OrderBy(sortKeySelector)).Skip(startIndex).Take(MaxFaceDisplay).ToList();
				}

				// The old items are cleared on the main thread before new ones are queued there,
				// since the collection is bound to the view.
				InvokeOnMainThread(() => _imageGalleryItemViewModels.Clear());
				foreach (var nordetiaImage in nordetiaImages)
				{
					// A cancelled run stops here and skips SetCountRowCluster, leaving the newer
					// load to finish the page.
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}
					// Only a selection-keeping load preselects items, and only those whose image
					// id is in the passover set.
					var viewModel = keepSelections
						? ProcessNordetiaImageWithId(nordetiaImage, trackedFaceIdsToUpdate != null && trackedFaceIdsToUpdate.Contains(nordetiaImage.Id))
						: ProcessNordetiaImageWithId(nordetiaImage, false);
					if (viewModel != null && !cancellationToken.IsCancellationRequested)
					{
						await onAssociateItemViewCommandReceived(viewModel);
					}
				}
				// Recomputes the row count that vertical arrow navigation depends on.
				SetCountRowCluster();
			}
			catch (OperationCanceledException oce)
			{
				_logger.Warn("An cancellation happened");
			}
			catch (Exception ex)
			{
				_logger.Warn(ex);
			}
			finally
			{
				IsPopulatingImages = false;
				_populateImagesCts = null;
			}
		}

		/// <summary>
		/// Sends every item on the current page to the photo viewer, opening at the clicked one.
		/// Each image is paired with this person's tracked face on it; when there is none,
		/// FirstOrDefault yields the default key.
		/// </summary>
		public async void FocusedImage(PeopleDetailsImageGalleryItemViewModel viewModel)
		{
			var imageFiles = new List<ImageFile>();
			var selectedFaceIds = new Dictionary<long, long>();
			using (var scope = DbContextScopeFactory.CreateReadOnly())
			{
				foreach (var itemViewModel in ImageGalleryItemViewModels)
				{
					if (itemViewModel.ImageFile != null)
					{
						var trackedFaceId = NordetiaDataProvider.Faces.Where(x => x.Value.PersonId == Parameter.Id && x.Value.NordetiaImageId == itemViewModel.ImageFile.NordetiaImageId).FirstOrDefault().Key;
						// Dictionary.Add throws if two items share a NordetiaImageId.
						selectedFaceIds.Add(itemViewModel.ImageFile.NordetiaImageId, trackedFaceId);
						imageFiles.Add(itemViewModel.ImageFile);
					}
				}
			}

			var parameter = new PhotoViewerViewModelParams { ImageFiles = imageFiles, ImageFileToDisplay = viewModel.ImageFile.Id, SelectedFaceIds = selectedFaceIds };
			await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(parameter);
		}

		/// <summary>
		/// Items are unselected one at a time so that each one's Selected flag is reset along with
		/// the set. Passing null only clears, which is how ClearSelectionsCommand works. The range
		/// anchor moves only to a non-null item.
		/// </summary>
		public void ReplaceSelections(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			while (_selectedImages.Any())
			{
				UnSelectImage(_selectedImages.FirstOrDefault());
			}

			if (itemViewModel != null)
			{
				SelectImage(itemViewModel);
			}

			OnSelectionChanged();
			if (itemViewModel != null)
			{
				lastHighlightedItem = itemViewModel;
			}
		}

		/// <summary>
		/// The add runs on the main thread. For a selected item, any entry with the same file id is
		/// swapped out so the set holds the new view model, e.g. file 42 kept selected across a
		/// reload. The returned task completes without waiting for the main-thread work.
		/// </summary>
		private async Task onAssociateItemViewCommandReceived(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			InvokeOnMainThread(() =>
			{
				ImageGalleryItemViewModels.Add(itemViewModel);
				if (itemViewModel.Selected)
				{
					foreach (var staleItem in _selectedImages.Where(x => x.ImageFile.Id == itemViewModel.ImageFile.Id).ToList())
					{
						_selectedImages.Remove(staleItem);
					}
					_selectedImages.Add(itemViewModel);
				}
				_imageCountPaneViewModel.UpdateCount();
			});
			await Task.FromResult(0);
		}

		/// <summary>
		/// The key is the field name through nameof, and the stored value must be an
		/// ISet&lt;long&gt; or the cast throws.
		/// </summary>
		public override void PreparePassoverParameters()
		{
			if (passoverParameters.TryGetValue(nameof(PeopleDetailsImageGalleryViewModel.trackedFaceIdsToUpdate), out object trackedFaceIdsObj))
			{
				trackedFaceIdsToUpdate = (ISet<long>)trackedFaceIdsObj;
			}

		}

		/// <summary>
		/// Opens the search workspace with this person's name as the only included person.
		/// </summary>
		private void NavigateToSearchView()
		{
			var parametersForSearchView = new SearchViewModelParameters()
			{
				IncludedPeople = new List<string>() { Parameter.Name! },
			};
			var vm = _mvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(SearchViewModel)), parametersForSearchView, null, null) as SearchViewModel;
			_nordetiaNavigationService.NavigateToWorkspace(typeof(SearchViewModel), parametersForSearchView);
		}


		#region imageSelections

		/// <summary>
		/// Selected item view models. SelectImage and UnSelectImage change this set and the item's
		/// Selected flag together.
		/// </summary>
		private ISet<PeopleDetailsImageGalleryItemViewModel> _selectedImages = new HashSet<PeopleDetailsImageGalleryItemViewModel>();

		/// <summary>
		/// Anchor for range selection: set when an item is toggled on or chosen by
		/// ReplaceSelections, cleared when an item is toggled off.
		/// </summary>
		private PeopleDetailsImageGalleryItemViewModel lastHighlightedItem;

		/// <summary>
		/// Flips one item, moves the anchor with it, then refreshes the details pane.
		/// </summary>
		internal void ToggleSelection(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			if (itemViewModel.Selected)
			{
				UnSelectImage(itemViewModel);
				lastHighlightedItem = null;
			}
			else
			{
				SelectImage(itemViewModel);
				lastHighlightedItem = itemViewModel;
			}

			OnSelectionChanged();
		}
		
		private void SelectAll()
		{
			foreach(var image in ImageGalleryItemViewModels)
			{
				if (!image.Selected)
				{
					SelectImage(image);
				}
			}

			OnSelectionChanged();
		}

		/// <summary>
		/// Walks items in display order and selects from whichever of anchor and clicked item comes
		/// first through the other. For items A to E with anchor B and click D, B to D are
		/// selected; with anchor D and click B, the same. Nothing is unselected and the anchor
		/// stays put. If the anchor is not on the page, everything from the clicked item to the end
		/// is selected.
		/// </summary>
		internal void SelectBetweenAnchor(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			if (lastHighlightedItem == null)
			{ 
				// do nothing 
			}
			else
			{ 
				var hasBegun = false;
				var hasConcluded = false;
				foreach (var imageViewModel in ImageGalleryItemViewModels)
				{
					if (imageViewModel == itemViewModel)
					{
						hasConcluded = true;
						// A click on the anchor itself passes both ends at once.
						hasBegun |= imageViewModel == lastHighlightedItem;
					}
					else if (imageViewModel == lastHighlightedItem)
					{
						hasBegun = true;
					}

					
					// The flags differ only between the two ends; once both are set the current
					// item closes the range and the loop stops.
					if (hasBegun != hasConcluded)
					{						
						SelectImage(imageViewModel);
					}
					else if (hasBegun && hasConcluded)
					{						
						SelectImage(imageViewModel);
						break;
					}
				}
				OnSelectionChanged();
			}
		}

		/// <summary>
		/// Adding an item already in the set changes nothing.
		/// </summary>
		private void SelectImage(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			_selectedImages.Add(itemViewModel);
			itemViewModel.Selected = true;
		}

		private void UnSelectImage(PeopleDetailsImageGalleryItemViewModel itemViewModel)
		{
			_selectedImages.Remove(itemViewModel);
			itemViewModel.Selected = false;
		}

		/// <summary>
		/// Reloads each selected image from the database, blocking on each lookup. If one is gone
		/// or comes back twice, an alert is shown and the pane is left unchanged. An empty result
		/// clears the pane.
		/// </summary>
		private void OnSelectionChanged()
		{
			ISet<NordetiaImage> nordetiaImagesFromSelectedImages = new HashSet<NordetiaImage>();
			using (var scope = DbContextScopeFactory.CreateReadOnly())
			{
				foreach (var imageItem in _selectedImages)
				{
					var nordetiaImageId = imageItem.ImageFile.NordetiaImageId;
					if (nordetiaImageId != null)
					{
						var image = _nordetiaImageService.GetNordetiaImageFiles(nordetiaImageId).Result;
						if (nordetiaImagesFromSelectedImages.Contains(image) || image == null)
						{
							OnMissingInformationFromDatabase();
							return;
						}
						nordetiaImagesFromSelectedImages.Add(image);
					}
				}
				if (nordetiaImagesFromSelectedImages.Any())
				{
					PhotoDetailsPaneViewModel.UpdateDisplayedImages(nordetiaImagesFromSelectedImages);
				}
				else
				{ 
					this.PhotoDetailsPaneViewModel.Clear();
				}
			}
		}
		#endregion

		#region SelectionNotificationHandler
		private void OnMissingInformationFromDatabase()
		{
			var dialogService = this._dialogService;
			dialogService.AlertDialog(Strings.PeopleDetails_ImageGallery_DeletedImageRefresh_Notification);
		}
		#endregion

		/// <summary>
		/// With several selections, each image is reloaded, checked for files, matched to this
		/// person's face and sorted by the current category through reflection. A missing image or
		/// file list stops everything with an alert. A single selection uses the item's file
		/// directly without a database lookup. With none, only a debug line is logged.
		/// </summary>
		public async void DisplaySelectedInPhotoViewer()
		{
			var imagesFiles = new List<ImageFile>();
			var selectedFaceIds = new Dictionary<long, long>();
			if (_selectedImages.Count > 1)
			{
				var nordetiaImageIds = _selectedImages.Select(x => x.ImageFile.NordetiaImageId).ToList();
				IList<NordetiaImage> nordetiaImages = new List<NordetiaImage>();
				using (var scope = DbContextScopeFactory.CreateReadOnly())
				{
					foreach (var nordetiaImageId in nordetiaImageIds)
					{
						var nordetiaImage = await _nordetiaImageService.GetNordetiaImageFiles(nordetiaImageId);
						var imageFile = nordetiaImage?.ImageFiles.FirstOrDefault();
						if (nordetiaImage == null || !nordetiaImage.ImageFiles.Any())
						{
							OnMissingInformationFromDatabase();
							return;
						}
						var trackedFaceId = NordetiaDataProvider.Faces.Where(x => x.Value.PersonId == Parameter.Id && x.Value.NordetiaImageId == nordetiaImageId).FirstOrDefault().Key;
						selectedFaceIds.Add(imageFile.NordetiaImageId, trackedFaceId);
						nordetiaImages.Add(nordetiaImage);
					}
				}
				nordetiaImages = SortIList(nordetiaImages, SelectedSortCategory.SortDescriptions.FirstOrDefault());
				imagesFiles = nordetiaImages.Select(x => x.ImageFiles.FirstOrDefault()!).ToList();
			}
			else if (_selectedImages.Count == 1)
			{
				imagesFiles = new List<ImageFile>() { _selectedImages.FirstOrDefault()!.ImageFile! };
				var focussedImageFileFaceId = NordetiaDataProvider.Faces.Where(x => x.Value.PersonId == Parameter.Id && x.Value.NordetiaImageId == imagesFiles[0].NordetiaImageId).FirstOrDefault().Key;
				selectedFaceIds.Add(imagesFiles.FirstOrDefault()!.NordetiaImageId, focussedImageFileFaceId);
			}
			else
			{
				_logger.Debug("Not picking up the focus not selected");
				return;
			}

			if (imagesFiles.Any())
			{
				var parameter = new PhotoViewerViewModelParams { ImageFiles = imagesFiles, SelectedFaceIds = selectedFaceIds };
				await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(parameter);
			}
		}

		#region PageNavigationProcessing


		private void OnMoveToPreviousView()
		{
			NavigateToPeopleHolderViewModel();
		}

		private void NavigateToPeopleHolderViewModel()
		{
			NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel), null);
		}

		private void OnSearchInSearchView()
		{
			NavigateToSearchView();
		}
		/// <summary>
		/// Returns to page 0 before reloading because the old page index may not exist at the new
		/// page size.
		/// </summary>
		private void OnPageSettingsChanged()
		{
			_currentPageNumber = 0;
			ReloadPage();
		}

		/// <summary>
		/// SetCountRowCluster here runs right after the background load starts, so it sees the old
		/// items; the load recomputes it when it ends.
		/// </summary>
		private void ReloadPage()
		{
			PopulateImages();
			SetCountRowCluster();
		}

		/// <summary>
		/// Ceiling division, e.g. 13 items at 5 per row gives 2 plus 1, so 3 rows, while 10 items
		/// gives 2. An empty page leaves the previous value.
		/// </summary>
		private void SetCountRowCluster()
		{
			if (_imageGalleryItemViewModels.Count > 0)
			{
				if (_imageGalleryItemViewModels.Count % imagesByRow != 0)
				{
					_countRowCluster = _imageGalleryItemViewModels.Count / imagesByRow + 1;
				}
				else
				{
					_countRowCluster = _imageGalleryItemViewModels.Count / imagesByRow;
				}
			}
		}

		/// <summary>
		/// Wraps around, e.g. 45 items at 20 per page: from page 2 the next page would start at 60,
		/// so page 0 is shown. Selections are cleared and the pane refreshed before the reload.
		/// </summary>
		private void OnDisplayNextPage()
		{
			// Loop back to first if we're out of range
			// Increment the page
			var requestedPage = _currentPageNumber + 1;

			// If we're above the total, reset back to 0
			if ((requestedPage * MaxFaceDisplay) >= _totalItemCount)
			{
				requestedPage = 0;
			}

			_currentPageNumber = requestedPage;
			_selectedImages.Clear();
			OnSelectionChanged();
			ReloadPage();
		}

		/// <summary>
		/// From page 0 this goes to the last page, e.g. (45 - 1) / 20 = 2. The else branch resets a
		/// stored page that lies past the current total.
		/// </summary>
		private void OnDisplayPreviousPage()
		{
			// Loop back to first if we're below 0
			// Decrement the page
			var requestedPage = _currentPageNumber - 1;

			// If we go below 0, set the page to the last one
			if (requestedPage < 0)
			{
				requestedPage = ((_totalItemCount - 1) / MaxFaceDisplay);
			}

			// If we're above the total, reset back to 0
			else if ((requestedPage * MaxFaceDisplay) >= _totalItemCount)
			{
				requestedPage = 0;
			}

			_currentPageNumber = requestedPage;
			_selectedImages.Clear();
			OnSelectionChanged();
			ReloadPage();
		}
		#endregion

		#region pageImagesSelectionNavigation

		/// <summary>
		/// Ignored while a load is running.
		/// </summary>
		private void OnRefreshImages()
		{
			if (_populateImagesCts == null)
			{
				PopulateImages();
			}
		}

		private void OnSelectAllImages()
		{
			SelectAll();
		}

		private void OnClearSelections()
		{
			ReplaceSelections(null);
		}
		#endregion

		private void OnMoveRight()
		{
			MakeSelection(FaceSelectionDirection.Right);
		}

		private void OnMoveLeft()
		{
			MakeSelection(FaceSelectionDirection.Left);
		}

		private void OnMoveUp()
		{
			MakeSelection(FaceSelectionDirection.Up);
		}

		private void OnMoveDown()
		{
			MakeSelection(FaceSelectionDirection.Down);
		}

		/// <summary>
		/// Arrow moves act only with one item selected. With none selected, Up or Left picks the
		/// last item and Down or Right the first. Vertical moves also need more than one row. The
		/// current item is unselected and the target toggled on, which moves the anchor and
		/// refreshes the pane.
		/// </summary>
		private void MakeSelection(FaceSelectionDirection faceDirection)
		{
			if (faceDirection == FaceSelectionDirection.Up || faceDirection == FaceSelectionDirection.Down)
			{
				if (ImageGalleryItemViewModels.Count > 1 && _selectedImages.Count == 1)
				{
					if (_countRowCluster > 1)
					{
						var entityListIndex = ItemIndex();
						var newSelectedEntity = FaceSelection.VerticalFaceSelection(faceDirection, ImageGalleryItemViewModels.Count, imagesByRow, _countRowCluster, entityListIndex);
						UnSelectImage(ImageGalleryItemViewModels[entityListIndex]);
						ToggleSelection(ImageGalleryItemViewModels[newSelectedEntity]);
					}
				}
				else if (ImageGalleryItemViewModels.Count > 0 && _selectedImages.Count == 0)
				{
					if (faceDirection == FaceSelectionDirection.Up)
					{
						ToggleSelection(ImageGalleryItemViewModels[ImageGalleryItemViewModels.Count - 1]);
					}
					else
					{
						ToggleSelection(ImageGalleryItemViewModels[0]);
					}
				}
			}
			else
			{
				if (ImageGalleryItemViewModels.Count > 1 && _selectedImages.Count == 1)
				{
					var entityListIndex = ItemIndex();
					var newSelectedEntity = FaceSelection.HorizontalFaceSelection(faceDirection, ImageGalleryItemViewModels.Count, entityListIndex);
					UnSelectImage(ImageGalleryItemViewModels[entityListIndex]);
					ToggleSelection(ImageGalleryItemViewModels[newSelectedEntity]);
				}
				else if(ImageGalleryItemViewModels.Count > 0 && _selectedImages.Count == 0)
				{
					if(faceDirection == FaceSelectionDirection.Left)
					{
						ToggleSelection(ImageGalleryItemViewModels[ImageGalleryItemViewModels.Count -1]);
					}
					else
					{
						ToggleSelection(ImageGalleryItemViewModels[0]);
					}
				}
			}
		}

		/// <summary>
		/// Index of the first selected item in display order, or 0 if none. MakeSelection calls it
		/// only when exactly one item is selected.
		/// </summary>
		private int ItemIndex()
		{
			var currentIndex = 0;
			foreach (var vm in ImageGalleryItemViewModels)
			{
				if (vm.Selected == true)
				{
					return currentIndex;
				}
				currentIndex++;
			}
			return 0;
		}
	}
}
