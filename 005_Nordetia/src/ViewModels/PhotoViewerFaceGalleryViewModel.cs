/*
 * Shows the faces found on one image as a bindable list of item view models, and lets the user
 * select, assign, delete, restore and re-thumbnail those faces. Prepare or UpdateImageFile stores
 * the image, and Initialize then looks it up and builds a filtered, sorted EntityCollectionView
 * over NordetiaDataProvider.Faces. Each change to that view rebuilds Faces through
 * RegenerateFaceViewModelList. Face edits go through CommandManager commands, and most of them
 * clear the selected face on the parent PhotoViewerViewModel when they succeed. A lazily created
 * PersonChooserViewModel pane reports the user's choice back through four event handlers, which
 * are attached once and detached in ViewDisappearing.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class PhotoViewerFaceGalleryViewModel : NordetiaViewModel<ImageFile>
    {
        #region Dependencies
        
        private readonly IMvxViewModelLoader _viewModelLoader;
        private readonly IDialogService _dialogService;
        private readonly IThumbnailService _thumbnailService;
        private readonly INordetiaImageService _nordetiaImageService;
        private readonly IPeopleService _peopleService;
        private readonly IPopularPeopleService _popularPeopleService;
        
        #endregion
        
        #region Fields
        
        /// <summary>
        /// The level check before logging avoids building the debug messages when debug output is
        /// off.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True from the start of Initialize until ViewDisappearing or UpdateImageFile resets it.
        /// It also stays true if Initialize closed the view because the image was missing.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// Null until Initialize builds it and again after ReleaseAssociatedFacesCollectionView.
        /// RegenerateFaceViewModelList and RegenerateFaceThumbnails do nothing while it is null.
        /// </summary>
        private EntityCollectionView<TrackedFace> _associatedFacesCollectionView;
        /// <summary>
        /// Incremented by each rebuild of Faces. A rebuild that resumes after an await and finds a
        /// higher number knows a newer rebuild has replaced it.
        /// </summary>
        private int _regenerationVersion = 0;
        
        private PhotoViewerViewModel _parentViewModel;
        private PersonChooserViewModel _personChooserPane;
        private PhotoViewerFaceItemViewModel _selectedFaceItemViewModel;

        /// <summary>
        /// Readonly, so views bound to Faces keep the same instance. The contents are cleared and
        /// refilled instead.
        /// </summary>
        private readonly MvxObservableCollection<CommonFaceItemViewModel> _faces = new MvxObservableCollection<CommonFaceItemViewModel>();
        
        /// <summary>
        /// The ImageFile to view Faces for.
        /// </summary>
        private ImageFile _imageFile;

        private bool _personChooserVisible = false;
        
        #endregion
        
        #region Properties

        /// <summary>
        /// The parent PhotoViewerViewModel. Several methods below depend on it.
        /// </summary>
        
        public PhotoViewerViewModel ParentViewModel
        {
            get => _parentViewModel;
            // A plain setter with no change notification, so bindings do not see a new parent.
            set => _parentViewModel = value;
        }
        public PersonChooserViewModel PersonChooserPane
        {
            get => _personChooserPane;
            private set => SetProperty(ref _personChooserPane, value);
        }
        
        public MvxObservableCollection<CommonFaceItemViewModel> Faces => _faces;
        
        /// <summary>
        /// Indicates whether the Person Chooser pane is being displayed.
        /// </summary>
        public bool PersonChooserVisible
        {
            get => _personChooserVisible;
            private set => SetProperty(ref _personChooserVisible, value);
        }
        /// <summary>
        /// Each command is created on first access and then reused. The MvxCommand wraps an async
        /// lambda, so Execute returns before the work finishes.
        /// </summary>
        public MvxCommand DeleteFacesCommand =>
            _deleteFacesCommand ?? (_deleteFacesCommand = new MvxCommand(async () => await DeleteFaces()));
        private MvxCommand _deleteFacesCommand;
        
        public MvxCommand DeleteUnidentifiedFacesCommand =>
            _deleteUnidentifiedFacesCommand ?? (_deleteUnidentifiedFacesCommand = new MvxCommand(async () => await DeleteUnidentifiedFaces()));
        private MvxCommand _deleteUnidentifiedFacesCommand;
        
        public MvxCommand RegenerateFaceThumbnailsCommand =>
            _regenerateFaceThumbnailsCommand ?? (_regenerateFaceThumbnailsCommand = new MvxCommand(async () => await RegenerateFaceThumbnails()));
        private MvxCommand _regenerateFaceThumbnailsCommand;
        
        /// <summary>
        /// Static, so this flag is shared by every instance of the view model. It takes effect only
        /// on the next Initialize, which picks the filter.
        /// </summary>
        private static bool _isDeletedFacesVisible = false;
        public bool IsDeletedFacesVisible
        {
            get => _isDeletedFacesVisible;
            set => SetProperty(ref _isDeletedFacesVisible, value);
        }

        #endregion
        
        #region Constructors

        public PhotoViewerFaceGalleryViewModel(IMvxViewModelLoader mvxViewModelLoader, IDialogService dialogService, IThumbnailService thumbnailService,
            INordetiaImageService nordetiaImageService, IPeopleService peopleService, IPopularPeopleService popularPeopleService)
        {
            _viewModelLoader = mvxViewModelLoader;
            _dialogService = dialogService;
            _thumbnailService = thumbnailService;
            _nordetiaImageService = nordetiaImageService;
            _peopleService = peopleService;
            _popularPeopleService = popularPeopleService;
        }
        
        #endregion
        
        #region ViewModelBase Methods
        
        /// <summary>
        /// Requires _imageFile to be set by Prepare or UpdateImageFile first, because the lookup
        /// reads its NordetiaImageId.
        /// </summary>
        public override async Task Initialize()
        {
            // The flag stops a second Initialize from building another view while one is in place.
            // UpdateImageFile and ViewDisappearing clear it, so the next Initialize builds the
            // view again.
            if (!_isInitializing)
            {
                _isInitializing = true;
                
                NordetiaImage image = null;
                // The read-only scope covers only the lookup of the image. The collection view
                // built below reads from NordetiaDataProvider.Faces, not from this scope.
                using (var scope = DbContextScopeFactory.CreateReadOnly())
                {
                    image = _nordetiaImageService.Find(_imageFile.NordetiaImageId);
                }

                if (image == null)
                {
                    _dialogService.AlertDialog(Strings.PhotoViewer_Image_NoLongerAvailable);
                    await NavigationService.Close(this);
                }
                else
                {
                    // With the flag on, deleted faces of the image are included; otherwise only
                    // faces with Deleted false are kept.
                    if (IsDeletedFacesVisible)
                    {
                        _associatedFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, x => x.NordetiaImageId == image.Id);
                    }
                    else
                    {
                        _associatedFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, x => x.NordetiaImageId == image.Id && !x.Deleted);
                    }
                    
                    // Four sort keys are added: Deleted ascending, so faces with Deleted false
                    // come before deleted ones when both are shown, then Updated descending, then
                    // ManualScore and Score ascending.
                    _associatedFacesCollectionView.SortDescriptions.Add(new SortDescription("Deleted", ListSortDirection.Ascending));
                    _associatedFacesCollectionView.SortDescriptions.Add(new SortDescription("Updated", ListSortDirection.Descending));
                    _associatedFacesCollectionView.SortDescriptions.Add(new SortDescription("ManualScore", ListSortDirection.Ascending));
                    _associatedFacesCollectionView.SortDescriptions.Add(new SortDescription("Score", ListSortDirection.Ascending));
                    // The handler is attached before the first rebuild, so any later change to the
                    // view rebuilds Faces again.
                    _associatedFacesCollectionView.CollectionChanged += AssociatedFacesCollectionView_CollectionChanged;
                    RegenerateFaceViewModelList();
                }
            }
        }

        public override void Prepare(ImageFile parameter)
        {
            _imageFile = parameter;
        }
        
        /// <summary>
        /// Every change event triggers a full rebuild rather than an incremental edit of Faces.
        /// </summary>
        private void AssociatedFacesCollectionView_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("AssociatedFacesCollectionView_CollectionChanged");
                _logger.Debug("Action: {Action}\r\tNewItems: {NewItemCount}, NewStartingIndex: {NewStartingIndex}\r\tOldItems: {OldItemCount}, OldStartingIndex: {OldStartingIndex}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                _logger.Debug("Faces.Count: {FacesCount}", Faces.Count);
            }

            RegenerateFaceViewModelList();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it, and several runs can overlap. The
        /// version number sorts them out: run 1 takes version 1, clears Faces and awaits a
        /// thumbnail. A change starts run 2, which takes version 2 and clears Faces. When run 1
        /// resumes it sees 1 != 2 and returns, so only run 2 fills the list.
        /// </summary>
        async private void RegenerateFaceViewModelList()
        {
            if (_associatedFacesCollectionView != null)
            {
                int version = ++_regenerationVersion;
                Faces.Clear();

                // The read-only scope stays open across every await in the loop, so the thumbnail
                // and person lookups share it.
                using (var scope = DbContextScopeFactory.CreateReadOnly())
                {
                    foreach (var face in _associatedFacesCollectionView)
                    {
                        Thumbnail thumbnail = null;
                        if (face.ThumbnailId.HasValue)
                        {
                            thumbnail = await _thumbnailService.FindAsync(face.ThumbnailId.Value);
                        }

                        TrackedPerson person = null;
                        if (face.PersonId.HasValue)
                        {
                            Person personEntity = await _peopleService.FindAsync(face.PersonId.Value);
                            if (personEntity == null)
                            {
                                // A face whose PersonId points to a person the service cannot find
                                // is left out of the list entirely.
                                continue;
                            }
                            person = _peopleService.CreateTrackedPersonEntity(personEntity);
                        }

                        // A newer rebuild has started, so this one stops adding items.
                        if (version != _regenerationVersion)
                        {
                            return;
                        }

                        var faceItemViewModel = new PhotoViewerFaceItemViewModel(face, thumbnail, person, this);
                        Faces.Add(faceItemViewModel);
                    }
                }

                // The add-face item is appended last, and only when a parent exists to show the
                // top navigation and no newer rebuild has started.
                if (ParentViewModel != null && version == _regenerationVersion)
                {
                    Faces.Add(new CommonAddFaceItemViewModel(new MvxCommand(() => ParentViewModel.ShowDetachedTopNav())));
                }
            }
        }

        /// <summary>
        /// Each subscription made in ReassignSelectedFace is undone here before the pane is
        /// dropped. The next ReassignSelectedFace creates and subscribes a fresh pane.
        /// </summary>
        public override void ViewDisappearing()
        {
            // Dispose the Person Chooser pane
            if (PersonChooserPane != null)
            {
                PersonChooserPane.Cancelled -= PersonChooserPane_OnCancelled;
                PersonChooserPane.AssignRequested -= PersonChooserPane_OnAssignRequested;
                PersonChooserPane.CreateNewPersonRequested -= PersonChooserPane_OnCreateNewPersonRequested;
                PersonChooserPane.DeleteRequested -= PersonChooserPane_OnDeleteRequested;
                PersonChooserPane = null;
            }
            
            // Release EntityCollectionView
            ReleaseAssociatedFacesCollectionView();
            
            // Clear local collections.
            _faces.Clear();
            // Resetting the flag lets the next ViewAppearing rebuild the collection view from
            // scratch.
            _isInitializing = false;
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            if (!_isInitializing)
            {
                // The task is discarded, so errors thrown by Initialize are not observed here.
                _ = Initialize();
            }
        }

        private void ReleaseAssociatedFacesCollectionView()
        {
            if (_associatedFacesCollectionView != null)
            {
                // The handler is detached before Dispose, so disposing cannot trigger another
                // rebuild. Setting the field to null makes later rebuilds do nothing.
                _associatedFacesCollectionView.CollectionChanged -= AssociatedFacesCollectionView_CollectionChanged;
                _associatedFacesCollectionView.Dispose();
                _associatedFacesCollectionView = null;
            }
        }
        #endregion
        
        #region PersonChooserPane Event Handlers

        /// <summary>
        /// Uses only the typed PersonName. Nothing happens if no face is selected or the name is
        /// empty.
        /// </summary>
        private async Task PersonChooserPane_OnCreateNewPersonRequested(object sender, EventArgs e)
        {
            if (_selectedFaceItemViewModel != null && !string.IsNullOrEmpty(PersonChooserPane.PersonName))
            {
                var command = new AssociateFacesToPersonCommand(new long[] { _selectedFaceItemViewModel.Face.Id }, PersonChooserPane.PersonName);
                await CommandManager.Execute(command);
                
                HidePersonChooserView();
            }
        }
        
        /// <summary>
        /// A typed PersonName wins over SelectedPersonName when both are set. After the command
        /// runs, the pane is hidden and Faces is rebuilt so the new person shows on the item.
        /// </summary>
        private async Task PersonChooserPane_OnAssignRequested(object sender, EventArgs e)
        {
            if (_selectedFaceItemViewModel != null
                && (!string.IsNullOrEmpty(PersonChooserPane.PersonName) || !string.IsNullOrEmpty(PersonChooserPane.SelectedPersonName)))
            {
                if (!string.IsNullOrEmpty(PersonChooserPane.PersonName))
                {
                    var command = new AssociateFacesToPersonCommand(new long[] { _selectedFaceItemViewModel.Face.Id }, PersonChooserPane.PersonName);
                    await CommandManager.Execute(command);
                }
                else
                {
                    var command = new AssociateFacesToPersonCommand(new long[] { _selectedFaceItemViewModel.Face.Id }, PersonChooserPane.SelectedPersonName);
                    await CommandManager.Execute(command);
                }
                
                HidePersonChooserView();
                RegenerateFaceViewModelList();
            }
        }
        
        /// <summary>
        /// Reads _selectedFaceItemViewModel without a null check, so a face must already be
        /// selected when the pane raises this event.
        /// </summary>
        private async Task PersonChooserPane_OnDeleteRequested(object sender, EventArgs e)
        {
            var command = new DeleteFacesCommand(new long[] { _selectedFaceItemViewModel.Face.Id });
            await CommandManager.Execute(command);
            _selectedFaceItemViewModel = null;
            
            PersonChooserVisible = false;
        }
        
        /// <summary>
        /// Unlike the other handlers, cancelling clears every selection and the parent's selected
        /// face.
        /// </summary>
        private Task PersonChooserPane_OnCancelled(object sender, EventArgs e)
        {
            DeselectExistingFaceSelection();    
            PersonChooserVisible = false;
            return Task.CompletedTask;
        }

        #endregion
        #region Helpers
        
        /// <summary>
        /// Deselects every selected FaceItemViewModel and clears the selected face
        /// of the ParentViewModel.
        /// </summary>
        private void DeselectExistingFaceSelection()
        {
            // Every selected item is cleared, not only _selectedFaceItemViewModel. The field
            // itself keeps its reference.
            foreach (var faceItemViewModel in Faces)
            {
                if (faceItemViewModel.Selected)
                {
                    faceItemViewModel.Selected = false;
                }
            }

            // Calls ParentViewModel directly, so a parent must be set before the pane can be
            // cancelled.
            ParentViewModel.UpdateSelectedFace(null);
        }

        private void HidePersonChooserView()
        {
            PersonChooserVisible = false;
        }

        /// <summary>
        /// Refreshes the popular and recent people lists and shows the Person Chooser pane.
        /// </summary>
        private void LoadPersonChooserView()
        {
            // Uses the _personChooserPane field, which ReassignSelectedFace creates before calling
            // this. SelectionCount is 1 because the pane always acts on the single selected face.
            _popularPeopleService.UpdatePopularPeopleList();
            _personChooserPane.PopulateRecentPeople();

            PersonChooserPane.SelectionCount = 1;
            PersonChooserVisible = true;
        }
        
        /// <summary>
        /// Causes the PhotoViewerViewModel to update itself with information about the new Face.
        /// </summary>
        /// <param name="viewModel"></param>
        public void ReplaceSelectedFace(PhotoViewerFaceItemViewModel viewModel)
        {
            // The previous item is unselected first, so at most one item tracked by this field is
            // marked Selected at a time.
            if (_selectedFaceItemViewModel != null)
            {
                _selectedFaceItemViewModel.Selected = false;
            }

            _selectedFaceItemViewModel = viewModel;

            // Passing null clears the selection here and, when a parent exists, on the parent too.
            // UpdateImageFile relies on this.
            if (_selectedFaceItemViewModel == null)
            {
                if (ParentViewModel != null)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
            else
            {
                viewModel.Selected = true;
                if (ParentViewModel != null)
                {
                    ParentViewModel.UpdateSelectedFace(_selectedFaceItemViewModel.Face);
                }
            }
        }

        /// <summary>
        /// Matches by Face.Id, and the type test skips the add-face item. If trackedFace is null or
        /// no item matches, the old item is only unselected, while the field and the parent's
        /// selected face stay as they were.
        /// </summary>
        public void ReplaceSelectedFace(TrackedFace trackedFace)
        {
            if (_selectedFaceItemViewModel != null)
            {
                _selectedFaceItemViewModel.Selected = false;
            }
            
            if (trackedFace != null)
            {
                var newSelectedFaceViewModel = (PhotoViewerFaceItemViewModel)Faces.FirstOrDefault(x => x is PhotoViewerFaceItemViewModel item && item.Face.Id == trackedFace.Id);
                if (newSelectedFaceViewModel != null)
                {
                    _selectedFaceItemViewModel = newSelectedFaceViewModel;
                    newSelectedFaceViewModel.Selected = true;
                    ParentViewModel?.UpdateSelectedFace(trackedFace);
                }
            }
        }
        
        /// <summary>
        /// Selects the given face and shows the Person Chooser pane so the face can be
        /// assigned to a person.
        /// </summary>
        /// <param name="viewModel">The face item to reassign</param>
        public void ReassignSelectedFace(PhotoViewerFaceItemViewModel viewModel)
        {
            ReplaceSelectedFace(viewModel);
            
            // If the Person Chooser pane has not been created yet, create it now.
            if (PersonChooserPane == null)
            {
                // The pane is loaded through the view-model loader with a default request and no
                // parameters. The handlers are attached only here, once per pane.
                PersonChooserPane = _viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PersonChooserViewModel)), null, null)
                    as PersonChooserViewModel;
                PersonChooserPane.DisplayDeleteOption = true;
                    
                PersonChooserPane.Cancelled += PersonChooserPane_OnCancelled;
                PersonChooserPane.AssignRequested += PersonChooserPane_OnAssignRequested;
                PersonChooserPane.CreateNewPersonRequested += PersonChooserPane_OnCreateNewPersonRequested;
                PersonChooserPane.DeleteRequested += PersonChooserPane_OnDeleteRequested;
            }
            
            // ResetState runs on every call, so text or choices left over from an earlier face do
            // not carry over.
            PersonChooserPane.ResetState();
            LoadPersonChooserView();
        }
        
        public void ReassignSelectedFace(long faceId)
        {
            // Looks up the item whose Face.Id equals faceId. Nothing happens when no item matches,
            // for example after Faces was cleared.
            CommonFaceItemViewModel oldItemViewModel = Faces.FirstOrDefault(x => x is PhotoViewerFaceItemViewModel item && item.Face.Id == faceId);
            if (oldItemViewModel != null)
            {
                ReassignSelectedFace((PhotoViewerFaceItemViewModel)oldItemViewModel);
            }
        }

        /// <summary>
        /// Async void with no parent update afterwards. Any change to the list comes through the
        /// collection view's change event.
        /// </summary>
        public async void DisassociateFaceFromPerson(PhotoViewerFaceItemViewModel faceViewModel)
        {
            if (faceViewModel != null && faceViewModel.Face!= null)
            {
                var command = new DisassociateFacesCommand(new long[] { faceViewModel.Face.Id });
                await CommandManager.Execute(command);                    
            }
        }

        async public Task DeleteFaces()
        {
            // Acts on the first item in Faces marked Selected, and does nothing if none is.
            CommonFaceItemViewModel item = Faces.FirstOrDefault(x => x.Selected);
            if (item != null)
            {
                await DeleteFaces((PhotoViewerFaceItemViewModel)item);
            }
        }
        
        async public Task DeleteFaces(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                var command = new DeleteFacesCommand(new long[] { faceItemViewModel.Face.Id });
                // Execute returns whether the delete went ahead. Only then is the parent's
                // selected face cleared.
                bool deleteRequestWasPerformed = await CommandManager.Execute(command);
                if (deleteRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        async private Task DeleteUnidentifiedFaces()
        {
            // The array holds face Ids taken from x.Id. It covers only the faces the current view
            // includes, so deleted faces are covered only when IsDeletedFacesVisible was on at
            // Initialize.
            var personIds = _associatedFacesCollectionView.Where(x => x.IdentificationStatus == PersonIdentificationStatus.NotIdentified).Select(x => x.Id).ToArray();
            // An empty result sends no command and leaves the parent untouched.
            if (personIds != null && personIds.Length > 0)
            {
                var command = new DeleteFacesCommand(personIds);
                bool deleteRequestWasPerformed = await CommandManager.Execute(command);
                if (deleteRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        /// <summary>
        /// The restore runs through an async void overload that is not awaited. The returned
        /// completed task therefore finishes before the restore does.
        /// </summary>
        public Task RestoreFaces()
        {
            CommonFaceItemViewModel item = Faces.FirstOrDefault(x => x.Selected);
            if (item != null)
            {
                RestoreFaces((PhotoViewerFaceItemViewModel)item);
            }
            return Task.CompletedTask;
        }
        
        public async void RestoreFaces(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                var command = new RestoreFacesCommand(new long[] { faceItemViewModel.Face.Id });
                bool restoreRequestWasPerformed = await CommandManager.Execute(command);
                if (restoreRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        public async Task RegenerateFaceThumbnails()
        {
            if (_associatedFacesCollectionView != null)
            {
                // One command carries the Ids of every face in the view, so all of their
                // thumbnails are regenerated in a single request.
                var command = new RegenerateFaceThumbnailCommand(_associatedFacesCollectionView.Select(x => x.Id).ToArray());
                bool regenRequestWasPerformed = await CommandManager.Execute(command);
                if (regenRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        /// <summary>
        /// This overload and the TrackedFace one below send the same single-Id command. One takes
        /// an item view model and the other the face itself.
        /// </summary>
        public async void RegenerateFaceThumbnail(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                var command = new RegenerateFaceThumbnailCommand(new long[] { faceItemViewModel.Face.Id });
                bool regenRequestWasPerformed = await CommandManager.Execute(command);
                if (regenRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        public async void RegenerateFaceThumbnail(TrackedFace trackedFace)
        {
            if (trackedFace != null)
            {
                var command = new RegenerateFaceThumbnailCommand(new long[] { trackedFace.Id });
                bool regenRequestWasPerformed = await CommandManager.Execute(command);
                if (regenRequestWasPerformed)
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Releases the old view and clears the selection, but leaves Faces as it is. The old items
        /// stay until the next Initialize rebuilds the list, which clears Faces first.
        /// </summary>
        public void UpdateImageFile(ImageFile imageFile)
        {
            _imageFile = imageFile;
            ReleaseAssociatedFacesCollectionView();
            ReplaceSelectedFace((PhotoViewerFaceItemViewModel)null);
            // With the flag reset, the next Initialize or ViewAppearing builds the view for the
            // new image.
            _isInitializing = false;
        }

        #endregion
    }
}
