/*
 * Drives the single-photo viewer, which steps through a list of image files and shows each one's
 * faces and tags. Prepare removes duplicate images from the incoming list and picks the starting
 * position. Initialize then builds the child view models: the details pane, the face gallery and
 * the info tab. UpdateSelectedImage is the central refresh. Navigation, rotation, face scans and
 * manual face entry all end in it: it reloads the current image from the database and pushes it to
 * every child pane. Position is a 1-based index into the de-duplicated list, and SelectedTab
 * decides which pane is refreshed: 1 for people, 2 for tags, and a negative value while the
 * detached top nav is shown.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Nordetia.Core;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoDetails;
using Nordetia.ViewModels.PhotoViewer;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
	public class PhotoViewerViewModel : NordetiaViewModel<PhotoViewerViewModelParams>, IPhotoDetailsPaneParent, IPhotoViewerInfoTabParent
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		private readonly IMvxViewModelLoader _mvxViewModelLoader;
		private readonly IDbContextScopeFactory _dbContextScopeFactory;
		private readonly ILibraryService _libraryService;
		private readonly INordetiaImageService _nordetiaImageService;
		private readonly IFaceService _faceService;
		private readonly IThumbnailService _thumbnailService;
		private readonly IApplicationManagerService _applicationManagerService;
		private readonly IJobQueue _jobQueue;
		private readonly ILicenseManagerService _licenseManagerService;
		private readonly ISettingsService _settingsService;
		private readonly IDialogService _dialogService;
		private readonly IPopularPeopleService _popularPeopleService;

		/// <summary>
		/// Set on the first Initialize call so that later calls return at once and do not build the
		/// child view models twice.
		/// </summary>
		private bool _initialized = false;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly MvxObservableCollection<CommonTopNavItemViewModel> _mainTopNavCommands =
			new MvxObservableCollection<CommonTopNavItemViewModel>();
		private MvxCommand _displayLandingViewCommand;
		private MvxCommand _confirmManualFaceCommand;
		private MvxCommand _closeCommand;
		private MvxCommand _displayNextImageCommand;
		private MvxCommand _displayPreviousImageCommand;
		private MvxCommand _selectNextFaceCommand;
		private MvxCommand _selectPreviousFaceCommand;
		private IMvxCommand _showAboutDialogCommand;
		private IMvxCommand _undoCommand;
		private IMvxCommand _redoCommand;
		private MvxCommand _scanForFacesCommand;
		private MvxCommand _regenerateFaceThumbnailsCommand;
		private MvxCommand _updateDeletedFacesView;
		private MvxCommand _writeMetadataCommand;
		private MvxCommand _rotateImageLeftCommand;
		private MvxCommand _rotateImageRightCommand;
		private MvxCommand _deleteUnidentifiedFacesCommand;
		private MvxCommand _deleteFacesCommand;
		private MetadataFaceRegion _selectedFaceRegion;
		/// <summary>
		/// The value 1 is the landing top nav set by DisplayLandingView, and 2 is the detached top
		/// nav set by ShowDetachedTopNav.
		/// </summary>
		private int _visibleTopNav = 1;
		/// <summary>
		/// Replaced by a fresh database load each time UpdateSelectedImage, ScanForFacesCommand or
		/// WriteMetadataCommand runs, so earlier references to it can go stale.
		/// </summary>
		public NordetiaImage selectedNordetiaImage;
		private IList<ImageFile> _imageFiles;
		/// <summary>
		/// Maps an image id to the id of the face that is preselected when that image is shown, as
		/// used in UpdateSelectedImage.
		/// </summary>
		private Dictionary<long, long> _selectedFaceIds;
		private ImageFile _selectedImageFile;
		/// <summary>
		/// A 1-based position into _imageFiles, so the file shown is _imageFiles[index - 1].
		/// </summary>
		private int _currentlyDisplayedImageIndex = 1;
		private string _filePath;
		private int _selectedTab;
		private PhotoViewerFaceGalleryViewModel _photoViewerFaceGallery;
		private PhotoViewerFaceItemViewModel _photoViewerFaceItem;
		private PhotoViewerInfoTabViewModel _photoViewerInfoTab;
		private PhotoDetailsPaneBaseViewModel _photoDetailsPane;
		private PhotoViewerFaceItemViewModel _selectedPhoto;
		private bool _isCommandBeingProcessed;
		private bool _isDeletedFacesVisible;

		public MvxObservableCollection<CommonTopNavItemViewModel> MainTopNavCommands => _mainTopNavCommands;

		public MvxCommand DisplayLandingViewCommand =>
			_displayLandingViewCommand ??= new MvxCommand(
				() =>
				{
					DisplayLandingView();
				});

		public MvxCommand ConfirmManualFaceCommand =>
			_confirmManualFaceCommand ??= new MvxCommand(
				async () =>
				{
					using (var faceScope = _dbContextScopeFactory.Create())
					{
						// The image is looked up again inside the new scope, so the face is only
						// added when the image still exists in the database.
						var nordetiaImage = _nordetiaImageService.Find(selectedNordetiaImage.Id);

						if (nordetiaImage != null)
						{
							// The face is built from the region the user drew. For a 90° or 270°
							// EXIF orientation its width and height are swapped, so a 100×60
							// region is stored as 60 wide and 100 high.
							var face = new Face
							{
								Source = FaceSource.Manual,
								X = SelectedFaceRegion.X,
								Y = SelectedFaceRegion.Y,
								Width = SelectedFaceRegion.Width,
								Height = SelectedFaceRegion.Height,
								CreatedOn = DateTime.Now,
								NordetiaImageId = selectedNordetiaImage.Id,
							};

							// Reverse face coordinates if necessary.
							var rotation = selectedNordetiaImage.ExifOrientation;
							switch (rotation)
							{
								case (int)ExifOrientations.Rotate90:
								case (int)ExifOrientations.Rotate90AndFlipHorizontally:
								case (int)ExifOrientations.Rotate270:
								case (int)ExifOrientations.Rotate270AndFlipHorizontally:
									face.Width = SelectedFaceRegion.Height;
									face.Height = SelectedFaceRegion.Width;
									break;
							}

							// The thumbnail is generated and saved first, so its Id exists when it
							// is linked to the face below.
							var faceThumbnail = _thumbnailService.GenerateScaledFaceThumbnail(selectedNordetiaImage, _selectedImageFile, face);
							await _thumbnailService.SaveThumbnail(faceThumbnail);

							face.ThumbnailId = faceThumbnail.Id;

							_faceService.Add(face);

							// Save to local database
							var faceSaved = await faceScope.SaveChangesAsync();

							// Track changes
							var libraryEntityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

							// The local save happens first and the new face is then registered
							// with the change tracker, so the data provider is told about a face
							// already in the database.
							libraryEntityChangeTracker.AddNewFace(face);

							// Publish changes to data provider
							await libraryEntityChangeTracker.PublishChangesToDataProvider();

							// The reassignment is queued through a background task onto the main
							// thread, which lets this command reach DisplayLandingView without
							// waiting for it.
							Task.Run(() =>
							{
								InvokeOnMainThread(() => PhotoViewerFaceGallery.ReassignSelectedFace(face.Id), true);
							});
						}
					}

					// Runs even when the image was not found, so the viewer always leaves manual
					// face mode.
					DisplayLandingView();
				});

		public MvxCommand CloseCommand =>
			_closeCommand ??= new MvxCommand(
				async () =>
				{
					await NavigationService.Close(this);
				});

		public MvxCommand DisplayNextImageCommand =>
			_displayNextImageCommand ??= new MvxCommand(
				() =>
				{
					SelectNextImage();
				});

		public MvxCommand DisplayPreviousImageCommand =>
			_displayPreviousImageCommand ??= new MvxCommand(
				() =>
				{
					SelectPreviousImage();
				});

		public MvxCommand SelectNextFaceCommand =>
			_selectNextFaceCommand ??= new MvxCommand(
				() =>
				{
					SelectNextFace();
				});

		public MvxCommand SelectPreviousFaceCommand =>
			_selectPreviousFaceCommand ??= new MvxCommand(
				() =>
				{
					SelectPreviousFace();
				});

		public IMvxCommand ShowAboutDialogCommand => _showAboutDialogCommand ??=
			new MvxCommand(() => NavigationService.Navigate<AboutViewModel>());

		public IMvxCommand UndoCommand => _undoCommand ??= new MvxCommand(Undo);

		public IMvxCommand RedoCommand => _redoCommand ??= new MvxCommand(Redo);

		public MvxCommand ScanForFacesCommand =>
			_scanForFacesCommand ??= new MvxCommand(
				async () =>
				{
					try
					{
						if (selectedNordetiaImage == null)
						{
							_logger.Warn($"ScanForFacesCommand was called with no image loaded");
							return;
						}

						_logger.Debug($"ScanForFacesCommand was called for [{selectedNordetiaImage.Id}] {selectedNordetiaImage.Name}");

						using (var scope = _dbContextScopeFactory.Create())
						{
							// The image is reloaded so that the Version increment is made on the
							// current database row. A changed version marks the image for the
							// high-priority file scan queued below.
							selectedNordetiaImage = _nordetiaImageService.GetNordetiaImageFiles(_selectedImageFile.NordetiaImageId).Result;

							if (selectedNordetiaImage != null)
							{
								selectedNordetiaImage.Version++;
								_nordetiaImageService.Update(selectedNordetiaImage);

								await scope.SaveChangesAsync();
							}
						}

						// The scan job takes an absolute path built from the file's library, plus
						// the force flag set to true.
						var imagePath = EntityExtensions.GetAbsoluteFilePath(_selectedImageFile);
						_jobQueue.EnqueueFileScan(_selectedImageFile.LibraryId, imagePath, true, JobPriority.High);

						// Re-reads the image so the bumped version and the face panes are
						// refreshed.
						UpdateSelectedImage(); // To trigger re-binding

						_logger.Debug($"ScanForFacesCommand job enqueued");
					}
					catch (Exception ex)
					{
						_dialogService.ErrorDialog(ex.Message, "Error in Scan for faces");
					}
				});

		public MvxCommand RegenerateFaceThumbnailsCommand =>
			_regenerateFaceThumbnailsCommand ??= new MvxCommand(
				async () =>
				{
					// Only acts on the People tab. When no face is selected, every face thumbnail
					// is regenerated; otherwise only the first selected face is.
					if (SelectedTab == 1) // People
					{
						var faceCount = PhotoDetailsPane.ImageFaces.Count;

						if (faceCount > 0)
						{
							var noneSelected = PhotoDetailsPane.ImageFaces.Count(i => i.IsSelected) == 0;

							if (noneSelected)
							{
								await PhotoViewerFaceGallery.RegenerateFaceThumbnails();
							}
							else
							{
								var selectedFace = PhotoDetailsPane.ImageFaces.Where(i => i.IsSelected).FirstOrDefault();
								PhotoViewerFaceGallery.RegenerateFaceThumbnail(selectedFace.TrackedFace);
							}
						}
					}
				});

		/// <summary>
		/// Re-running UpdateSelectedImage copies the current IsDeletedFacesVisible into the face
		/// gallery and reloads it.
		/// </summary>
		public MvxCommand UpdateDeletedFacesView => _updateDeletedFacesView ??= new MvxCommand(() =>
		{
			UpdateSelectedImage();
		});

		public MvxCommand WriteMetadataCommand =>
			_writeMetadataCommand ??= new MvxCommand(
				async () =>
				{
					try
					{
						if (selectedNordetiaImage == null)
						{
							_logger.Warn($"WriteMetadataCommand was called with no image loaded");
							return;
						}

						_logger.Debug($"WriteMetadataCommand was called for [{selectedNordetiaImage.Id}] {selectedNordetiaImage.Name}");

						using (var scope = _dbContextScopeFactory.Create())
						{
							// Incrementing MetadataVersion and saving marks the image as needing
							// its metadata written. The job below then writes metadata for just
							// this image id.
							selectedNordetiaImage = _nordetiaImageService.GetNordetiaImageFiles(_selectedImageFile.NordetiaImageId).Result;

							selectedNordetiaImage.MetadataVersion++;
							_nordetiaImageService.Update(selectedNordetiaImage);

							await scope.SaveChangesAsync();
						}

						_logger.Debug($"Enqueueing job to scan for faces for selected image.");

						_jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(new[] { selectedNordetiaImage.Id },
							JobPriority.High));

						_logger.Debug($"Scan for faces job enqueued");
					}
					catch (Exception ex)
					{
						_dialogService.ErrorDialog(ex.Message, "Error in Scan for faces");
					}
				});

		public MvxCommand RotateImageLeftCommand => _rotateImageLeftCommand ??=
			new MvxCommand(async () => await RotateImage(RotationDirection.CCW90));

		public MvxCommand RotateImageRightCommand => _rotateImageRightCommand ??=
			new MvxCommand(async () => await RotateImage(RotationDirection.CW90));

		public MvxCommand DeleteUnidentifiedFacesCommand => _deleteUnidentifiedFacesCommand ??= new MvxCommand(() =>
		{
			// Forwarded to the gallery; this does nothing while the gallery is not yet created.
			PhotoViewerFaceGallery?.DeleteUnidentifiedFacesCommand.Execute();
		});

		public MvxCommand DeleteFacesCommand => _deleteFacesCommand ??= new MvxCommand(() =>
		{
			PhotoViewerFaceGallery?.DeleteFacesCommand.Execute();
		});

		public MetadataFaceRegion SelectedFaceRegion
		{
			get => _selectedFaceRegion;
			set => SetProperty(ref _selectedFaceRegion, value);
		}

		public int VisibleTopNav
		{
			get => _visibleTopNav;
			set => SetProperty(ref _visibleTopNav, value);
		}

		/// <summary>
		/// False when PhotoDetailsPane is null as well as when the pane says the image is required
		/// but cannot be reached.
		/// </summary>
		public bool IsImageFileAccessible =>
			PhotoDetailsPane is { IsImageRequiredAndNotAccessible: false };

		/// <summary>
		/// Both the licensed feature and the user's export setting must be on.
		/// </summary>
		public bool WriteMetadataItemEnabled =>
			_licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata) &&
			_settingsService.GetSettings().ExportImageMetadata;

		public int CurrentlyDisplayedImageIndex
		{
			get => _currentlyDisplayedImageIndex;
			private set { SetProperty(ref _currentlyDisplayedImageIndex, value); }
		}

		/// <summary>
		/// Returns a new list each time, so callers cannot change the internal list through it.
		/// </summary>
		public IList<ImageFile> ImageFiles => _imageFiles?.ToList();

		public int ImagesCount => _imageFiles.Count;

		public string FilePath
		{
			get => _filePath;
			private set => SetProperty(ref _filePath, value);
		}

		public string FileName => FilePath == null ? "" : Path.GetFileName(FilePath);

		public string FileType => FilePath == null ? "" : Path.GetExtension(FilePath);

		/// <summary>
		/// Converts the stored EXIF orientation code to degrees for the view. With no image loaded
		/// it returns 0.
		/// </summary>
		public double ImageRotation => selectedNordetiaImage != null ? ((ExifOrientation)selectedNordetiaImage.ExifOrientation).RotationDegrees : 0;

		public int SelectedTab
		{
			get => _selectedTab;
			set => SetProperty(ref _selectedTab, value);
		}

		public PhotoViewerFaceGalleryViewModel PhotoViewerFaceGallery
		{
			get => _photoViewerFaceGallery;
			private set => SetProperty(ref _photoViewerFaceGallery, value);
		}

		public PhotoViewerFaceItemViewModel PhotoViewerFaceItem
		{
			get => _photoViewerFaceItem;
			private set => SetProperty(ref _photoViewerFaceItem, value);
		}

		public PhotoViewerInfoTabViewModel PhotoViewerInfoTab
		{
			get => _photoViewerInfoTab;
			private set => SetProperty(ref _photoViewerInfoTab, value);
		}

		public PhotoDetailsPaneBaseViewModel PhotoDetailsPane
		{
			get => _photoDetailsPane;
			private set => SetProperty(ref _photoDetailsPane, value);
		}

		public PhotoViewerFaceItemViewModel SelectedPhoto
		{
			get => _selectedPhoto;
			private set => SetProperty(ref _selectedPhoto, value);
		}

		public bool IsCommandBeingProcessed
		{
			get => _isCommandBeingProcessed;
			private set => SetProperty(ref _isCommandBeingProcessed, value);
		}

		/// <summary>
		/// Gets or sets IsDeletedFacesVisible
		/// </summary>
		public bool IsDeletedFacesVisible
		{
			get => _isDeletedFacesVisible;
			set => SetProperty(ref _isDeletedFacesVisible, value);
		}

		public PhotoViewerViewModel(
			IMvxViewModelLoader mvxViewModelLoader, IDbContextScopeFactory dbContextScopeFactory,
			ILibraryService libraryService, INordetiaImageService nordetiaImageService, IFaceService faceService, IThumbnailService thumbnailService,
			IApplicationManagerService applicationManagerService, IJobQueue jobQueue,
			ILicenseManagerService licenseManagerService, ISettingsService settingsService, IDialogService dialogService,
			IPopularPeopleService popularPeopleService)
		{
			_logger.Trace("PhotoViewerViewModel constructor called");

			_mvxViewModelLoader = mvxViewModelLoader;
			_dbContextScopeFactory = dbContextScopeFactory;
			_libraryService = libraryService;
			_nordetiaImageService = nordetiaImageService;
			_faceService = faceService;
			_thumbnailService = thumbnailService;
			_applicationManagerService = applicationManagerService;
			_jobQueue = jobQueue;
			_licenseManagerService = licenseManagerService;
			_settingsService = settingsService;
			_dialogService = dialogService;
			_popularPeopleService = popularPeopleService;
		}

		/// <summary>
		/// Relies on Prepare having set _imageFiles beforehand. The gallery must be created before
		/// UpdateSelectedImage runs, because that method uses the gallery without a null check.
		/// </summary>
		public override async Task Initialize()
		{
			_logger.Trace("Initialize called", _initialized);

			if (_initialized)
			{
				await Task.FromResult(0);
				return;
			}
			_initialized = true;

			// Set initial tab to match current app state
			SelectedTab = 1;

			// Setup PhotoDetailsPane
			PhotoDetailsPane = _mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoDetailsPaneBaseViewModel)), null, null) as PhotoDetailsPaneBaseViewModel;

			// Lets the pane call back into this view model through IPhotoDetailsPaneParent.
			PhotoDetailsPane.parent = this;

			// The gallery is first created for the first file; UpdateSelectedImage then switches
			// it to the file at CurrentlyDisplayedImageIndex.
			_selectedImageFile = _selectedImageFile ?? _imageFiles.FirstOrDefault();

			PhotoViewerFaceGallery = _mvxViewModelLoader.LoadViewModel<ImageFile>(
				MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerFaceGalleryViewModel)),
				_selectedImageFile,
				null,
				null)
				as PhotoViewerFaceGalleryViewModel;

			PhotoViewerFaceGallery.ParentViewModel = this;

			// Make sure NordetiaImages are loaded
			foreach (var imageFile in _imageFiles.Where(image => image.NordetiaImage == null))
			{
				// Fills in any image the caller passed without its NordetiaImage, blocking on the
				// result. The info tab below needs every image in the list.
				imageFile.NordetiaImage = _nordetiaImageService.GetNordetiaImageFiles(imageFile.NordetiaImageId).Result;
			}

			List<NordetiaImage> nordetiaImages = _imageFiles.Select(image => image.NordetiaImage).ToList();

			// The info tab receives all images, not only the current one, together with the
			// EditAllMode flag passed to this viewer.
			PhotoViewerInfoTabViewModelParams photoViewerInfoTabViewModelParams = new PhotoViewerInfoTabViewModelParams(this, Parameter.EditAllMode,false, nordetiaImages);

			PhotoViewerInfoTab = _mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerInfoTabViewModel)), photoViewerInfoTabViewModelParams, null, null) as PhotoViewerInfoTabViewModel;

			// Loads the file at the index chosen in Prepare and refreshes every pane.
			UpdateSelectedImage();

			_logger.Trace("Initialize finished");

			await base.Initialize();
		}

		public override void ViewAppearing()
		{
			_logger.Trace("View Appearing");

			#region Setup Main Top Nav Bar

			// People button
			var peopleParams = new CommonTopNavItemParams
			{
				Label = Strings.PhotoViewer_People_Tab,
				ToolTip = Strings.NavMenu_PhotoViewer_Faces_Tooltip,
				ClickEventHandler = async (sender, args) =>
				{
					// The People tab builds its face gallery lazily, the first time that tab is
					// clicked.
					SelectedTab = 1;

					MainTopNavCommands_OnItemSelected(sender);

					// Initialize PhotoViewerFaceGallery if needed
					if (!PhotoViewerFaceGallery.initialized)
					{
						await PhotoViewerFaceGallery.Initialize();
					}
				},
				Selected = true
			};

			// Tags button
			var metadataParams = new CommonTopNavItemParams
			{
				Label = Strings.PhotoViewer_Tags_Tab,
				ToolTip = Strings.NavMenu_PhotoViewer_Info_Tooltip,
				ClickEventHandler = (sender, args) =>
				{
					SelectedTab = 2;

					MainTopNavCommands_OnItemSelected(sender);

					// If page hasn't been built yet, then trigger UI thread call.
					if (!(PhotoViewerInfoTab.GetIsInitialized()))
					{
						// Builds the info tab on the main thread the first time the Tags tab is
						// opened.
						InvokeOnMainThread(async () =>
						{
							await PhotoViewerInfoTab.Initialize();
						}, true);
					}
				}
			};

			// EditAllMode opens on the Tags tab; otherwise the People tab opens first. Passing
			// this clears every nav item's selection, because this is not a nav item.
			if (Parameter.EditAllMode)
			{
				peopleParams.Selected = false;
				metadataParams.Selected = true;
				SelectedTab = 2;
				MainTopNavCommands_OnItemSelected(this);
			}
			else
			{
				metadataParams.Selected = false;
				peopleParams.Selected = true;
				SelectedTab = 1;
				MainTopNavCommands_OnItemSelected(this);
			}

			CommonTopNavItemViewModel commonTopNavItemVMPeople = new CommonTopNavItemViewModel(peopleParams);
			MainTopNavCommands.Add(commonTopNavItemVMPeople);

			CommonTopNavItemViewModel commonTopNavItemVMMetadata = new CommonTopNavItemViewModel(metadataParams);
			MainTopNavCommands.Add(commonTopNavItemVMMetadata);

			// The selection is set again on the created items, because those items are what is
			// bound, and EditAllMode must show Tags as selected.
			if (Parameter.EditAllMode)
			{
				commonTopNavItemVMPeople.Selected = false;
				commonTopNavItemVMMetadata.Selected = true;
				SelectedTab = 2;
			}

			RaisePropertyChanged(() => MainTopNavCommands);

			#endregion

			// Subscribed here and removed in ViewDisappearing, so each appear/disappear pair adds
			// and removes exactly one handler.
			_applicationManagerService.CommandProcessingStatus += ApplicationManagerService_CommandProcessingStatus;
		}

		public override void ViewAppeared()
		{
			_logger.Trace("ViewAppeared called");

			base.ViewAppeared();
		}

		public override void ViewDisappearing()
		{
			_logger.Debug("ViewDisappearing called");

			if (PhotoViewerInfoTab != null)
			{
				PhotoViewerInfoTab.ViewDisappearing();
			}

			if (PhotoViewerFaceGallery != null)
			{
				PhotoViewerFaceGallery.ViewDisappearing();
			}

			// The nav items are disposed and the collection cleared so the next ViewAppearing does
			// not add a second pair of buttons.
			_applicationManagerService.CommandProcessingStatus -= ApplicationManagerService_CommandProcessingStatus;

			foreach (var topNavEntry in MainTopNavCommands)
				topNavEntry.Dispose();
			MainTopNavCommands.Clear();
		}

		public override void ViewDisappeared()
		{
			_logger.Debug("ViewDisappeared called");

			if (PhotoViewerInfoTab != null)
			{
				PhotoViewerInfoTab.ViewDisappeared();
			}

			if (PhotoViewerFaceGallery != null)
			{
				PhotoViewerFaceGallery.ViewDisappeared();
			}

			base.ViewDisappeared();
		}

		public override void ViewDestroy(bool viewFinishing = true)
		{
			_logger.Debug("ViewDestroy called");

			base.ViewDestroy(viewFinishing);
		}

		/// <summary>
		/// Only the Processing status sets the busy flag; every other status clears it.
		/// </summary>
		private void ApplicationManagerService_CommandProcessingStatus(object sender, CommandProcessingStatus status)
		{
			switch (status)
			{
				case CommandProcessingStatus.Processing:
					IsCommandBeingProcessed = true;
					break;

				default:
					IsCommandBeingProcessed = false;
					break;
			}
		}

		public override void Prepare(PhotoViewerViewModelParams parameters)
		{
			_logger.Trace("Start called");

			base.Prepare(parameters);

			IList<ImageFile> imageFiles = parameters.ImageFiles;
			// Keeps one file per image, the first in input order, so duplicate files of the same
			// photo are shown once.
			_imageFiles = imageFiles.DistinctBy(f => f.NordetiaImageId).ToList();
			_selectedFaceIds = parameters.SelectedFaceIds;

			// Initial state
			CurrentlyDisplayedImageIndex = 1;

			// The requested file id is matched first. If it was removed as a duplicate, the first
			// surviving file of the same image is used instead. If neither matches, the viewer
			// starts at position 1.
			if (parameters.ImageFileToDisplay != null)
			{
				var foundAtIndex = false;
				for (var i = 0; i < _imageFiles.Count; i++)
				{
					if (_imageFiles[i].Id == parameters.ImageFileToDisplay.Value)
					{
						CurrentlyDisplayedImageIndex = i + 1;
						foundAtIndex = true;
						break;
					}
				}

				if (!foundAtIndex)
				{
					// The file may have been dropped as a duplicate of the same image, so look for its image instead
					var imageFile = parameters.ImageFiles.FirstOrDefault(file => file.Id == parameters.ImageFileToDisplay.Value);
					if (imageFile != null)
					{
						var nordetiaImageId = imageFile.NordetiaImageId;
						for (var i = 0; i < _imageFiles.Count; i++)
						{
							if (_imageFiles[i].NordetiaImageId == nordetiaImageId)
							{
								CurrentlyDisplayedImageIndex = i + 1;

								break;
							}
						}
					}
				}
			}

			RaisePropertyChanged(() => CurrentlyDisplayedImageIndex);
		}

		#region Initialisation

		/// <summary>
		/// Clears the selection on every nav item and then selects the sender, but only when the
		/// sender is a nav item.
		/// </summary>
		private void MainTopNavCommands_OnItemSelected(object sender)
		{
			foreach (var navItem in MainTopNavCommands)
			{
				navItem.Selected = false;
			}

			if (sender is CommonTopNavItemViewModel itemSender)
			{
				itemSender.Selected = true;
			}
		}

		#endregion

		/// <summary>
		/// Leaves at most one face selected in the details pane; passing null just clears the
		/// selection.
		/// </summary>
		public void UpdateSelectedFace(TrackedFace selectedFace)
		{
			PhotoDetailsPane.ClearSelectedFaces();

			if (selectedFace != null)
			{
				PhotoDetailsPane.ToggleFaceSelected(selectedFace, true);
			}
		}

		private void DisplayLandingView()
		{
			VisibleTopNav = 1;
			SelectedTab = 1;
		}

		internal void ShowDetachedTopNav()
		{
			VisibleTopNav = 2;
			// A negative tab blocks image navigation in SelectNextImage and SelectPreviousImage.
			SelectedTab = -1;
		}

		private void SelectNextImage()
		{
			// Navigation is skipped while a command is running, while the person chooser is open,
			// or while the detached top nav is showing.
			if (CommandManager.IsBusy)
			{
				return;
			}

			if (PhotoViewerFaceGallery != null && PhotoViewerFaceGallery.PersonChooserVisible)
			{
				// Can't allow this to happen while person chooser is displayed
				return;
			}

			if (SelectedTab < 0)
			{
				// Can't allow this to happen while the detached top nav is shown
				return;
			}

			// Moves forward and wraps at the end. With 3 files, index 2 becomes 3, and index 3
			// fails 3 <= 2 and becomes 1.
			if (CurrentlyDisplayedImageIndex <= _imageFiles.Count - 1)
			{
				CurrentlyDisplayedImageIndex++;
			}
			else
			{
				// Wrap around
				CurrentlyDisplayedImageIndex = 1;
			}

			UpdateSelectedImage();
		}

		private void SelectPreviousImage()
		{
			if (CommandManager.IsBusy)
			{
				return;
			}

			if (PhotoViewerFaceGallery != null && PhotoViewerFaceGallery.PersonChooserVisible)
			{
				// Can't allow this to happen while person chooser is displayed
				return;
			}

			if (SelectedTab < 0)
			{
				// Can't allow this to happen while the detached top nav is shown
				return;
			}

			// Moves back and wraps at the start. With 3 files, index 1 becomes 3.
			if (CurrentlyDisplayedImageIndex > 1)
			{
				CurrentlyDisplayedImageIndex--;
			}
			else
			{
				// Wrap around
				CurrentlyDisplayedImageIndex = _imageFiles.Count;
			}

			UpdateSelectedImage();
		}

		/// <summary>
		/// Reloads the current file's image in a read-only scope and pushes it to the details pane,
		/// gallery and info tab. Only the pane for the current tab is initialized. If the library
		/// is not found, FilePath and selectedNordetiaImage keep the previous file's values.
		/// </summary>
		private void UpdateSelectedImage()
		{
			PhotoViewerFaceGallery.IsDeletedFacesVisible = IsDeletedFacesVisible;

			// Assumes CurrentlyDisplayedImageIndex is between 1 and the number of files.
			_selectedImageFile = _imageFiles[CurrentlyDisplayedImageIndex - 1];
			_logger.Trace("UpdateSelectedImage");

			if (_logger.IsTraceEnabled)
			{
				_logger.Trace($"CurrentlyDisplayedImageIndex: {CurrentlyDisplayedImageIndex}");
				_logger.Trace($"_selectedImageFile: {_selectedImageFile?.Id}, File Name: {_selectedImageFile?.Name}, File Path: {_selectedImageFile?.Path}");
			}

			using (_dbContextScopeFactory.CreateReadOnly())
			{
				var library = _libraryService.GetLibrary(_selectedImageFile.LibraryId);
				if (library != null)
				{
					FilePath = Path.Combine(library.Path, _selectedImageFile.Path);
					selectedNordetiaImage = _nordetiaImageService.GetNordetiaImageFiles(_selectedImageFile.NordetiaImageId).Result;
				}
			}

			if (PhotoDetailsPane != null)
			{
				if (selectedNordetiaImage != null)
				{
					// The pane takes a set of images, so a single image is wrapped in a
					// one-element set. With no image loaded, the pane is given null.
					PhotoDetailsPane.UpdateDisplayedImages(new HashSet<NordetiaImage> { selectedNordetiaImage });
				}
				else
				{
					PhotoDetailsPane.UpdateDisplayedImages(null);
				}
			}

			RaisePropertyChanged(() => FileName);
			RaisePropertyChanged(() => FilePath);
			RaisePropertyChanged(() => ImageRotation);

			// The gallery and info tab are only refreshed while the pane reports the image file as
			// reachable.
			if (IsImageFileAccessible)
			{
				if (PhotoViewerFaceGallery != null)
				{
					PhotoViewerFaceGallery.UpdateImageFile(_selectedImageFile);

					if (SelectedTab == 1)
					{
						InvokeOnMainThread(async () => { await PhotoViewerFaceGallery.Initialize(); },
							true);

						// Once the first face has a thumbnail, a face is selected: the face
						// preselected for this image in _selectedFaceIds when there is one,
						// otherwise the first face in the gallery.
						if (PhotoViewerFaceGallery.Faces[0].Thumbnail != null)
						{
							if (_selectedFaceIds != null && _selectedFaceIds.ContainsKey(selectedNordetiaImage.Id))
							{
								var faceId = _selectedFaceIds.FirstOrDefault(kv => kv.Key == selectedNordetiaImage.Id).Value;
								var foundFace = NordetiaDataProvider.Faces.FirstOrDefault(kv => kv.Key == faceId).Value;
								PhotoViewerFaceGallery.ReplaceSelectedFace(foundFace);
							}

							else
							{
								PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)PhotoViewerFaceGallery.Faces[0]);
							}
						}
					}
				}

				if (PhotoViewerInfoTab != null) // Reload TaggingPane.
				{
					PhotoViewerInfoTab.UpdateParameter(selectedNordetiaImage);

					if (SelectedTab == 2)
					{
						InvokeOnMainThread(async () =>
						{
							await PhotoViewerInfoTab.Initialize();
						}, true);
					}
				}
			}
		}

		#region Editing operations

		public void DisplaySelectedInPhotoViewer()
		{
		}

		public void DisplayPersonChooser()
		{
			_popularPeopleService.UpdatePopularPeopleList();

			// Refreshes the popular people list, then starts reassignment for each face selected
			// in the details pane.
			foreach (var person in PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected))
			{
				PhotoViewerFaceGallery.ReassignSelectedFace(person.TrackedFace.Id);
			}
		}

		/// <summary>
		/// Passes the change from a child pane straight on to the details pane.
		/// </summary>
		public void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections)
		{
			PhotoDetailsPane.OnImageMetadataUpdated(image, sections);
		}

		#endregion

		/// <summary>
		/// Works only on the People tab. It indexes the gallery's Faces using the count of the
		/// details pane's faces, so the two lists are expected to line up.
		/// </summary>
		private void SelectPreviousFace()
		{
			if (SelectedTab == 1) // People
			{
				var faceCount = PhotoDetailsPane.ImageFaces.Count;

				if (faceCount > 0)
				{
					var faces = PhotoViewerFaceGallery.Faces;
					// This flag is true when no face is selected; in that case the last face is
					// picked.
					var anyChecked = PhotoDetailsPane.ImageFaces.Count(i => i.IsSelected) == 0;

					if (anyChecked)
					{
						PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[faceCount - 1]);
					}
					else
					{
						// Finds the first selected face and moves to the previous one, wrapping at
						// the start. With 4 faces, a selected face at index 0 moves to index 3.
						var i = 0;
						foreach (var face in faces)
						{
							if (face.Selected)
							{
								if (i == 0)
								{
									PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[faceCount - 1]);
									break;
								}

								PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[i - 1]);
								break;
							}

							i++;
						}
					}
				}
			}
		}

		private void SelectNextFace()
		{
			if (SelectedTab == 1) // People
			{
				var faceCount = PhotoDetailsPane.ImageFaces.Count;

				if (faceCount > 0)
				{
					var faces = PhotoViewerFaceGallery.Faces;
					// This flag is true when no face is selected; in that case the first face is
					// picked.
					var anyChecked = PhotoDetailsPane.ImageFaces.Count(i => i.IsSelected) == 0;

					if (anyChecked)
					{
						PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[0]);
					}
					else
					{
						// Finds the first selected face and moves to the next one, wrapping at the
						// end. With 4 faces, a selected face at index 3 moves to index 0.
						var i = 0;
						foreach (var face in faces)
						{
							if (face.Selected)
							{
								if (i == faceCount - 1)
								{
									PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[0]);
									break;
								}

								PhotoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)faces[i + 1]);
								break;
							}

							i++;
						}
					}
				}
			}
		}

		#region Command execution

		private async Task RotateImage(RotationDirection direction)
		{
			try
			{
				if (selectedNordetiaImage == null)
				{
					_logger.Warn($"RotateImage was called with no image loaded");
					return;
				}

				// Rotation needs metadata writing turned on, and the image type must not be in the
				// unsupported list. Otherwise an alert is shown and nothing changes.
				if (!_settingsService.GetSettings().ExportImageMetadata)
				{
					_dialogService.AlertDialog(Strings.RequiresMetadataWritingEnabledPrompt_Message,
						Strings.FeatureUnavailablePrompt_Title);
					return;
				}

				var unsupportedFiletypeToRotate = ImageUtils.UNSUPPORTED_FILETYPE_TO_ROTATE;
				bool shouldReturn = unsupportedFiletypeToRotate.Contains(selectedNordetiaImage.Type.ToString());
				if (shouldReturn)
				{
					_dialogService.AlertDialog(Strings.UnsupportedFiletypeRotationPrompt_Message,
						Strings.FeatureUnavailablePrompt_Title);
					return;
				}

				// Runs through CommandManager, the same manager that Undo and Redo below work on.
				await CommandManager.Execute(new RotateImageCommand(
					new[] { selectedNordetiaImage.Id }, direction));

				// Re-reads the image so the new orientation reaches ImageRotation and the panes.
				UpdateSelectedImage(); // To trigger re-binding
			}
			catch (Exception error)
			{
				_dialogService.ErrorDialog(error.Message, "Error in Scan for faces");
			}
		}
		#endregion

		private async void Undo()
		{
			await CommandManager.Undo();
		}

		private void Redo()
		{
			CommandManager.Redo();
		}
	}
}
