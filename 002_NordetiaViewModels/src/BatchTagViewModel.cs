/*
 * View model for tagging many image files at once. Prepare stores the batch, and Initialize builds
 * a PhotoViewerInfoTabViewModel in batch-tagging mode over the batch's images, then links it back
 * here as its parent. Closing the window saves the tab's metadata. While open it mirrors the
 * application manager's command processing status into IsCommandBeingProcessed, subscribing in
 * Initialize and unsubscribing in ViewDisappearing. Undo and redo go to the inherited
 * CommandManager, and LoadAllNordetiaImagesAsync fulfils IPhotoViewerInfoTabParent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Commands;
using Nordetia.Core.Services;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;

namespace Nordetia.ViewModels
{
    public class BatchTagViewModel : NordetiaViewModel<BatchTagViewModelParams>, IPhotoViewerInfoTabParent
    {
        private IMvxViewModelLoader viewModelLoader;
        private IApplicationManagerService applicationManagerService;

        private PhotoViewerInfoTabViewModel photoViewerInfoTab;
        public PhotoViewerInfoTabViewModel PhotoViewerInfoTab { get => photoViewerInfoTab; private set => SetProperty(ref photoViewerInfoTab, value); }

        private MvxCommand windowClosedCommand;
        public MvxCommand WindowClosedCommand => windowClosedCommand ?? (windowClosedCommand = new MvxCommand(() => OnClose()));

        private MvxCommand closeCommand;
        public MvxCommand CloseCommand => closeCommand ?? (closeCommand = new MvxCommand(async () => await NavigationService.Close(this)));


        private IMvxCommand showAboutDialogCommand;
        public IMvxCommand ShowAboutDialogCommand => showAboutDialogCommand ?? (showAboutDialogCommand = new MvxCommand(() => NavigationService.Navigate<AboutViewModel>()));
        
        private IMvxCommand undoCommand;
        public IMvxCommand UndoCommand => undoCommand ?? (undoCommand = new MvxCommand(() => Undo()));

        private IMvxCommand redoCommand;
        public IMvxCommand RedoCommand => redoCommand ?? (redoCommand = new MvxCommand(() => Redo()));

        /// <summary>
        /// Guards Initialize so the info tab is built and the status event subscribed only once per
        /// instance, even if Initialize is called again.
        /// </summary>
        private bool initialized = false;
        
        private IList<ImageFile> imageFiles;
        /// <summary>
        /// Returns a fresh copy on every get, so callers can't change the stored batch through it;
        /// null before Prepare.
        /// </summary>
        public IList<ImageFile> ImageFiles => imageFiles?.ToList();

        /// <summary>
        /// Reads the stored list directly, so it throws if read before Prepare. With three files,
        /// one lacking a NordetiaImage, this gives 3 while LoadAllNordetiaImagesAsync returns 2
        /// images.
        /// </summary>
        public int ImagesCount => imageFiles.Count;

        private bool isCommandBeingProcessed;
        public bool IsCommandBeingProcessed 
        { 
            get => isCommandBeingProcessed; 
            private set => SetProperty(ref isCommandBeingProcessed, value); 
        }
        
        
        public BatchTagViewModel(IMvxViewModelLoader viewModelLoader, IApplicationManagerService applicationManagerService)
        {
            this.viewModelLoader = viewModelLoader;
            this.applicationManagerService = applicationManagerService;
        }


        /// <summary>
        /// Relies on Prepare having run first, as MvvmCross orders them, with non-null ImageFiles;
        /// otherwise the Select below throws.
        /// </summary>
        public override Task Initialize()
        {
            if (initialized)
            {
                return Task.FromResult(0);
            }
            initialized = true;

            // Images whose NordetiaImage is null are passed through here as nulls, unlike in
            // LoadAllNordetiaImagesAsync.
            var images = ImageFiles.Select(f => f.NordetiaImage).ToList();

            var infoParams = new PhotoViewerInfoTabViewModelParams(this, false, false, images);
            // Loaded through the loader with infoParams so the tab's own Prepare receives the
            // parent, flags and image list.
            photoViewerInfoTab = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoViewerInfoTabViewModel)), infoParams, null, null) as PhotoViewerInfoTabViewModel;
            photoViewerInfoTab.BatchTaggingMode = true;

            photoViewerInfoTab.Parent = this;
            applicationManagerService.CommandProcessingStatus += ApplicationManagerService_CommandProcessingStatus;
            return base.Initialize();
        }

        private void ApplicationManagerService_CommandProcessingStatus(object sender, CommandProcessingStatus e)
        {
             // Only Started sets the flag; any other status value clears it.
             this.IsCommandBeingProcessed = e == CommandProcessingStatus.Started; 
        }



        public override void Prepare(BatchTagViewModelParams parameters)
        {
            // Keeps the caller's list reference; ImagesCount is raised because it is derived from
            // this field.
            imageFiles = parameters.ImageFiles;
            RaisePropertyChanged(nameof(ImagesCount));
        }
       

        public void OnClose()
        {
            // Does nothing if Initialize never built the tab.
            photoViewerInfoTab?.SaveAllMetadata();
        }

        public override void ViewDisappearing()
        {
            PhotoViewerInfoTab?.ViewDisappearing();
            // Detaching stops the singleton application manager from holding this view model
            // through the handler and calling it after the view is gone.
            applicationManagerService.CommandProcessingStatus -= ApplicationManagerService_CommandProcessingStatus;
        }


        private void Redo()
        {
            CommandManager.Redo();
        }

        private async void Undo()
        {
            await CommandManager.Undo();
        }

        public Task<List<NordetiaImage>> LoadAllNordetiaImagesAsync()
        {
            // Images without a NordetiaImage are dropped; a batch that was never prepared gives an
            // empty list, not null.
            var result = imageFiles?.Select(f => f.NordetiaImage).Where(t => t != null)?.ToList();
            if (result == null)
            {
                result = new List<NordetiaImage>();
            }
            // Completes synchronously; the task is already finished when returned.
            return Task.FromResult(result);
        }

        public void NotifyMetadataChanged(NordetiaImage image, Repository.Enums.MetadataSections sections)
        {
            
        }
    }
}
