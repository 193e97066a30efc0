/*
 * Runs a photo viewer over a list of image files and keeps the shown image, its path, face
 * gallery, details pane and info tab in step. Prepare must come before Initialize: Prepare
 * deduplicates the files and picks a 1-based start index, Initialize loads the child view models,
 * and UpdateDisplayedImageAsync fills them, and fills them again after every wrap-around move.
 * ViewAppearing builds the two tab items and subscribes to events, and ViewDisappearing undoes
 * this. Manual face boxes are kept in EXIF-rotated display space and converted to raw coordinates
 * on save. Rescans, metadata writes and rotations go to the job queue or the command manager.
 */
using System;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.ViewModels.PhotoDetails;
using Nordetia.ViewModels.PhotoViewer;
using Zejji.Entity;

namespace Nordetia.ViewModels
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using MvvmCross;
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using MvvmCross.Plugin.Messenger;
    using NLog;
	using Nordetia.Repository;
    using Nordetia.Repository.Models;
	using Nordetia.Repository.Enums;
    using Nordetia.Core.Services;
    using Nordetia.Core.Services.Entities;
    using Nordetia.Core.Services.Jobs;
    using Nordetia.ViewModels.PhotoViewer;
    using System.Windows.Input;
    using Nordetia.Core.Resources;
    using Nordetia.Core.Services.Licensing;
    using Nordetia.Core.Services.Platform;
    using Nordetia.Core.Commands;
    using Nordetia.Core.Commands.Special;
    using Nordetia.Core.Services.FileProcessing;
    using Nordetia.Core.Messaging;
    using Nordetia.Core;

    using ImageFile = Nordetia.Repository.Models.ImageFile;
    using System.Drawing;

    public class PhotoViewerViewModel : NordetiaViewModel<PhotoViewerViewModelParams>, IPhotoDetailsPaneParent, IPhotoViewerInfoTabParent
    {
        /// <summary>
        /// Static and shared by every instance; the trace and debug lines below all go through it.
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private IMvxViewModelLoader mvxViewModelLoader;
        private IDbContextScopeFactory dbContextScopeFactory;
        private ILibraryService libraryService;
        private INordetiaImageService nordetiaImageService;
        private IFaceService faceService;
        private IThumbnailService thumbnailService;
        private IApplicationManagerService applicationManagerService;
        private IJobQueue jobQueue;
        private ILicenseManagerService licenseManagerService;
        private ISettingsService settingsService;
        private IDialogService dialogService;
        private IPopularPeopleService popularPeopleService;
        /// <summary>
        /// Resolved from the IoC container in the constructor rather than injected, and used only
        /// for the file-scan subscription.
        /// </summary>
        private readonly IMvxMessenger mvxMessenger;
        /// <summary>
        /// Set in ViewAppearing and reset to null in ViewDisappearing, so a null value means no
        /// file-scan subscription is active and the unsubscribe can be skipped.
        /// </summary>
        private MvxSubscriptionToken fileScanCompletedToken;

        /// <summary>
        /// Holds the Faces and Info tab items. ViewAppearing fills it, and ViewDisappearing
        /// disposes the items and empties it.
        /// </summary>
        public MvxObservableCollection<CommonTopNavItemViewModel> MainTopNavCommands { get; } = new MvxObservableCollection<CommonTopNavItemViewModel>();

        /// <summary>
        /// Each command below is created on the first read of its property and then reused for the
        /// life of the view model, so bindings that read it twice get the same instance.
        /// </summary>
        private MvxCommand displayLandingViewCommand;
        public MvxCommand DisplayLandingViewCommand
        {
            get
            {
                if (displayLandingViewCommand == null)
                {
                    displayLandingViewCommand = new MvxCommand(() => DisplayLandingView());
                }
                return displayLandingViewCommand;
            }
        }

        private MvxCommand confirmManualFaceCommand;
        public MvxCommand ConfirmManualFaceCommand
        {
            get
            {
                if (confirmManualFaceCommand == null)
                {
                    // The async lambda makes the command fire-and-forget. ConfirmManualFace
                    // catches its own errors and then returns to the landing view.
                    confirmManualFaceCommand = new MvxCommand(async () => await ConfirmManualFace());
                }
                return confirmManualFaceCommand;
            }
        }

        private MvxCommand closeCommand;
        public MvxCommand CloseCommand
        {
            get
            {
                if (closeCommand == null)
                {
                    // Closes this view model through the navigation service; the window position
                    // is not saved here.
                    closeCommand = new MvxCommand(async () => await NavigationService.Close(this));
                }
                return closeCommand;
            }
        }

        private MvxCommand displayNextImageCommand;
        public MvxCommand DisplayNextImageCommand
        {
            get
            {
                if (displayNextImageCommand == null)
                {
                    displayNextImageCommand = new MvxCommand(() => DisplayNextImage());
                }
                return displayNextImageCommand;
            }
        }

        private MvxCommand displayPreviousImageCommand;
        public MvxCommand DisplayPreviousImageCommand
        {
            get
            {
                if (displayPreviousImageCommand == null)
                {
                    displayPreviousImageCommand = new MvxCommand(() => DisplayPreviousImage());
                }
                return displayPreviousImageCommand;
            }
        }

        private MvxCommand selectNextFaceCommand;
        public MvxCommand SelectNextFaceCommand
        {
            get
            {
                if (selectNextFaceCommand == null)
                {
                    selectNextFaceCommand = new MvxCommand(() => SelectNextFace());
                }
                return selectNextFaceCommand;
            }
        }

        private MvxCommand selectPreviousFaceCommand;
        public MvxCommand SelectPreviousFaceCommand
        {
            get
            {
                if (selectPreviousFaceCommand == null)
                {
                    selectPreviousFaceCommand = new MvxCommand(() => SelectPreviousFace());
                }
                return selectPreviousFaceCommand;
            }
        }

        private IMvxCommand showAboutDialogCommand;
        public IMvxCommand ShowAboutDialogCommand
        {
            get
            {
                if (showAboutDialogCommand == null)
                {
                    // Opens the about dialog; the navigation task is not awaited.
                    showAboutDialogCommand = new MvxCommand(() => NavigationService.Navigate<AboutViewModel>());
                }
                return showAboutDialogCommand;
            }
        }

        private IMvxCommand undoCommand;
        public IMvxCommand UndoCommand
        {
            get
            {
                if (undoCommand == null)
                    undoCommand = new MvxCommand(() => Undo());

                return undoCommand;
            }
        }

        private IMvxCommand redoCommand;
        public IMvxCommand RedoCommand
        {
            get
            {
                if (redoCommand == null)
                    redoCommand = new MvxCommand(() => Redo());

                return redoCommand;
            }
        }

        private MvxCommand scanForFacesCommand;
        public MvxCommand ScanForFacesCommand
        {
            get
            {
                if (scanForFacesCommand == null)
                {
                    // ScanForFaces shows its own confirmation and error dialogs, so the command
                    // needs no handling of its own.
                    scanForFacesCommand = new MvxCommand(async () => await ScanForFaces());
                }
                return scanForFacesCommand;
            }
        }

        private MvxCommand regenerateFaceThumbnailsCommand;
        public MvxCommand RegenerateFaceThumbnailsCommand
        {
            get
            {
                if (regenerateFaceThumbnailsCommand == null)
                {
                    // Acts only on the Faces tab; see RegenerateFaceThumbnails for how the
                    // selection picks all faces or one.
                    regenerateFaceThumbnailsCommand = new MvxCommand(async () => await RegenerateFaceThumbnails());
                }
                return regenerateFaceThumbnailsCommand;
            }
        }

        private MvxCommand updateDeletedFacesView;
        public MvxCommand UpdateDeletedFacesView
        {
            get
            {
                if (updateDeletedFacesView == null)
                {
                    // Reloads the shown image. The reload first pushes IsDeletedFacesVisible to
                    // the gallery, so setting that flag and then running this command shows or
                    // hides deleted faces. The returned task is not awaited.
                    updateDeletedFacesView = new MvxCommand(() => UpdateDisplayedImageAsync());
                }
                return updateDeletedFacesView;
            }
        }

        private MvxCommand writeMetadataCommand;
        public MvxCommand WriteMetadataCommand
        {
            get
            {
                if (writeMetadataCommand == null)
                {
                    // Unlike the normal dirty-section path, this raises the metadata version and
                    // marks every section dirty for the current image.
                    writeMetadataCommand = new MvxCommand(async () => await ForceWriteImageMetadata());
                }
                return writeMetadataCommand;
            }
        }

        private MvxCommand rotateImageLeftCommand;
        public MvxCommand RotateImageLeftCommand
        {
            get
            {
                if (rotateImageLeftCommand == null)
                {
                    // CCW90 turns the image left. RotateImage refuses when metadata export is off
                    // or the file type is on the unsupported list.
                    rotateImageLeftCommand = new MvxCommand(async () => await RotateImage(RotationDirection.CCW90));
                }
                return rotateImageLeftCommand;
            }
        }

        private MvxCommand rotateImageRightCommand;
        public MvxCommand RotateImageRightCommand
        {
            get
            {
                if (rotateImageRightCommand == null)
                {
                    rotateImageRightCommand = new MvxCommand(async () => await RotateImage(RotationDirection.CW90));
                }
                return rotateImageRightCommand;
            }
        }

        private MvxCommand deleteUnidentifiedFacesCommand;
        public MvxCommand DeleteUnidentifiedFacesCommand
        {
            get
            {
                if (deleteUnidentifiedFacesCommand == null)
                {
                    deleteUnidentifiedFacesCommand = new MvxCommand(() =>
                    {
                        // Forwards to the face gallery's own command; nothing happens before
                        // Initialize has created the gallery.
                        this.PhotoViewerFaceGallery?.DeleteUnidentifiedFacesCommand.Execute();
                    });
                }
                return deleteUnidentifiedFacesCommand;
            }
        }

        private MvxCommand deleteFacesCommand;
        public MvxCommand DeleteFacesCommand
        {
            get
            {
                if (deleteFacesCommand == null)
                {
                    deleteFacesCommand = new MvxCommand(() =>
                    {
                        // Forwards to the gallery in the same way as the command above, with the
                        // same null guard.
                        this.PhotoViewerFaceGallery?.DeleteFacesCommand.Execute();
                    });
                }
                return deleteFacesCommand;
            }
        }

		/// <summary>
		/// Guards Initialize, so a second call returns at once and does not load the child view
		/// models again.
		/// </summary>
		private bool initialized = false;

        /// <summary>
        /// Box shown in manual face mode, in display (EXIF-rotated) coordinates, with X and Y as
        /// the box center rather than its corner.
        /// </summary>
        private MetadataFaceRegion selectedFaceRegion;
        public MetadataFaceRegion SelectedFaceRegion
        {
            get => selectedFaceRegion;
            set => this.SetProperty(ref selectedFaceRegion, value);
        }

        /// <summary>
        /// Image entity for the file at CurrentlyDisplayedImageIndex. UpdateDisplayedImageAsync,
        /// ScanForFaces and ForceWriteImageMetadata replace it; it is null before the first load or
        /// after a load that finds nothing.
        /// </summary>
        public NordetiaImage selectedNordetiaImage;

        /// <summary>
        /// Deduplicated by NordetiaImageId in Prepare; every 1-based index in this class refers to
        /// this list.
        /// </summary>
        private IList<ImageFile> imageFiles;
        /// <summary>Per-image face pre-selection from photo card. Key = NordetiaImage ID, value = face ID.</summary>
        private Dictionary<long, long> selectedFaceIds;
        /// <summary>Optional face ID to open in manual face edit once its image is displayed.</summary>
        private long? openManualFaceEditForFaceId;
        /// <summary>
        /// Null while a new face is drawn and set to the face id while an existing face is edited;
        /// ConfirmManualFace uses it to choose between insert and update.
        /// </summary>
        private long? manualFaceEditId = null;

        public bool IsManualFaceEditMode => manualFaceEditId != null;

        /// <summary>
        /// 1 is set by DisplayLandingView and 2 by the manual face methods, which switches the top
        /// bar between the tab items and the manual face controls.
        /// </summary>
        private int visibleTopNav = 1;
        public int VisibleTopNav
        {
            get => visibleTopNav;
            set => this.SetProperty(ref visibleTopNav, value);
        }

        /// <summary>
        /// False before Initialize has created the details pane, and false while the pane reports
        /// the file as required but not accessible.
        /// </summary>
        public bool IsImageFileAccessible =>
            PhotoDetailsPane != null && !PhotoDetailsPane.IsImageRequiredAndNotAccessible;

        /// <summary>
        /// Needs both the licensed ExportMetadata feature and the user's export setting; either one
        /// being off disables the item.
        /// </summary>
        public bool WriteMetadataItemEnabled => licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata) && settingsService.GetSettings().ExportImageMetadata;

        private ImageFile selectedImageFile;
        private string filePath;

        /// <summary>
        /// 1-based position in imageFiles. Prepare and the navigation methods keep it in the range
        /// 1..Count.
        /// </summary>
        private int currentlyDisplayedImageIndex = 1;
        public int CurrentlyDisplayedImageIndex
        {
            get => currentlyDisplayedImageIndex;
            private set => this.SetProperty(ref currentlyDisplayedImageIndex, value);
        }

        /// <summary>
        /// ToList returns a new list on each read, so callers cannot change the viewer's own list
        /// through it.
        /// </summary>
        public IList<ImageFile> ImageFiles => imageFiles?.ToList();

        /// <summary>
        /// Reads imageFiles directly, so it needs Prepare to have run first.
        /// </summary>
        public int ImagesCount => this.imageFiles.Count;

        /// <summary>
        /// With a single image, moving next or previous would only reload the same image, so
        /// navigation is offered only for two or more.
        /// </summary>
        public bool CanNavigateImages => imageFiles != null && imageFiles.Count > 1;

        public string FilePath
        {
            get => filePath;
            private set
            {
                this.SetProperty(ref filePath, value);
            }
        }

        /// <summary>
        /// Empty string instead of null when no path has been set yet.
        /// </summary>
        public string FileName => FilePath == null ? "" : Path.GetFileName(FilePath);

        public string HeaderFileName
        {
            get
            {
                // More than one file for the same image entity means the photo has duplicates, so
                // a shared header replaces the single file name.
                if (selectedNordetiaImage?.ImageFiles != null && selectedNordetiaImage.ImageFiles.Count > 1)
                    return Resources.Strings.PhotoViewer_DuplicatePhotosHeader;
                return FileName;
            }
        }

        public string FileType => FilePath == null ? "" : Path.GetExtension(FilePath);

        /// <summary>
        /// The stored integer is cast to ExifOrientation to read its rotation in degrees; 0 is used
        /// while no image is loaded.
        /// </summary>
        public double ImageRotation => selectedNordetiaImage != null ? ((ExifOrientation)selectedNordetiaImage.ExifOrientation).RotationDegrees : 0;

        /// <summary>
        /// 1 is the Faces tab, 2 the Info tab, and -1 the manual face view, which blocks image
        /// navigation.
        /// </summary>
        private int selectedTab;
        public int SelectedTab
        {
            get => selectedTab;
            set => this.SetProperty(ref selectedTab, value);
        }

        private PhotoViewerFaceGalleryViewModel photoViewerFaceGallery;
        public PhotoViewerFaceGalleryViewModel PhotoViewerFaceGallery
        {
            get => photoViewerFaceGallery;
            private set => this.SetProperty(ref photoViewerFaceGallery, value);
        }

        private PhotoViewerFaceItemViewModel photoViewerFaceItem;
        public PhotoViewerFaceItemViewModel PhotoViewerFaceItem
        {
            get => photoViewerFaceItem;
            private set => this.SetProperty(ref photoViewerFaceItem, value);
        }

        private PhotoViewerInfoTabViewModel photoViewerInfoTab;
        public PhotoViewerInfoTabViewModel PhotoViewerInfoTab
        {
            get => photoViewerInfoTab;
            private set => this.SetProperty(ref photoViewerInfoTab, value);
        }

        private PhotoDetailsPaneBaseViewModel photoDetailsPane;
        public PhotoDetailsPaneBaseViewModel PhotoDetailsPane
        {
            get => photoDetailsPane;
            private set => this.SetProperty(ref photoDetailsPane, value);
        }

        private PhotoViewerFaceItemViewModel selectedPhoto;
        public PhotoViewerFaceItemViewModel SelectedPhoto
        {
            get => selectedPhoto;
            private set => this.SetProperty(ref selectedPhoto, value);
        }

        /// <summary>
        /// Follows the application's command status events: Started sets it, and any other status
        /// clears it.
        /// </summary>
        private bool isCommandBeingProcessed;
        public bool IsCommandBeingProcessed
        {
            get => isCommandBeingProcessed;
            private set => this.SetProperty(ref isCommandBeingProcessed, value);
        }

        private bool isDeletedFacesVisible;
        public bool IsDeletedFacesVisible
        {
            get => isDeletedFacesVisible;
            set => this.SetProperty(ref isDeletedFacesVisible, value);
        }

        public bool DisplayPhotoDetailsPane => true;

        private double windowLeft;
        public double WindowLeft
        {
            get => windowLeft;
            set => this.SetProperty(ref windowLeft, value);
        }

        private double windowTop;
        public double WindowTop
        {
            get => windowTop;
            set => this.SetProperty(ref windowTop, value);
        }

        /// <summary>
        /// Default size used when settings hold no saved size; LoadWindowPosition overwrites width
        /// and height only when both are saved.
        /// </summary>
        private double windowWidth = 1440;
        public double WindowWidth
        {
            get => windowWidth;
            set => this.SetProperty(ref windowWidth, value);
        }

        private double windowHeight = 800;
        public double WindowHeight
        {
            get => windowHeight;
            set => this.SetProperty(ref windowHeight, value);
        }

        public PhotoViewerViewModel(IMvxViewModelLoader mvxViewModelLoader,
            IDbContextScopeFactory dbContextScopeFactory,
            ILibraryService libraryService,
            INordetiaImageService nordetiaImageService,
            IFaceService faceService,
            IThumbnailService thumbnailService,
            IApplicationManagerService applicationManagerService,
            IJobQueue jobQueue,
            ILicenseManagerService licenseManagerService,
            ISettingsService settingsService,
            IDialogService dialogService,
            IPopularPeopleService popularPeopleService)
        {
            logger.Trace("PhotoViewerViewModel");

            this.mvxViewModelLoader = mvxViewModelLoader;
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.libraryService = libraryService;
            this.nordetiaImageService = nordetiaImageService;
            this.faceService = faceService;
            this.thumbnailService = thumbnailService;
            this.applicationManagerService = applicationManagerService;
            this.jobQueue = jobQueue;
            this.licenseManagerService = licenseManagerService;
            this.settingsService = settingsService;
            this.dialogService = dialogService;
            this.popularPeopleService = popularPeopleService;
            // The messenger is taken from the container here instead of being a constructor
            // parameter like the other services.
            this.mvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        public override async Task Initialize()
        {
            logger.Trace("Initialize( {initialized={0} )", initialized);
            // MvvmCross may call Initialize again for the same instance; the flag makes later
            // calls return before any child view model is loaded.
            if (initialized)
            {
                return;
            }
            initialized = true;

            // Faces is the default; ViewAppearing switches to the Info tab in EditAll mode.
            SelectedTab = 1; // Faces tab

            // Instantiate viewmodels
            PhotoDetailsPane = mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoDetailsPaneBaseViewModel)), null) as PhotoDetailsPaneBaseViewModel;
            // The details pane calls back into this view model through its parent field.
            photoDetailsPane.parent = this;

            // Before the first UpdateDisplayedImageAsync this field is still null, so the gallery
            // is created for the first file; imageFiles must already have been set by Prepare.
            selectedImageFile = selectedImageFile ?? imageFiles.FirstOrDefault();

            PhotoViewerFaceGallery = mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerFaceGalleryViewModel)), selectedImageFile, null) as PhotoViewerFaceGalleryViewModel;
            // The gallery reaches this view model through ParentViewModel, for example for the
            // manual face commands.
            PhotoViewerFaceGallery.ParentViewModel = this;

            // In EditAll mode, load all NordetiaImages so the Details tab can show multi-image aggregate displays
            List<NordetiaImage> imagesForInfoTab = Parameter.EditAllMode
                ? await LoadAllNordetiaImagesAsync()
                : new List<NordetiaImage>();

			// The info tab gets this view model as parent, the EditAll flag and the image list,
			// which is empty outside EditAll mode.
			var photoViewerInfoTabViewModelParams = new PhotoViewerInfoTabViewModelParams(this, Parameter.EditAllMode, false, imagesForInfoTab);
			PhotoViewerInfoTab = mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerInfoTabViewModel)), photoViewerInfoTabViewModelParams, null) as PhotoViewerInfoTabViewModel;

            // Initialize current image display params
            await UpdateDisplayedImageAsync();

            // Applied after the first image has been shown; a settings failure is only logged and
            // leaves the default size.
            LoadWindowPosition();

            logger.Trace("Initialize() Completed");

            // The base Initialize runs last, after the children and the first image are ready.
            await base.Initialize();
        }

        /// <summary>
        /// Builds the two tab items and subscribes to events. ViewDisappearing undoes both, so
        /// appearing again builds the items anew.
        /// </summary>
        public override void ViewAppearing()
        {
            logger.Trace("ViewAppearing()");

            // Labels and tooltips come from the resource strings, so the tab text follows the UI
            // culture.
            var facesLabel = Resources.Strings.PhotoViewer_People_Tab;
            var facesTooltip = Resources.Strings.NavMenu_PhotoViewer_Faces_Tooltip;

            // Enhanced Faces Tab
            var commonTopNavItemParamsFaces = new CommonTopNavItemParams
            {
                Label = facesLabel,
                ToolTip = facesTooltip,
				ClickEventHandler = async (sender, args) =>
				{
                        // Switching to Faces initializes the gallery on its first visit only;
                        // later image changes reinitialize it from UpdateDisplayedImageAsync while
                        // this tab is active.
                        SelectedTab = 1;
                        UpdateSelectedTopNavItem(sender);
						if (!PhotoViewerFaceGallery._isInitialized)
						{
							await PhotoViewerFaceGallery.Initialize();
						}
				},
                Selected = true, // Default visible is Tab 1
            };

            // Enhanced Info Tab
            var commonTopNavItemParamsInfo = new CommonTopNavItemParams
            {
                Label = Resources.Strings.PhotoViewer_Tags_Tab,
                ToolTip = Resources.Strings.NavMenu_PhotoViewer_Info_Tooltip,
                ClickEventHandler = (sender, args) =>
                {
                    // Info tab initialization is queued onto the main thread and not awaited, so
                    // the click handler returns before the tab has loaded.
                    SelectedTab = 2;
                    UpdateSelectedTopNavItem(sender);
					if (!PhotoViewerInfoTab.IsInitialized)
					{
                    InvokeOnMainThread(async () => await PhotoViewerInfoTab.Initialize());
					}
                },
			};

            // EditAll mode opens on the Info tab, otherwise on Faces. The Selected flags on the
            // params set the starting state of the items created below.
            if (Parameter.EditAllMode)
            {
                commonTopNavItemParamsFaces.Selected = false;
                commonTopNavItemParamsInfo.Selected = true;
                SelectedTab = 2;
                // Passing this, which is not a tab item, only clears the Selected flag of items
                // already in MainTopNavCommands and selects none.
                UpdateSelectedTopNavItem(this);
            }
            else
            {
                commonTopNavItemParamsInfo.Selected = false;
                commonTopNavItemParamsFaces.Selected = true;
                SelectedTab = 1;
                UpdateSelectedTopNavItem(this);
            }

			var enhancedFaces = new CommonTopNavItemViewModel(commonTopNavItemParamsFaces);
			MainTopNavCommands.Add(enhancedFaces);
            var enhancedTags = new CommonTopNavItemViewModel(commonTopNavItemParamsInfo);
			MainTopNavCommands.Add(enhancedTags);
			// In EditAll mode the selection is set again on the created items themselves, after
			// they have been added.
			if (Parameter.EditAllMode)
			{
				enhancedFaces.Selected = false;
                enhancedTags.Selected = true;
                SelectedTab = 2;
			}

            // Raised by name so bindings re-read the collection after both items have been added.
            this.RaisePropertyChanged(nameof(MainTopNavCommands));

            // Appearing and disappearing must alternate, since each appearance adds this handler,
            // the messenger subscription and the two tab items again.
            applicationManagerService.CommandProcessingStatus += ApplicationManagerService_CommandProcessingStatus;
            fileScanCompletedToken = mvxMessenger.SubscribeOnMainThread<FileScanCompletedMessage>(OnFileScanCompleted);
        }


        public override void ViewAppeared()
        {
            logger.Trace("ViewAppeared()");

            base.ViewAppeared();
        }

        public override void ViewDisappearing()
        {
            logger.Debug("ViewDisappearing()");
           // The lifecycle call is forwarded to both child tabs before this view model removes its
           // own handlers.
           PhotoViewerInfoTab?.ViewDisappearing();
           PhotoViewerFaceGallery?.ViewDisappearing();
            applicationManagerService.CommandProcessingStatus -= ApplicationManagerService_CommandProcessingStatus;

            if (fileScanCompletedToken != null)
            {
                mvxMessenger.Unsubscribe<FileScanCompletedMessage>(fileScanCompletedToken);
                fileScanCompletedToken = null;
            }

            // Items are disposed before the list is emptied; the next ViewAppearing creates fresh
            // ones.
            foreach (var commonTopNavItemViewModel in MainTopNavCommands)
            {
                commonTopNavItemViewModel.Dispose();
            }
            MainTopNavCommands.Clear();
        }

        public override void ViewDisappeared()
        {
            logger.Debug("ViewDisappeared()");
            PhotoViewerInfoTab?.ViewDisappeared();
            PhotoViewerFaceGallery?.ViewDisappeared();
            base.ViewDisappeared();
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            logger.Debug("ViewDestroy()");
            
            base.ViewDestroy(viewFinishing);
        }

        private void OnFileScanCompleted(FileScanCompletedMessage message)
        {
            // Scans of other images are ignored. A match reloads the display in the background,
            // and the discard drops the returned task.
            if (selectedNordetiaImage != null && message.NordetiaImageId == selectedNordetiaImage.Id)
            {
                logger.Debug("FileScanCompleted for current image (Id={0}). Refreshing display.", message.NordetiaImageId);
                _ = UpdateDisplayedImageAsync();
            }
        }

        private void ApplicationManagerService_CommandProcessingStatus(object sender, CommandProcessingStatus e)
        {
            // Anything other than Started, including values not listed here, clears the busy flag.
            switch (e)
            {
                case CommandProcessingStatus.Started:
                    IsCommandBeingProcessed = true;
                    break;

                case CommandProcessingStatus.Complete:
                default:
                    IsCommandBeingProcessed = false;
                    break;
            }
        }

        /// <summary>
        /// Files are deduplicated by NordetiaImageId so each photo appears once, and all indices below
        /// refer to the deduplicated list.
        /// </summary>
        public override void Prepare(PhotoViewerViewModelParams parameters)
        {
			logger.Trace("Prepare()");

            base.Prepare(parameters);
            // DistinctBy keeps the first file for each NordetiaImageId in the given order.
            // Example: files 10 and 11 of image 1 and file 12 of image 2 become [10, 12].
            imageFiles = parameters.ImageFiles.DistinctBy(f => f.NordetiaImageId).ToList();
            selectedFaceIds = parameters.SelectedFaceIds;
            openManualFaceEditForFaceId = parameters.OpenManualFaceEditForFaceId;
            // Reset to the first image before the requested file is looked up, so an unknown or
            // missing request starts at index 1.
            CurrentlyDisplayedImageIndex = 1;

            RaisePropertyChanged("ImagesCount");
            RaisePropertyChanged(nameof(CanNavigateImages));

            // ImageFileToDisplay is compared with ImageFile ids; without it the viewer starts at
            // index 1.
            if (parameters.ImageFileToDisplay != null)
            {
                var found = false;
                // Positions are converted to the 1-based index: a match at position 0 gives
                // CurrentlyDisplayedImageIndex 1, and file 12 in the example gives 2.
                for (int index = 0; index < imageFiles.Count; index++)
                {
                    if (imageFiles[index].Id == parameters.ImageFileToDisplay)
                    {
                        CurrentlyDisplayedImageIndex = index + 1;
                        found = true;
                        break;
                    }
                }
                // When the requested file was removed as a duplicate, the entry that shares its
                // NordetiaImageId is shown instead. If that also fails, the index stays at 1.
                if (!found)
                {
                    // Searches the original, undeduplicated list. In the example, asking for file
                    // 11 finds image 1, which matches file 10 at position 0, so the index becomes
                    // 1.
                    var requestedImageFile = parameters.ImageFiles.FirstOrDefault(f => f.Id == parameters.ImageFileToDisplay);
                    if (requestedImageFile != null)
                    {
                        long nordetiaImageId = requestedImageFile.NordetiaImageId;
                        for (int index = 0; index < imageFiles.Count; index++)
                        {
                            if (imageFiles[index].NordetiaImageId == nordetiaImageId)
                            {
                                CurrentlyDisplayedImageIndex = index + 1;
                                break;
                            }
                        }
                    }
                }
            }

            // Raised again after the index has been settled.
            RaisePropertyChanged("ImagesCount");
        }

		/// <summary>
		/// Loads all NordetiaImages referenced by the current imageFiles list, with all their ImageFiles.
		/// Used in EditAll mode to populate the Details tab aggregate displays.
		/// </summary>
		public async Task<List<NordetiaImage>> LoadAllNordetiaImagesAsync()
		{
			// Returns an empty list without a query when there are no files.
			if (imageFiles == null || imageFiles.Count == 0)
				return new List<NordetiaImage>();

			// One id per image entity, so each NordetiaImage is requested once together with all
			// of its files.
			var ids = imageFiles.Select(f => f.NordetiaImageId).Distinct().ToList();
			return await nordetiaImageService.GetNordetiaImagesWithFiles(ids);
		}

		private void UpdateSelectedTopNavItem(object selected)
        {
            // Every item is cleared first, so at most one tab item ends up selected.
            foreach (var topNavCommand in MainTopNavCommands)
            {
                topNavCommand.Selected = false;
            }

            // Only a tab item can be selected; any other sender leaves every item cleared.
            if (selected is CommonTopNavItemViewModel vm)
                vm.Selected = true;
        }

        public void UpdateSelectedFace(TrackedFace selectedFace)
        {
            // Clears the pane's face selection, then selects the given face; a null face only
            // clears.
            PhotoDetailsPane.ClearSelectedFaces();
            if (selectedFace != null)
            {
                PhotoDetailsPane.ToggleFaceSelected(selectedFace, true);
            }
        }

        /// <summary>
        /// Returns to the normal tab bar on the Faces tab; ConfirmManualFace uses this to leave
        /// manual face mode.
        /// </summary>
        private void DisplayLandingView()
        {
            VisibleTopNav = 1;
            SelectedTab = 1;
        }

        /// <summary>
        /// Enters manual face mode for a new face. manualFaceEditId is cleared so ConfirmManualFace
        /// inserts, and SelectedTab -1 blocks image navigation.
        /// </summary>
        internal void DisplayManualFaceSelection()
        {
            manualFaceEditId = null;
            RaisePropertyChanged(nameof(IsManualFaceEditMode));
            VisibleTopNav = 2;
            SelectedTab = -1;

            // The EXIF-corrected size is the display size, which matches the display-space
            // coordinates of SelectedFaceRegion; 800x600 is used when no image is loaded.
            var imgSize = selectedNordetiaImage != null
                ? selectedNordetiaImage.GetExifCorrectedSize()
                : new Size(800, 600);
            int imgW = imgSize.Width;
            int imgH = imgSize.Height;

            // Size the default box to ~10% of image area with an aspect ratio of 0.75
            double targetArea = (double)imgW * imgH * 0.10;
            double aspectRatio = 75.0 / 100.0;
            // Solving w*h = area with w = 0.75h gives h = sqrt(area / 0.75). For a 4000x3000 image
            // the area is 1,200,000, h is about 1265 and w about 949.
            double boxHeight = Math.Sqrt(targetArea / aspectRatio);
            double boxWidth = boxHeight * aspectRatio;
            // The caps apply to each side separately, so a capped box no longer keeps the 0.75
            // ratio. The 4000x3000 example caps h to 1200, giving 948x1200; the 800x600 case gives
            // about 190x253, capped to 189x240.
            boxWidth = Math.Min(boxWidth, imgW * 0.4);
            boxHeight = Math.Min(boxHeight, imgH * 0.4);

            // X and Y are the box center, placed at the center of the image.
            SelectedFaceRegion = new MetadataFaceRegion
            {
                X = imgW / 2,
                Y = imgH / 2,
                Width = (int)boxWidth,
                Height = (int)boxHeight
            };
        }

        /// <summary>
        /// Edits an existing face: its id is kept so ConfirmManualFace updates that face, and its
        /// raw coordinates are mapped into display space.
        /// </summary>
        internal void DisplayManualFaceEdit(TrackedFace face)
        {
            if (face == null) return;
            manualFaceEditId = face.Id;
            RaisePropertyChanged(nameof(IsManualFaceEditMode));
            VisibleTopNav = 2;
            SelectedTab = -1;
            SelectedFaceRegion = GetDisplaySpaceRegion(face);
        }

        /// <summary>
        /// Handles the face id handed over in Prepare, once the face data for the shown image is
        /// available.
        /// </summary>
        private void TryOpenPendingManualFaceEdit()
        {
            if (openManualFaceEditForFaceId == null)
                return;

            var faceId = openManualFaceEditForFaceId.Value;
            // Cleared before the lookup, so the edit is attempted at most once, even when the face
            // cannot be found.
            openManualFaceEditForFaceId = null;

            // The face is looked up in the shared data provider, not in the database.
            if (!NordetiaDataProvider.Faces.TryGetValue(faceId, out var trackedFace) || trackedFace == null)
            {
                logger.Warn("TryOpenPendingManualFaceEdit: face {0} not found in data provider", faceId);
                return;
            }

            // The face is selected in the gallery before the edit box opens, so both show the same
            // face.
            photoViewerFaceGallery?.ReplaceSelectedFace(trackedFace);
            DisplayManualFaceEdit(trackedFace);
        }

        /// <summary>
        /// Maps a face's raw center into display space for the EXIF orientation, copying width and
        /// height unchanged. Example: a 4000x3000 raw image with orientation 6 and a face at (1000,
        /// 500) gives (3000 - 500, 1000) = (2500, 1000).
        /// </summary>
        private MetadataFaceRegion GetDisplaySpaceRegion(TrackedFace face)
        {
            int rx = face.X, ry = face.Y;
            // With no image loaded the sizes are 0 and the orientation is 1, so the face keeps its
            // raw position.
            int rw = selectedNordetiaImage?.Width ?? 0, rh = selectedNordetiaImage?.Height ?? 0;
            int orientation = selectedNordetiaImage?.ExifOrientation ?? 1;
            int dx, dy;
            switch (orientation)
            {
                // Orientations 5 and 6 are treated as a 90° clockwise turn, 7 and 8 as
                // counter-clockwise, and 3 and 4 as 180°; 1, 2 and any other value fall through to
                // upright.
                case 5: case 6:  // 90° CW
                    dx = rh - ry; dy = rx;
                    break;
                case 7: case 8:  // 90° CCW
                    dx = ry; dy = rw - rx;
                    break;
                case 3: case 4:  // 180°
                    dx = rw - rx; dy = rh - ry;
                    break;
                default:         // upright
                    dx = rx; dy = ry;
                    break;
            }
            return new MetadataFaceRegion { X = dx, Y = dy, Width = face.Width, Height = face.Height };
        }

        /// <summary>
        /// Converts a display-space center (the coordinate stored in SelectedFaceRegion.X/Y)
        /// back to the raw-space center for TrackedFace.X/Y.
        /// This is the inverse of GetDisplaySpaceRegion's mapping.
        /// </summary>
        private void ConvertDisplayCenterToRawCenter(int displayCx, int displayCy, out int rawCx, out int rawCy)
        {
            int rw = selectedNordetiaImage?.Width ?? displayCx * 2;
            int rh = selectedNordetiaImage?.Height ?? displayCy * 2;
            int orientation = selectedNordetiaImage?.ExifOrientation ?? 1;
            switch (orientation)
            {
                // Continuing the example, display (2500, 1000) with raw height 3000 gives raw
                // (1000, 3000 - 2500) = (1000, 500), the original center.
                case 5: case 6:  // 90° CW — inverse of GetDisplaySpaceRegion
                    rawCx = displayCy;
                    rawCy = rh - displayCx;
                    break;
                case 7: case 8:  // 90° CCW — inverse of GetDisplaySpaceRegion
                    rawCx = rw - displayCy;
                    rawCy = displayCx;
                    break;
                case 3: case 4:  // 180° — inverse of GetDisplaySpaceRegion
                    // With 180°, a display center of (1000, 500) on a 4000x3000 image becomes raw
                    // (3000, 2500).
                    rawCx = rw - displayCx;
                    rawCy = rh - displayCy;
                    break;
                default:         // upright
                    rawCx = displayCx;
                    rawCy = displayCy;
                    break;
            }
        }

        private async Task ConfirmManualFace()
        {
            try
            {
                // A set manualFaceEditId means an existing face was opened for editing; otherwise
                // the box is saved as a new face.
                if (manualFaceEditId != null)
                {
                    await ConfirmManualFaceEdit(manualFaceEditId.Value);
                }
                else
                {
                    await ConfirmNewManualFace();
                }
            }
            catch (Exception ex)
            {
                // Errors from either path are logged and shown; DisplayLandingView then runs
                // whether the confirm succeeded, failed or returned early.
                logger.Error(ex, "ConfirmManualFace failed");
                dialogService.ErrorDialog(ex.Message, Resources.Strings.Error_AnErrorOccurred);
            }
            DisplayLandingView();
        }

        private async Task ConfirmManualFaceEdit(long faceId)
        {
            bool hadPersonAssigned = false;
            IEntityChangeTracker entityChangeTracker = null;
            // The database save happens inside this scope; publishing to the data provider and the
            // thumbnail update follow only after the scope has been disposed.
            using (var dbContext = dbContextScopeFactory.Create())
            {
                // Returns without changes if the image or the face has been removed in the
                // meantime.
                var nordetiaImage = nordetiaImageService.Find(selectedNordetiaImage.Id);
                if (nordetiaImage == null)
                    return;

                var dbFace = faceService.Find(faceId);
                if (dbFace == null)
                {
                    logger.Warn("ConfirmManualFaceEdit: Face with Id {0} no longer exists", faceId);
                    return;
                }
                // Recorded before the update, so a face without a person goes on to
                // ReassignSelectedFace after the save.
                hadPersonAssigned = dbFace.PersonId != null;

                // Only the center is converted; width and height are stored as drawn in display
                // space.
                ConvertDisplayCenterToRawCenter(SelectedFaceRegion.X, SelectedFaceRegion.Y, out int rawCx, out int rawCy);
                dbFace.X = rawCx;
                dbFace.Y = rawCy;
                dbFace.Width = SelectedFaceRegion.Width;
                dbFace.Height = SelectedFaceRegion.Height;
                faceService.Update(dbFace);

                entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                entityChangeTracker.AddModifiedFace(dbFace);
                // Marks the regions section dirty so the changed box is later written to file
                // metadata. NordetiaImageId.Value throws if the face has no image.
                entityChangeTracker.AddImageWithDirtyMetadata(dbFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
                // Saved before the scope closes; the tracker publishes the modified face only
                // after this succeeds.
                await dbContext.SaveChangesAsync();
            }

            if (entityChangeTracker != null)
                await entityChangeTracker.PublishChangesToDataProvider();

            // The face thumbnail is regenerated for the changed box, after the new position is
            // saved.
            await thumbnailService.RegenerateFaceThumbnails(new[] { faceId });

            if (!hadPersonAssigned)
            {
                // Run from a pool thread back onto the main thread and not awaited, so
                // ConfirmManualFace goes on to DisplayLandingView without waiting for it.
                Task.Run(() =>
                {
                    InvokeOnMainThread(() => photoViewerFaceGallery.ReassignSelectedFace(faceId));
                });
            }
        }

        private async Task ConfirmNewManualFace()
        {
            using (var dbContext = dbContextScopeFactory.Create())
            {
                // Nothing is saved if the image is no longer in the database.
                var nordetiaImage = nordetiaImageService.Find(selectedNordetiaImage.Id);
                if (nordetiaImage != null)
                {
                    // The new face stores the raw center and references the shown image entity by
                    // id.
                    ConvertDisplayCenterToRawCenter(SelectedFaceRegion.X, SelectedFaceRegion.Y, out int rawCx, out int rawCy);
                    var newFace = new Face
                    {
                        Source = FaceSource.Manual,
                        X = rawCx,
                        Y = rawCy,
                        Width = SelectedFaceRegion.Width,
                        Height = SelectedFaceRegion.Height,
                        CreatedOn = DateTime.Now,
                        NordetiaImageId = selectedNordetiaImage.Id
                    };

                    Thumbnail thumbnail;
                    try
                    {
                        // The thumbnail is cut from the source file before anything is saved, so a
                        // missing file (IOException) ends the method with an alert and no face
                        // row.
                        thumbnail = thumbnailService.GenerateScaledFaceThumbnail(selectedNordetiaImage, selectedImageFile, newFace);
                    }
                    catch (IOException ex)
                    {
                        logger.Warn(ex, "ConfirmNewManualFace: source file not found for image {0}", nordetiaImage.Id);
                        dialogService.AlertDialog(Resources.Strings.PhotoViewer_Image_NoLongerAvailable);
                        return;
                    }

                    // Saved first because the face stores the thumbnail's id.
                    await thumbnailService.SaveThumbnail(thumbnail);
                    newFace.ThumbnailId = thumbnail.Id;

                    faceService.Add(newFace);
                    // Published to the data provider only after the database save succeeds.
                    await dbContext.SaveChangesAsync();

                    var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                    entityChangeTracker.AddNewFace(newFace);
                    await entityChangeTracker.PublishChangesToDataProvider();

                    // Remember the size used for next time
                    var settings = settingsService.GetSettings();
                    // The last drawn size is kept in settings together with the other user
                    // settings.
                    settings.LastManualFaceWidth = SelectedFaceRegion.Width;
                    settings.LastManualFaceHeight = SelectedFaceRegion.Height;
                    await settingsService.UpdateSettings(settings);

                    Task.Run(() =>
                    {
                        // Not awaited, as in the edit path; the gallery reassigns the new face by
                        // its id once it runs on the main thread.
                        InvokeOnMainThread(() => photoViewerFaceGallery.ReassignSelectedFace(newFace.Id));
                    });
                }
            }
        }

        private void Redo()
        {
            CommandManager.Redo();
        }

        private async void Undo()
        {
            await CommandManager.Undo();
        }

        private async Task RegenerateFaceThumbnails()
        {
            // Works only on the Faces tab and only when the shown image has faces.
            if (SelectedTab == 1)
            {
                var facesCount = PhotoDetailsPane.ImageFaces.Count;
                if (facesCount > 0)
                {
                    // Counts the selected faces. With none selected every face thumbnail of the
                    // image is regenerated; otherwise only the first selected face is.
                    var notSelectedFacesCount = PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected).Count();
                    var noneSelected = notSelectedFacesCount == 0;
                    if (noneSelected)
                    {
                        await photoViewerFaceGallery.RegenerateFaceThumbnails();
                    }
                    else
                    {
                        photoViewerFaceGallery.RegenerateFaceThumbnail(PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected).FirstOrDefault().TrackedFace);
                    }
                }
            }
        }

        private async Task ScanForFaces()
        {
            try
            {
                if (selectedNordetiaImage == null)
                {
                    // Logged and ignored; no dialog is shown.
                    logger.Warn("Tried to scan for faces, but there was no selected image?!");
                    return;
                }

                // Stops if the user declines the scan settings prompt.
                if (!ScanSettingsConfirmation.Confirm(dialogService, settingsService))
                {
                    return;
                }

                // The scan mode is the user's default, stored as a number and cast to
                // FaceScanMode.
                var faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;

                logger.Debug("ScanForFaces() Begin. File Id: {0}; Name: '{1}'; ScanMode: {2}",
                    selectedNordetiaImage.Id,
                    selectedNordetiaImage.Name,
                    faceScanMode);

                // Update the nordetia_image.Version to trigger a re-scan
                using (var dbContextScope = dbContextScopeFactory.Create())
                {
                    // Reloads the image inside the writable scope so the tracked entity is the one
                    // updated. This also replaces the viewer's selectedNordetiaImage, which may be null
                    // after a failed load.
                    selectedNordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(selectedImageFile.NordetiaImageId);

                    // When the reload finds nothing, no version is changed, but the scan below is
                    // still queued for the selected file.
                    if (selectedNordetiaImage != null)
                    {
                        // Version + 1
                        selectedNordetiaImage.Version = selectedNordetiaImage.Version + 1;

                        nordetiaImageService.Update(selectedNordetiaImage);
                        await dbContextScope.SaveChangesAsync();
                    }
                }

                // Enqueue file scan
                var fullPathToFile = selectedImageFile.GetAbsoluteFilePath();
                // Queued from a pool thread at high priority with the scan mode from settings,
                // using the file's library id and absolute path.
                await Task.Run(() =>
                    jobQueue.EnqueueFileScan(selectedImageFile.LibraryId, fullPathToFile, true, JobPriority.High, faceScanMode));

                logger.Debug("ScanForFaces() End");
            }
            catch (Exception ex)
            {
                // Any failure, including the reload, the save or the enqueue, ends in an error
                // dialog with the exception message.
                dialogService.ErrorDialog(ex.Message, Resources.Strings.Error_AnErrorOccurred);
            }
        }

        private async Task ForceWriteImageMetadata()
        {
            try
            {
                if (selectedNordetiaImage == null)
                {
                    logger.Warn("Tried to force write metadata, but there was no selected image?!");
                    return;
                }

                logger.Debug("ForceWriteImageMetadata() Begin. File Id: {0}; Name: '{1}'",
                    selectedNordetiaImage.Id,
                    selectedNordetiaImage.Name);

                // Bump the metadata version and mark all metadata sections dirty
                using (var dbContextScope = dbContextScopeFactory.Create())
                {
                    // Reloaded inside the writable scope so the tracked entity is the one changed;
                    // a null result throws on the next line and ends in the error dialog.
                    selectedNordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(selectedImageFile.NordetiaImageId);

                    // Version + 1
                    selectedNordetiaImage.MetadataVersion = selectedNordetiaImage.MetadataVersion + 1;
                    // Every section is marked dirty, together with a metadata version one higher
                    // than before.
                    selectedNordetiaImage.DirtyMetadataSections = MetadataSections.All;

                    nordetiaImageService.Update(selectedNordetiaImage);
                    await dbContextScope.SaveChangesAsync();
                }

                // Enqueue metadata update
                logger.Debug("Enqueuing Dirty Image Update Job");
                // Queued with only this image id, after the save has completed.
                jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(new[] { selectedNordetiaImage.Id }, JobPriority.High));

                logger.Debug("ForceWriteImageMetadata() End");
            }
            catch (Exception ex)
            {
                dialogService.ErrorDialog(ex.Message, Resources.Strings.Error_AnErrorOccurred);
            }
        }

        private async Task RotateImage(RotationDirection rotationDirection)
        {
            try
            {
                if (selectedNordetiaImage == null)
                {
                    logger.Warn("Tried to rotate image, but there was no selected image?!");
                    return;
                }

                // Rotation needs metadata writing enabled; otherwise an alert is shown and nothing
                // changes.
                if (!settingsService.GetSettings().ExportImageMetadata)
                {
                    dialogService.AlertDialog(Resources.Strings.RequiresMetadataWritingEnabledPrompt_Message, Resources.Strings.FeatureUnavailablePrompt_Title);
                    return;
                }

                // The image type is compared by its enum name against the ImageUtils list.
                var unsupportedFilesToRotate = ImageUtils.UNSUPPORTED_FILETYPE_TO_ROTATE.Contains(selectedNordetiaImage.Type.ToString());

                if (unsupportedFilesToRotate)
                {
                    dialogService.AlertDialog(Resources.Strings.UnsupportedFiletypeRotationPrompt_Message, Resources.Strings.FeatureUnavailablePrompt_Title);
                    return;
                }

                // Runs as a command through CommandManager for this one image, then reloads the
                // display without awaiting it.
                await CommandManager.Execute(new RotateImageCommand(new[] { selectedNordetiaImage.Id }, rotationDirection));
                UpdateDisplayedImageAsync();
            }
            catch (Exception ex)
            {
                dialogService.ErrorDialog(ex.Message, Resources.Strings.Error_AnErrorOccurred);
            }
        }

        private void DisplayNextImage()
        {
            if (CommandManager.IsBusy)
                return; // Block navigation while a command is pending

            if (photoViewerFaceGallery != null && photoViewerFaceGallery.PersonChooserVisible)
                return; // Navigation isn't allowed while changing person details

            if (SelectedTab < 0)
                return; // Navigation isn't allowed from the manual face view

            // Wraps after the last image: with 5 images, index 5 goes to 1 and index 4 to 5.
            if (CurrentlyDisplayedImageIndex > imageFiles.Count - 1)
                CurrentlyDisplayedImageIndex = 1;
            else
                CurrentlyDisplayedImageIndex += 1;

            // Not awaited, so the reload runs in the background after the index has changed.
            UpdateDisplayedImageAsync();
        }

        private void DisplayPreviousImage()
        {
            if (CommandManager.IsBusy)
                return; // Block navigation while a command is pending

            if (photoViewerFaceGallery != null && photoViewerFaceGallery.PersonChooserVisible)
                return; // Navigation isn't allowed while changing person details

            if (SelectedTab < 0)
                return; // Navigation isn't allowed from the manual face view

            // Decrements or wraps: with 5 images, index 3 goes to 2 and index 1 to 5.
            if (CurrentlyDisplayedImageIndex > 1)
                CurrentlyDisplayedImageIndex -= 1;
            else
                CurrentlyDisplayedImageIndex = imageFiles.Count; // Loop to the last image if we're on the first image
            
            UpdateDisplayedImageAsync();
        }

        /// <summary>
        /// Rebuilds everything shown for the image at CurrentlyDisplayedImageIndex, which is
        /// 1-based, so imageFiles must be non-empty and the index in 1..Count. The gallery's
        /// deleted-faces flag is pushed first so the face reload below uses it. FilePath and
        /// selectedNordetiaImage are left as they were when the library is not found.
        /// </summary>
        private async Task UpdateDisplayedImageAsync()
        {
            photoViewerFaceGallery.IsDeletedFacesVisible = IsDeletedFacesVisible;

            // Index 1 is position 0; an index outside 1..Count throws here.
            selectedImageFile = imageFiles[CurrentlyDisplayedImageIndex - 1];

            logger.Trace("UpdateDisplayedImageAsync()");
            if (logger.IsTraceEnabled)
            {
                logger.Trace($"CurrentlyDisplayedImageIndex => {CurrentlyDisplayedImageIndex}");
                logger.Trace($"selectedImageFile => {selectedImageFile?.Id}; Name: {selectedImageFile?.Name}; Path: {selectedImageFile?.Path}");
            }

            // A read-only scope is enough for the library lookup and the image load.
            using (dbContextScopeFactory.CreateReadOnly())
            {
                var library = libraryService.GetLibrary(selectedImageFile.LibraryId);
                if (library != null)
                {
                    // The library path joined with the file's path relative to that library.
                    FilePath = Path.Combine(library.Path, selectedImageFile.Path);
                    selectedNordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(selectedImageFile.NordetiaImageId);
                }
            }

            // The pane shows the one image, or is cleared with null when no image is loaded.
            if (PhotoDetailsPane != null)
            {
                if (selectedNordetiaImage != null)
                    PhotoDetailsPane?.UpdateDisplayedImages(new HashSet<NordetiaImage>() { selectedNordetiaImage });
                else
                    PhotoDetailsPane?.UpdateDisplayedImages(null);
            }

            // These computed properties depend on FilePath, selectedNordetiaImage and the details pane,
            // so they are raised only after all three are refreshed.
            await RaisePropertyChanged(nameof(FileName));
            await RaisePropertyChanged(nameof(HeaderFileName));
            await RaisePropertyChanged(nameof(ImageRotation));
            await RaisePropertyChanged(nameof(IsImageFileAccessible));

            // Both tabs are left untouched while the pane reports the file as required but not
            // accessible.
            if (IsImageFileAccessible)
            {
                if (PhotoViewerFaceGallery != null)
                {
                    // The gallery gets the new file before any initialization below, so it loads
                    // that file's faces.
                    PhotoViewerFaceGallery.UpdateImageFile(selectedImageFile);
                    if (SelectedTab == 1)
                    {
                        // Synchronous when a manual face edit is pending so that
                        // TryOpenPendingManualFaceEdit sees the populated Faces collection.
                        if (openManualFaceEditForFaceId != null)
                            await PhotoViewerFaceGallery.Initialize();
                        else
                            InvokeOnMainThread(async () => await PhotoViewerFaceGallery.Initialize());

                        // When Initialize was queued rather than awaited, this check sees the
                        // Faces collection as it stands at this point, before the queued load has
                        // run.
                        if (photoViewerFaceGallery.Faces.Count > 0 &&
                            photoViewerFaceGallery.Faces[0].Thumbnail != null)
                        {
                            // Restore per-image face selection recorded on the photo card
                            if (selectedFaceIds != null && selectedFaceIds.ContainsKey(selectedNordetiaImage.Id))
                            {
                                // The face id recorded for this image is looked up in the shared
                                // data provider; an id not found there yields a null face.
                                long faceId = selectedFaceIds.FirstOrDefault(f => f.Key == selectedNordetiaImage.Id).Value;
                                TrackedFace trackedFace = NordetiaDataProvider.Faces.FirstOrDefault(f => f.Key == faceId).Value;
                                photoViewerFaceGallery.ReplaceSelectedFace(trackedFace);
                            }
                            else
                            {
                                // Without a recorded face, the first face of the gallery is
                                // selected.
                                photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)PhotoViewerFaceGallery.Faces[0]);
                            }
                            // Runs after the default selection, so a pending face replaces it.
                            TryOpenPendingManualFaceEdit();
                        }
                        else if (openManualFaceEditForFaceId != null)
                        {
                            // A pending edit is still opened when the image has no faces with
                            // thumbnails.
                            TryOpenPendingManualFaceEdit();
                        }
                    }
                }

                if (PhotoViewerInfoTab != null)
                {
                    // The info tab always gets the new image but is initialized only while it is
                    // the active tab.
                    PhotoViewerInfoTab.UpdateParameter(selectedNordetiaImage);
                    if (SelectedTab == 2)
                    {
                        await PhotoViewerInfoTab.Initialize();
                    }
                }
            }
        }

        public void DisplaySelectedInPhotoViewer()
        {
        
        }

        public void DisplayPersonChooser()
        {
            // Refreshes the popular people list first, then reassigns each face selected in the
            // details pane.
            popularPeopleService.UpdatePopularPeopleList();
            foreach (var face in PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected))
            {
                photoViewerFaceGallery.ReassignSelectedFace(face.TrackedFace.Id);
            }
        }

		/// <summary>
		/// Called by child face items after committing a metadata change to the database.
		/// Delegates to PhotoDetailsPane which updates the root-level metadata summary panel.
		/// </summary>
		public void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections)
		{
			PhotoDetailsPane.NotifyMetadataChanged(image, sections);
		}

        private void SelectPreviousFace()
        {
            // Moves the selection back with wrap-around. The details pane's face count is used as
            // the length of the gallery's Faces list, so both must list the same faces.
            if (this.SelectedTab == 1) // Faces Tab
            {
                var facesCount = PhotoDetailsPane.ImageFaces.Count;
                if (facesCount > 0)
                {
                    var facesCollection = PhotoViewerFaceGallery.Faces;
                    var notSelectedFacesCount = PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected).Count();
                    var noneSelected = notSelectedFacesCount == 0;
                    if (noneSelected)
                    {
                        // With no face selected, the last face is chosen.
                        photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[facesCount - 1]);
                    }
                    else
                    {
                        // Finds the first selected item; at position 0 it wraps to the last face,
                        // otherwise it steps back one. With 3 faces, 0 goes to 2 and 2 goes to 1.
                        int index = 0;
                        foreach (var item in facesCollection)
                        {
                            if (item.Selected)
                            {
                                if (index == 0) 
                                {
                                    photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[facesCount - 1]);
                                    break;
                                }
                                photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[index - 1]);
                                break;
                            }
                            index++;
                        }
                    }
                }
            }
        }

        private void SelectNextFace()
        {
            // Mirror of SelectPreviousFace: with none selected the first face is chosen, and the
            // last position wraps to 0. With 3 faces, 2 goes to 0 and 0 goes to 1.
            if (this.SelectedTab == 1) // Faces Tab
            {
                var facesCount = PhotoDetailsPane.ImageFaces.Count;
                if (facesCount > 0)
                {
                    var facesCollection = PhotoViewerFaceGallery.Faces;
                    var notSelectedFacesCount = PhotoDetailsPane.ImageFaces.Where(f => f.IsSelected).Count();
                    var noneSelected = notSelectedFacesCount == 0;
                    if (noneSelected)
                    {
                        photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[0]);
                    }
                    else
                    {
                        int index = 0;
                        foreach (var item in facesCollection)
                        {
                            if (item.Selected)
                            {
                                if (index == facesCount - 1)
                                {
                                    photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[0]);
                                    break;
                                }
                                photoViewerFaceGallery.ReplaceSelectedFace((PhotoViewerFaceItemViewModel)facesCollection[index + 1]);
                                break;
                            }
                            index++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the saved window position and size from settings.
        /// </summary>
        private void LoadWindowPosition()
        {
            try
            {
                // Position and size are applied only in pairs: a saved left without a top leaves
                // both at their current values.
                var settings = settingsService.GetSettings();

                // Apply last-used position if available
                if (settings.PhotoViewerWindowLeft.HasValue && settings.PhotoViewerWindowTop.HasValue)
                {
                    WindowLeft = settings.PhotoViewerWindowLeft.Value;
                    WindowTop = settings.PhotoViewerWindowTop.Value;
                }

                if (settings.PhotoViewerWindowWidth.HasValue && settings.PhotoViewerWindowHeight.HasValue)
                {
                    WindowWidth = settings.PhotoViewerWindowWidth.Value;
                    WindowHeight = settings.PhotoViewerWindowHeight.Value;
                }

                logger.Debug($"Loaded PhotoViewer window position: Left={WindowLeft}, Top={WindowTop}, Width={WindowWidth}, Height={WindowHeight}");
            }
            catch (Exception ex)
            {
                // A failure keeps the defaults and is only logged.
                logger.Warn(ex, "Failed to load PhotoViewer window position from settings");
            }
        }

        /// <summary>
        /// Saves the current window position and size to settings.
        /// </summary>
        public async Task SaveWindowPosition()
        {
            try
            {
                // All four values are written on each save, overwriting any earlier values.
                var settings = settingsService.GetSettings();
                settings.PhotoViewerWindowLeft = WindowLeft;
                settings.PhotoViewerWindowTop = WindowTop;
                settings.PhotoViewerWindowWidth = WindowWidth;
                settings.PhotoViewerWindowHeight = WindowHeight;
                await settingsService.UpdateSettings(settings);

                logger.Debug($"Saved PhotoViewer window position: Left={WindowLeft}, Top={WindowTop}, Width={WindowWidth}, Height={WindowHeight}");
            }
            catch (Exception ex)
            {
                // A failure is logged and not shown to the user.
                logger.Error(ex, "Failed to save PhotoViewer window position to settings");
            }
        }
    }
}
