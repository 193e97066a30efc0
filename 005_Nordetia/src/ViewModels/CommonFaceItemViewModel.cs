namespace Nordetia.ViewModels
{
    using Nordetia.Repository.Models;
    using MvvmCross.Commands;
    using System.Threading.Tasks;

    /// <summary>
    /// Base face item view model for "Faces" view
    /// </summary>
    public abstract class CommonFaceItemViewModel : CommonGalleryItemViewModel
    {
        /// <summary>
        /// Null when the item was built from a ready thumbnail; it is only read in Initialize,
        /// behind the id check.
        /// </summary>
        private readonly ICommonFaceItemParentViewModel parent;

        /// <summary>
        /// Set only by the id constructor; when it holds a value, Initialize must be awaited before
        /// Thumbnail is filled.
        /// </summary>
        internal long? thumbnailId;

        private Thumbnail thumbnail;

        private MvxCommand deleteFacesCommand;

        private MvxCommand restoreFacesCommand;

        private MvxCommand commitCommand;

        private MvxCommand regenerateFaceThumbnailCommand;

        private MvxCommand exportFaceThumbnailsCommand;

        private MvxCommand tagForFaceRecognitionCommand;

        private MvxCommand untagForFaceRecognitionCommand;

        private MvxCommand saveForLaterCommand;

        /// <summary>
        /// Gets thumbnail.
        /// </summary>
        public Thumbnail Thumbnail
        {
            get => this.thumbnail;
            // Goes through SetProperty so bindings refresh when the thumbnail arrives after
            // Initialize.
            set => this.SetProperty(ref this.thumbnail, value);
        }

        /// <summary>
        /// Gets command that deletes faces.
        /// </summary>
        public MvxCommand DeleteFacesCommand => this.deleteFacesCommand ?? (this.deleteFacesCommand = new MvxCommand(async () => await this.DeleteFacesAction()));

        /// <summary>
        /// Gets command that restores faces.
        /// </summary>
        public MvxCommand RestoreFacesCommand => this.restoreFacesCommand ?? (this.restoreFacesCommand = new MvxCommand(this.RestoreFacesAction));

        /// <summary>
        /// Gets command that commits changes to face item.
        /// </summary>
        public MvxCommand CommitCommand => this.commitCommand ?? (this.commitCommand = new MvxCommand(async () => await this.Commit()));

        /// <summary>
        /// Gets command that regenerates face thumbnail.
        /// </summary>
        public MvxCommand RegenerateFaceThumbnailCommand => this.regenerateFaceThumbnailCommand ?? (this.regenerateFaceThumbnailCommand = new MvxCommand(async () => await this.RegenerateFaceThumbnailsAction()));

        /// <summary>
        /// Gets command that exports face thumbnail(s).
        /// </summary>
        public MvxCommand ExportFaceThumbnailsCommand => this.exportFaceThumbnailsCommand ?? (this.exportFaceThumbnailsCommand = new MvxCommand(async () => await this.ExportFaceThumbnailsAction()));

        /// <summary>
        /// Gets command that tags face(s) for face recognition.
        /// </summary>
        public MvxCommand TagForFaceRecognitionCommand => this.tagForFaceRecognitionCommand ?? (this.tagForFaceRecognitionCommand = new MvxCommand(async () => await this.TagForFaceRecognitionAction()));

        /// <summary>
        /// Gets command that untags face(s) for face recognition.
        /// </summary>
        public MvxCommand UntagForFaceRecognitionCommand => this.untagForFaceRecognitionCommand ?? (this.untagForFaceRecognitionCommand = new MvxCommand(async () => await this.UntagForFaceRecognitionAction()));

        /// <summary>
        /// Gets command that saves item for later redaction.
        /// </summary>
        public MvxCommand SaveForLaterCommand => this.saveForLaterCommand ?? (this.saveForLaterCommand = new MvxCommand(this.SaveForLaterAction));

        /// <summary>
        /// Initializes a new instance of the <see cref= "CommonFaceItemViewModel" /> class.
        /// </summary>
        /// <param name="thumbnail">Thumbnail.</param>
        public CommonFaceItemViewModel(Thumbnail thumbnail)
        {
            // Assigned through the property so any change notification fires the same way as a
            // later load.
            this.Thumbnail = thumbnail;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref= "CommonFaceItemViewModel" /> class.
        /// </summary>
        /// <param name="thumbnailId">Thumbnail id.</param>
        /// <param name="parent">Parent.</param>
        public CommonFaceItemViewModel(long? thumbnailId, ICommonFaceItemParentViewModel parent)
        {
            this.thumbnailId = thumbnailId;
            this.parent = parent;
        }

        /// <summary>
        /// Action that is triggered on delete faces.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task DeleteFacesAction() => Task.CompletedTask;

        /// <summary>
        /// Action that is triggered on restore faces.
        /// </summary>
        protected virtual void RestoreFacesAction()
        {
        }

        /// <summary>
        /// Action that is triggered save for later.
        /// </summary>
        protected virtual void SaveForLaterAction()
        {
        }

        /// <summary>
        /// Action that is triggered on regenerate face thumbnails.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task RegenerateFaceThumbnailsAction() => Task.CompletedTask;

        /// <summary>
        /// Action that is triggered on export face thumbnails.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task ExportFaceThumbnailsAction() => Task.CompletedTask;

        /// <summary>
        /// Action that is triggered on tag for face recognition.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task TagForFaceRecognitionAction() => Task.CompletedTask;

        /// <summary>
        /// Action that is triggered on untag for face recognition.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task UntagForFaceRecognitionAction() => Task.CompletedTask;

        /// <summary>
        /// Commit changes to face.
        /// </summary>
        /// <returns>Task to be awaited.</returns>
        protected virtual Task Commit() => Task.CompletedTask;

        /// <summary>
        /// Initialization async task.
        /// </summary>
        /// <returns>Async task to be awaited.</returns>
        public virtual async Task Initialize()
        {
            // Only items built with the id constructor load here; an item built from a ready
            // thumbnail has no id and keeps the thumbnail it was given. A null id leaves the
            // thumbnail unset.
            if (this.thumbnailId.HasValue)
            {
                // The parent is only set by the id constructor, so an item with an id always has a
                // parent to ask.
                var temp = await this.parent.GetThumbnailAsync(this.thumbnailId.Value);
                // The thumbnail is fetched off the UI thread but assigned on the main thread,
                // because setting it raises a property change that WPF bindings must see on the
                // dispatcher thread.
                this.InvokeOnMainThread(() =>
                {
                    this.Thumbnail = temp;
                });
            }
        }
    }
}
