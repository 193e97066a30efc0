/*
 * Shows the faces found on one image as a gallery of item view models and routes the user's face
 * actions to commands. Prepare or UpdateImageFile stores the image. Initialize, which
 * ViewAppearing also starts while the gallery is not initialized, looks the image up, builds a
 * filtered and sorted live view over the data provider's tracked faces, and subscribes to it so
 * that every change rebuilds Faces through PopulateFaces. Selection is kept in selectedFace and
 * reported to ParentViewModel. Reassigning a face opens a person chooser that is loaded on first
 * use, and its events assign, create, delete or cancel. Deletes, restores, disassociations,
 * thumbnail regeneration and suggestion responses are sent as command objects to CommandManager.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Commands.Suggestions;
using Nordetia.Core.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model whose navigation parameter is the ImageFile passed to Prepare, which must run
    /// before Initialize reads its NordetiaImageId.
    /// </summary>
    public class PhotoViewerFaceGalleryViewModel : NordetiaViewModel<ImageFile>
    {
        #region Declarations
        private readonly IMvxViewModelLoader mvxViewModelLoader;
        private readonly IDialogService dialogService;
        private readonly IThumbnailService thumbnailService;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly IPeopleService peopleService;
        private readonly IPopularPeopleService popularPeopleService;

        /// <summary>
        /// Live, filtered view of the image's faces. It is null before Initialize and after
        /// ClearFacesCollectionView, and PopulateFaces and RegenerateFaceThumbnails do nothing
        /// while it is null.
        /// </summary>
        private EntityCollectionView<TrackedFace> facesCollectionView;

        /// <summary>
        /// Loaded on the first ReassignSelectedFace. ViewDisappearing unsubscribes its four event
        /// handlers and releases it, so the next reassignment loads a fresh one.
        /// </summary>
        private PersonChooserViewModel personChooserPane;
        /// <summary>
        /// Set from outside. It receives selection changes and opens manual face selection or
        /// editing. When it is null, PopulateFaces adds no add-face item.
        /// </summary>
        public PhotoViewerViewModel ParentViewModel { get; set; }

        public PersonChooserViewModel PersonChooserPane
        {
            get { return personChooserPane; }
            private set { SetProperty(ref personChooserPane, value); }
        }

        private bool personChooserVisible = false;
        public bool PersonChooserVisible
        {
            get
            {
                return personChooserVisible;
            }
            private set { SetProperty(ref personChooserVisible, value); }
        }


        /// <summary>
        /// Item last selected through this view model. It only ever holds a
        /// PhotoViewerFaceItemViewModel, never the add-face item.
        /// </summary>
        private PhotoViewerFaceItemViewModel selectedFace;

        /// <summary>
        /// Face items in collection-view order, followed by at most one add-face item at the end.
        /// That is why lookups by face id first test for PhotoViewerFaceItemViewModel.
        /// </summary>
        public MvxObservableCollection<CommonFaceItemViewModel> Faces { get; } = new MvxObservableCollection<CommonFaceItemViewModel>();

        private ImageFile imageFile;

        private MvxCommand deleteFacesCommand;
        /// <summary>
        /// Each command is created on first access. Its async lambda runs as an async void
        /// delegate, so exceptions from the awaited method do not reach the caller of Execute.
        /// </summary>
        public MvxCommand DeleteFacesCommand => deleteFacesCommand ?? (deleteFacesCommand = new MvxCommand(async () => await DeleteFaces()));

        private MvxCommand deleteUnidentifiedFacesCommand;
        public MvxCommand DeleteUnidentifiedFacesCommand => deleteUnidentifiedFacesCommand ?? (deleteUnidentifiedFacesCommand = new MvxCommand(async () => await DeleteUnidentifiedFaces()));

        private MvxCommand regenerateFaceThumbnailsCommand;
        public MvxCommand RegenerateFaceThumbnailsCommand => regenerateFaceThumbnailsCommand ?? (regenerateFaceThumbnailsCommand = new MvxCommand(async () => await RegenerateFaceThumbnails()));

        private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards Initialize against running twice. ViewDisappearing and UpdateImageFile reset it
        /// so that the next ViewAppearing rebuilds the gallery.
        /// </summary>
        internal bool _isInitialized = false;
        /// <summary>
        /// _isPopulating marks a PopulateFaces pass that is still running. _populatePending records
        /// that another change arrived meanwhile.
        /// </summary>
        private bool _isPopulating = false;
        private bool _populatePending = false;
        #endregion

        #region Construction
        public PhotoViewerFaceGalleryViewModel(IMvxViewModelLoader mvxViewModelLoader, IDialogService dialogService,
            IThumbnailService thumbnailService, INordetiaImageService nordetiaImageService, IPeopleService peopleService,
            IPopularPeopleService popularPeopleService)
        {
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.dialogService = dialogService;
            this.thumbnailService = thumbnailService;
            this.nordetiaImageService = nordetiaImageService;
            this.peopleService = peopleService;
            this.popularPeopleService = popularPeopleService;
        }
        #endregion

        public override async Task Initialize()
        {
            // The flag is set before the first await, so a second call made while this one is
            // still running returns at once.
            if (!_isInitialized)
            {
                _isInitialized = true;
                NordetiaImage nordetiaImage = null;
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    nordetiaImage = nordetiaImageService.Find(imageFile.NordetiaImageId);
                }
                // When the image is gone, the user is alerted and the view closes. _isInitialized
                // stays true, so ViewAppearing does not retry.
                if (nordetiaImage == null)
                {
                    dialogService.AlertDialog(Resources.Strings.PhotoViewer_Image_NoLongerAvailable);
                    await NavigationService.Close(this);
                    return;
                }

                // The deleted-faces toggle is read only here. Its setter does not rebuild the
                // view, so a change takes effect the next time Initialize builds it.
                if (IsDeletedFacesVisible)
                {
                    facesCollectionView = new EntityCollectionView<TrackedFace>(
                        NordetiaDataProvider.Faces, (f => f.NordetiaImageId == nordetiaImage.Id));
                }
                else
                {
                    facesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces,
                        (f => f.NordetiaImageId == nordetiaImage.Id && !f.Deleted));
                }

                // Sort order: non-deleted faces come first, because false sorts before true. Then
                // higher IdentificationStatus values come first, then faces run left to right by
                // X. Y only breaks ties on equal X. For example, two non-deleted faces with the
                // same status at X=40 and X=10 are listed as X=10 first.
                facesCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedFace.Deleted), ListSortDirection.Ascending));
                facesCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedFace.IdentificationStatus), ListSortDirection.Descending));
                facesCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedFace.X), ListSortDirection.Ascending));
                facesCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedFace.Y), ListSortDirection.Ascending));

                // The subscription is made before the first populate, so a change that arrives
                // during that pass is caught by the pending flag.
                facesCollectionView.CollectionChanged += AssociatedFacesCollectionView_CollectionChanged;

                PopulateFaces();
            }
        }

        /// <summary>
        /// The event's details are only logged. Every action, whether add, remove, move or reset,
        /// triggers a full rebuild.
        /// </summary>
        private void AssociatedFacesCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AssociatedFacesCollectionView_CollectionChanged");
                logger.Debug("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                logger.Debug("NumViewModels: {0}", Faces.Count);
            }
            PopulateFaces();
        }

        /// <summary>
        /// The awaits inside the loop yield to other work, and a change event may arrive during
        /// that time. Instead of starting a second pass that would interleave Adds into Faces, the
        /// change sets _populatePending and this pass runs once more when it ends. Several changes
        /// during one pass collapse into a single rerun.
        /// </summary>
        private async void PopulateFaces()
        {
            if (facesCollectionView == null) return;

            if (_isPopulating)
            {
                _populatePending = true;
                return;
            }
            _isPopulating = true;
            // Pending is cleared at the start, so only changes that arrive during this pass cause
            // a rerun.
            _populatePending = false;

            try
            {
                Faces.Clear();

                // The read-only scope stays open across all the awaited lookups in the loop.
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    foreach (TrackedFace face in facesCollectionView)
                    {
                        Thumbnail thumbnail = null;
                        if (face.ThumbnailId.HasValue)
                        {
                            thumbnail = await thumbnailService.FindAsync(face.ThumbnailId.Value);
                        }

                        TrackedPerson trackedPerson = null;
                        if (face.PersonId.HasValue)
                        {
                            Person person = await peopleService.FindAsync(face.PersonId.Value);
                            // A face that points to a person who can't be found is left out of the
                            // gallery entirely, while a face with no person is shown unassigned.
                            if (person == null)
                            {
                                continue;
                            }
                            trackedPerson = peopleService.CreateTrackedPersonEntity(person);
                        }
                        PhotoViewerFaceItemViewModel faceItem =
                            new PhotoViewerFaceItemViewModel(face, thumbnail, trackedPerson, this);

                        Faces.Add(faceItem);

                        thumbnail = null;
                        trackedPerson = null;
                    }
                }

                //// Add the "Add Face" button ViewModel
                if (ParentViewModel != null)
                {
                    // The add-face item is always appended last. ParentViewModel is read when the
                    // item is clicked, not when it is built.
                    Faces.Add(new CommonAddFaceItemViewModel(new MvxCommand(() => ParentViewModel.DisplayManualFaceSelection())));
                }
            }
            finally
            {
                // The flag is cleared even if a lookup throws. In that case the exception leaves
                // the method before the pending check below, so no rerun happens.
                _isPopulating = false;
            }

            // Catches changes that arrived while this pass was awaiting.
            if (_populatePending)
            {
                PopulateFaces();
            }
        }

        /// <summary>
        /// Tears down everything Initialize and ReassignSelectedFace set up and clears the
        /// initialized flag, so reappearing rebuilds from current data.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (PersonChooserPane != null)
            {
                PersonChooserPane.Cancelled -= PersonChooserPane_Cancelled;
                PersonChooserPane.AssignRequested -= PersonChooserPane_AssignRequested;
                PersonChooserPane.CreateNewPersonRequested -= PersonChooserPane_CreateNewPersonRequested;
                PersonChooserPane.DeleteRequested -= PersonChooserPane_DeleteRequested;
                PersonChooserPane = null;
            }

            ClearFacesCollectionView();
            Faces.Clear();
            _isInitialized = false;
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            if (!_isInitialized)
            {
                // Initialize is started without being awaited. Its task is discarded, so a failure
                // there is not seen here.
                _ = Initialize();
            }
        }

        /// <summary>
        /// Unsubscribes before disposing, so the disposed view no longer drives PopulateFaces.
        /// Setting it to null turns the methods that check it into no-ops until the next
        /// Initialize.
        /// </summary>
        private void ClearFacesCollectionView()
        {
            if (facesCollectionView != null)
            {
                facesCollectionView.CollectionChanged -= AssociatedFacesCollectionView_CollectionChanged;
                facesCollectionView.Dispose();
                facesCollectionView = null;
            }
        }


        /// <summary>
        /// Needs a selected face and a typed name. The chooser performs the assignment through
        /// CommandManager for that one face id. Unlike AssignRequested, this handler does not call
        /// PopulateFaces itself.
        /// </summary>
        private async Task PersonChooserPane_CreateNewPersonRequested(object sender, EventArgs e)
        {
            if (selectedFace != null && !String.IsNullOrEmpty(PersonChooserPane.PersonName))
            {
                await PersonChooserPane.AssignSelectedFacesAsync(CommandManager, new[] { selectedFace.Face.Id });
                HidePersonChooser();
            }
        }

        public override void Prepare(ImageFile parameter)
        {
            this.imageFile = parameter;
        }

        /// <summary>
        /// Deselects the previous item, then selects the given one and reports its TrackedFace to
        /// the parent. Passing null clears the selection and reports null.
        /// </summary>
        public void ReplaceSelectedFace(PhotoViewerFaceItemViewModel viewModel)
        {
            if (selectedFace != null)
            {
                selectedFace.Selected = false;
            }
            selectedFace = viewModel;
            if (selectedFace == null)
            {
                ParentViewModel?.UpdateSelectedFace(null);
            }
            else
            {
                viewModel.Selected = true;
                ParentViewModel?.UpdateSelectedFace(selectedFace.Face);
            }
        }

        /// <summary>
        /// Finds the item by face id. If trackedFace is null or has no item, the old item is only
        /// deselected: selectedFace keeps referring to it and the parent is not told.
        /// </summary>
        public void ReplaceSelectedFace(TrackedFace trackedFace)
        {
            if (selectedFace != null)
            {
                selectedFace.Selected = false;
            }

            if (trackedFace != null)
            {
                PhotoViewerFaceItemViewModel faceItem = (PhotoViewerFaceItemViewModel)
                    Faces.FirstOrDefault(f => f is PhotoViewerFaceItemViewModel && ((PhotoViewerFaceItemViewModel)f).Face.Id == trackedFace.Id);
                if (faceItem != null)
                {
                    selectedFace = faceItem;
                    faceItem.Selected = true;
                    ParentViewModel?.UpdateSelectedFace(trackedFace);
                }
            }
        }

        /// <summary>
        /// Selects the item, loads the chooser on first use with delete enabled and wires its
        /// events once, then resets the chooser's state on every call before showing it.
        /// </summary>
        public void ReassignSelectedFace(PhotoViewerFaceItemViewModel viewModel)
        {
            ReplaceSelectedFace(viewModel);

            if (PersonChooserPane == null)
            {
                PersonChooserPane = mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PersonChooserViewModel)), null)
                    as PersonChooserViewModel;
                PersonChooserPane.DisplayDeleteOption = true;
                PersonChooserPane.Cancelled += PersonChooserPane_Cancelled;
                PersonChooserPane.AssignRequested += PersonChooserPane_AssignRequested;
                PersonChooserPane.CreateNewPersonRequested += PersonChooserPane_CreateNewPersonRequested;
                PersonChooserPane.DeleteRequested += PersonChooserPane_DeleteRequested;
            }
            PersonChooserPane.ResetState();
            DisplayPersonChooser();
        }

        /// <summary>
        /// Does nothing when no face item has this id.
        /// </summary>
        public void ReassignSelectedFace(long faceId)
        {
            CommonFaceItemViewModel viewModel = Faces.FirstOrDefault(f => f is PhotoViewerFaceItemViewModel && ((PhotoViewerFaceItemViewModel)f).Face.Id == faceId);
            if (viewModel != null) ReassignSelectedFace((PhotoViewerFaceItemViewModel)viewModel);
        }

        /// <summary>
        /// The face is deleted through a DeleteFacesCommand. selectedFace is then cleared whether
        /// or not a face was present, but the item's Selected flag and the parent's selection are
        /// not changed here.
        /// </summary>
        private async Task PersonChooserPane_DeleteRequested(object sender, EventArgs e)
        {
            if (selectedFace?.Face != null)
            {
                DeleteFacesCommand deleteFacesCommand = new DeleteFacesCommand(new[] { selectedFace.Face.Id });
                await CommandManager.Execute(deleteFacesCommand);
            }
            selectedFace = null;
            HidePersonChooser();
        }

        /// <summary>
        /// Deselects every item and reports no selection to the parent. selectedFace itself is not
        /// cleared.
        /// </summary>
        private Task PersonChooserPane_Cancelled(object sender, EventArgs args)
        {
            ClearAllSelectedFaces();
            HidePersonChooser();

            return Task.CompletedTask;
        }

        private async Task PersonChooserPane_AssignRequested(object sender, EventArgs args)
        {
            // Proceeds only with a selected face and either a typed name or a chosen person. After
            // assigning, it rebuilds Faces explicitly.
            if (selectedFace != null && (!String.IsNullOrEmpty(PersonChooserPane.PersonName) ||
                                         !string.IsNullOrEmpty(PersonChooserPane.SelectedPersonName)))
            {
                await PersonChooserPane.AssignSelectedFacesAsync(CommandManager, new[] { selectedFace.Face.Id });
                HidePersonChooser();
                PopulateFaces();
            }
        }

        /// <summary>
        /// Clears the Selected flag on every entry, the add-face item included.
        /// </summary>
        private void ClearAllSelectedFaces()
        {
            foreach (CommonFaceItemViewModel viewModel in Faces)
            {
                if (viewModel.Selected)
                {
                    viewModel.Selected = false;
                }
            }
            ParentViewModel.UpdateSelectedFace(null);
        }

        /// <summary>
        /// The field is static, so the toggle is shared by every instance and carries over to
        /// galleries created later. SetProperty raises the change only on the instance whose setter
        /// ran.
        /// </summary>
        private static bool isDeletedFacesVisible = false;

        public bool IsDeletedFacesVisible
        {
            get => isDeletedFacesVisible;
            set => SetProperty(ref isDeletedFacesVisible, value);
        }

        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }

        private void DisplayPersonChooser()
        {
            // Popular people are refreshed before the recent-people list is filled. SelectionCount
            // is 1 because the chooser always acts on a single face here. The field is used
            // directly, so the chooser must already be loaded, which ReassignSelectedFace ensures.
            popularPeopleService.UpdatePopularPeopleList();

            personChooserPane.PopulateRecentPeople();
            PersonChooserPane.SelectionCount = 1;
            PersonChooserVisible = true;
        }

        /// <summary>
        /// Runs as async void: the command's result is not checked and the parent's selection is
        /// left unchanged.
        /// </summary>
        public async void DisassociateFaceFromPerson(PhotoViewerFaceItemViewModel faceViewModel)
        {
            if (faceViewModel != null && faceViewModel.Face != null)
            {
                DisassociateFacesCommand command = new DisassociateFacesCommand(new[] { faceViewModel.Face.Id });
                await CommandManager.Execute(command);
            }
        }

        public async Task DeleteFaces()
        {
            // Acts on the first selected entry only.
            CommonFaceItemViewModel selectedFaceItem = Faces.FirstOrDefault(f => f.Selected);
            if (selectedFaceItem != null)
            {
                await DeleteFaces((PhotoViewerFaceItemViewModel)selectedFaceItem);
            }
        }

        public async Task DeleteFaces(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {

                DeleteFacesCommand command = new DeleteFacesCommand(new[] { faceItemViewModel.Face.Id });
                // The parent's selection is cleared only when CommandManager reports success.
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        public Task RestoreFaces()
        {
            CommonFaceItemViewModel selectedFaceItem = Faces.FirstOrDefault(f => f.Selected);
            if (selectedFaceItem != null)
            {
                // The async void overload is started without being awaited, so the returned task
                // completes before the restore finishes.
                RestoreFaces((PhotoViewerFaceItemViewModel)selectedFaceItem);
            }
            return Task.CompletedTask;
        }

        public async void RestoreFaces(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                RestoreFacesCommand command = new RestoreFacesCommand(new[] { faceItemViewModel.Face.Id });
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        /// <summary>
        /// After a successful conversion, the face is looked up again by the same id in the data
        /// provider. The editor opens only if that entry exists and a parent is set.
        /// </summary>
        public async Task ConvertFaceToManual(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                ConvertFaceToManualCommand command = new ConvertFaceToManualCommand(new[] { faceItemViewModel.Face.Id });
                if (await CommandManager.Execute(command))
                {
                    // Automatically start editing the newly converted manual face
                    if (NordetiaDataProvider.Faces.ContainsKey(faceItemViewModel.Face.Id) && ParentViewModel != null)
                    {
                        ParentViewModel.DisplayManualFaceEdit(NordetiaDataProvider.Faces[faceItemViewModel.Face.Id]);
                    }
                }
            }
        }

        public Task EditManualFace(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            // Editing is offered only for manual faces that are not deleted, that still exist in
            // the provider, and that have a parent to show the editor. Otherwise the call does
            // nothing. The work is synchronous, so an already completed task is returned.
            if (faceItemViewModel?.Face != null &&
                faceItemViewModel.Face.Source == FaceSource.Manual &&
                !faceItemViewModel.Face.Deleted &&
                NordetiaDataProvider.Faces.ContainsKey(faceItemViewModel.Face.Id) &&
                ParentViewModel != null)
            {
                ParentViewModel.DisplayManualFaceEdit(NordetiaDataProvider.Faces[faceItemViewModel.Face.Id]);
            }
            return Task.CompletedTask;
        }

        public async Task RegenerateFaceThumbnails()
        {
            if (facesCollectionView != null)
            {
                // Every face in the view goes into one command. That includes deleted faces when
                // the view was built with them visible.
                RegenerateFaceThumbnailCommand command =
                    new RegenerateFaceThumbnailCommand(facesCollectionView.Select(f => f.Id).ToArray());
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        public async void RegenerateFaceThumbnail(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel != null && faceItemViewModel.Face != null)
            {
                // Same as RegenerateFaceThumbnails, but for a single item's face.
                RegenerateFaceThumbnailCommand command = new RegenerateFaceThumbnailCommand(new[] { faceItemViewModel.Face.Id });
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        public async void RegenerateFaceThumbnail(TrackedFace trackedFace)
        {
            if (trackedFace != null)
            {
                // Overload for callers that hold the entity rather than the item.
                RegenerateFaceThumbnailCommand command = new RegenerateFaceThumbnailCommand(new[] { trackedFace.Id });
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        private async Task DeleteUnidentifiedFaces()
        {
            // Collects only faces whose status is NotIdentified. When there are none, no command
            // is sent.
            long[] unidentifiedFaceIds = facesCollectionView
                    .Where(f => f.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                    .Select(f => f.Id)
                    .ToArray();

            if (unidentifiedFaceIds != null && unidentifiedFaceIds.Length > 0)
            {
                DeleteFacesCommand command = new DeleteFacesCommand(unidentifiedFaceIds);
                if (await CommandManager.Execute(command))
                {
                    ParentViewModel.UpdateSelectedFace(null);
                }
            }
        }

        /// <summary>
        /// Switches to another image without rebuilding: the view is disposed, the selection is
        /// cleared and reported as null, and the flag is reset. Faces keeps its old items until
        /// Initialize runs PopulateFaces.
        /// </summary>
        public void UpdateImageFile(ImageFile imageFile)
        {
            this.imageFile = imageFile;
            ClearFacesCollectionView();
            ReplaceSelectedFace((PhotoViewerFaceItemViewModel)null);
            _isInitialized = false;
        }

        public async void ConfirmSuggestionsForFace(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel?.Face == null) return;

            try
            {
                // Find suggestions for this face
                var faceSuggestions = NordetiaDataProvider.Suggestions.Values
                    .Where(s => s.FaceId == faceItemViewModel.Face.Id)
                    .ToList();

                if (faceSuggestions.Any())
                {
                    // Create a respond command to confirm all suggestions for this face
                    long[] suggestionIds = faceSuggestions.Select(s => s.Id).ToArray();
                    // All ids go in the confirm slot. The reject, undecided and forget slots are
                    // empty arrays, and the dictionary is empty.
                    RespondToSuggestionsCommand respondCommand = new RespondToSuggestionsCommand(
                        suggestionIds,
                        new long[0], // reject
                        new long[0], // undecided  
                        new long[0], // forget
                        new Dictionary<string, IList<long>>()
                    );

                    // The command's result is not checked. Only exceptions lead to the alert
                    // below.
                    await CommandManager.Execute(respondCommand);
                    logger.Info($"Confirmed {suggestionIds.Length} suggestions for face {faceItemViewModel.Face.Id}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error confirming suggestions for face {faceItemViewModel.Face?.Id}");
                // Any failure is logged with the face id and shown to the user, instead of
                // escaping this async void method.
                dialogService.AlertDialog("Error confirming suggestions: " + ex.Message);
            }
        }

        public async void RejectSuggestionsForFace(PhotoViewerFaceItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel?.Face == null) return;

            try
            {
                // Find suggestions for this face
                var faceSuggestions = NordetiaDataProvider.Suggestions.Values
                    .Where(s => s.FaceId == faceItemViewModel.Face.Id)
                    .ToList();

                if (faceSuggestions.Any())
                {
                    // Create a respond command to reject all suggestions for this face
                    long[] suggestionIds = faceSuggestions.Select(s => s.Id).ToArray();
                    // The mirror of ConfirmSuggestionsForFace: the ids go in the second, reject
                    // slot, and all the other slots are empty.
                    RespondToSuggestionsCommand respondCommand = new RespondToSuggestionsCommand(
                        new long[0], // confirm
                        suggestionIds,
                        new long[0], // undecided  
                        new long[0], // forget
                        new Dictionary<string, IList<long>>()
                    );

                    await CommandManager.Execute(respondCommand);
                    logger.Info($"Rejected {suggestionIds.Length} suggestions for face {faceItemViewModel.Face.Id}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error rejecting suggestions for face {faceItemViewModel.Face?.Id}");
                // The failure is logged and shown to the user, just as when confirming.
                dialogService.AlertDialog("Error rejecting suggestions: " + ex.Message);
            }
        }
    }
}
