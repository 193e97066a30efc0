/*
 * Hosts a batch-tagging window for a list of image files and hands the metadata editing to a child
 * info-tab view model running in batch mode. Prepare stores the files, and Initialize then relies
 * on them to build the child from each file's NordetiaImage. Initialize also subscribes to the
 * application manager's command-processing status, and ViewDisappearing removes that subscription.
 * The remaining commands pass close, about, undo and redo on to the navigation service and the
 * command manager.
 */
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using Nordetia.Core.Services;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;
using Nordetia.ViewModels.PhotoViewer;

namespace Nordetia.ViewModels
{
    public class BatchTagViewModel : NordetiaViewModel<BatchTagViewModelParams>, IPhotoViewerInfoTabParent
    {
        private readonly IMvxViewModelLoader viewModelLoader;
        private readonly IApplicationManagerService applicationManagerService;
        /// <summary>
        /// Guards Initialize so that the child tab and the event subscription are created only
        /// once, even if Initialize runs again.
        /// </summary>
        private bool _initialized = false;

        private PhotoViewerInfoTabViewModel _photoViewerInfoTab;
        public PhotoViewerInfoTabViewModel PhotoViewerInfoTab { get => _photoViewerInfoTab; private set => SetProperty(ref _photoViewerInfoTab, value, nameof(PhotoViewerInfoTab)); }

        private MvxCommand _windowClosedCommand;
        public MvxCommand WindowClosedCommand => _windowClosedCommand ?? (_windowClosedCommand = new MvxCommand(OnClose));
        private MvxCommand _closeCommand;
        public MvxCommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(OnCloseCommand));

        private IMvxCommand _showAboutDialogCommand;
        public IMvxCommand ShowAboutDialogCommand => _showAboutDialogCommand ?? (_showAboutDialogCommand = new MvxCommand(ShowAboutDialog));
        private IMvxCommand _undoCommand;
        public IMvxCommand UndoCommand => _undoCommand ?? (_undoCommand = new MvxCommand(OnUndo));
        private IMvxCommand _redoCommand;
        public IMvxCommand RedoCommand => _redoCommand ?? (_redoCommand = new MvxCommand(OnRedo));

        private IList<ImageFile> _imageFiles;
        /// <summary>
        /// Returns a new list copy on each read, so callers cannot change the stored collection
        /// through it; it is null until Prepare supplies files.
        /// </summary>
        public IList<ImageFile> ImageFiles => _imageFiles?.ToList();
        public int ImagesCount => _imageFiles.Count;

        private bool _isCommandBeingProcessed = false;
        /// <summary>
        /// Lets a view bind to whether the application manager reports a command in progress.
        /// </summary>
        public bool IsCommandBeingProcessed { get => _isCommandBeingProcessed; private set => SetProperty(ref _isCommandBeingProcessed, value, nameof(IsCommandBeingProcessed)); }

        public BatchTagViewModel(IMvxViewModelLoader viewModelLoader, IApplicationManagerService applicationManagerService)
        {
            this.viewModelLoader = viewModelLoader;
            this.applicationManagerService = applicationManagerService;
        }

        public override Task Initialize()
        {
            if (_initialized)
                return Task.FromResult(0);

            _initialized = true;

            // The child tab works on the NordetiaImage of each file, in the same order as the
            // files.
            var imageList = ImageFiles.Select(x => x.NordetiaImage).ToList();
            var photoViewerInfoTabViewModelParams = new PhotoViewerInfoTabViewModelParams(this, false, false, imageList);

            // The loader creates the tab with these params instead of navigating to it, so the tab
            // lives inside this window; the as cast yields null if another type comes back.
            _photoViewerInfoTab = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerInfoTabViewModel)), photoViewerInfoTabViewModelParams, null, null) as PhotoViewerInfoTabViewModel;
            _photoViewerInfoTab.BatchTaggingMode = true;

            // Links the tab back to this view model, which implements IPhotoViewerInfoTabParent.
            _photoViewerInfoTab.Parent = this;

            // ViewDisappearing removes this handler; the _initialized guard keeps it from being
            // added twice.
            applicationManagerService.CommandProcessingStatus += ApplicationManagerService_CommandProcessingStatus;

            return base.Initialize();
        }

        private void ApplicationManagerService_CommandProcessingStatus(object sender, CommandProcessingStatus e)
        {
            // Only Started sets the flag, and any other status clears it.
            IsCommandBeingProcessed = e == CommandProcessingStatus.Started;
        }

        public override void Prepare(BatchTagViewModelParams parameters)
        {
            _imageFiles = parameters.ImageFiles;

            // Tells bindings that the list has been replaced.
            RaisePropertyChanged(nameof(ImageFiles));
        }

        public void OnClose()
        {
            // Runs when the window closes, so pending edits in the tab are saved.
            PhotoViewerInfoTab?.SaveAllMetadata();
        }

        public override void ViewDisappearing()
        {
            PhotoViewerInfoTab?.ViewDisappearing();
            // Undoes the subscription made in Initialize.
            applicationManagerService.CommandProcessingStatus -= ApplicationManagerService_CommandProcessingStatus;
        }

        private async void OnCloseCommand()
        {
            await NavigationService.Close(this);
        }

        private void ShowAboutDialog()
        {
            NavigationService.Navigate<AboutViewModel>();
        }

        private async void OnUndo()
        {
            await CommandManager.Undo();
        }

        private void OnRedo()
        {
            this.CommandManager.Redo();
        }

        /// <summary>
        /// Required by IPhotoViewerInfoTabParent, but this view model ignores metadata change
        /// notifications.
        /// </summary>
        public void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections)
        {
        }
    }
}
