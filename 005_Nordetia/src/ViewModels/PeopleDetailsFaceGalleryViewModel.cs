/*
 * Shows one person's faces as a paged gallery and turns user actions on them into commands:
 * select, move, rename, delete, reassign, tag, export, and open in the photo viewer. Faces flow
 * from the shared face dictionary into facesView, which keeps only this person's faces that are
 * not deleted, sorted. From there they go into facesViewWindow, a page of MaxFaceDisplay faces,
 * and then into FaceGalleryItemViewModels, whose indexes follow the window's. The set
 * selectedFaceGalleryItemViewModels holds the selection and is kept in step with each item's
 * Selected flag. UpdateFaceGalleryItemSelections pushes that selection to the photo details pane
 * and the person chooser. ViewAppearing must build the views before ViewAppeared reloads them, and
 * ViewDisappearing tears them down in reverse.
 */
#region using

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SelectionIndexing;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

#endregion using

namespace Nordetia.ViewModels
{
    /// <summary>
    /// The view model for the people details face gallery.
    /// </summary>
    public class PeopleDetailsFaceGalleryViewModel : WorkspaceViewModel<TrackedPerson>, IPhotoDetailsPaneParent
    {
        #region Private Fields

        private readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Services handed in by the constructor and only read afterwards.
        /// </summary>
        private readonly IThumbnailService ThumbnailService;
        private readonly IMvxViewModelLoader MvxViewModelLoader;
        private readonly INordetiaImageService NordetiaImageService;
        private readonly INordetiaNavigationService NordetiaNavigationService;
        private readonly IPeopleService PeopleService;
        private readonly IDialogService DialogService;
        private readonly IPhotoExportService PhotoExportService;
        private readonly ILicenseManagerService LicenseManagerService;
        private readonly IPopularPeopleService PopularPeopleService;

        /// <summary>
        /// Created by the first DisplayPersonChooser call, which also subscribes its events.
        /// ViewDisappearing unsubscribes them and sets this back to null.
        /// </summary>
        private PersonChooserViewModel personChooserViewModel;
        /// <summary>
        /// Created in ViewAppearing after the first page load, so LoadNavigatedPage and the window
        /// handler reach it through null-conditional calls.
        /// </summary>
        private PeopleDetailsFaceCountPaneViewModel peopleDetailsFaceCountPaneViewModel;
        /// <summary>
        /// Loaded in ViewAppearing; receives the images of the selected faces and the single
        /// highlighted face.
        /// </summary>
        private PhotoDetailsPaneBaseViewModel photoDetailsPaneViewModel;
        /// <summary>
        /// Recomputed as "selection count &gt; 0" whenever the selection is pushed to the pane, on
        /// select-all, and when the chooser count is refreshed.
        /// </summary>
        public bool isAtLeastOneFaceSelected;

        #region Paging

        /// <summary>
        /// Every face whose PersonId equals Person.Id and which is not deleted. SetFaceView
        /// rebuilds it, and disposing it also disposes the window built on it.
        /// </summary>
        private EntityCollectionView<TrackedFace> facesView;
        /// <summary>
        /// The slice of facesView shown on the current page. Its CollectionChanged events drive
        /// incremental updates of FaceGalleryItemViewModels.
        /// </summary>
        private EntityCollectionViewWindow<TrackedFace> facesViewWindow;

        #endregion Paging

        #region Peoples

        /// <summary>
        /// Filtered down to the single person with Person.Id. Its Replace events deliver the
        /// renamed or re-thumbnailed person.
        /// </summary>
        private EntityCollectionView<TrackedPerson> personView;

        #endregion Peoples
        /// <summary>
        /// Guards setup and teardown so each happens once per appearance. ForceScreenSizeChange
        /// also reads it before reloading.
        /// </summary>
        private bool viewAppeared;

        /// <summary>
        /// Set from outside. Vertical navigation and UpdateNumberOfClusters use it, and while it is
        /// 0 the row count is not recomputed.
        /// </summary>
        public int facesByRow = 0;
        public int rowsByCluster = 0;

        #region FacesGalleryProperties

        /// <summary>
        /// Number of rows on the current page, the ceiling of item count divided by facesByRow.
        /// Example: 20 items at 6 per row gives 4 rows.
        /// </summary>
        private int numberOfClusters = 0;
        /// <summary>
        /// Passed to SetFaceView as the thumbnail-first flag, then flipped, on each favourite sort.
        /// </summary>
        private bool atFavouriteState = false;
        /// <summary>
        /// The selection itself, holding item instances. Every member is expected to have Selected
        /// true, which SelectAndPreselect and DeselectViewModel maintain together.
        /// </summary>
        private readonly HashSet<PeopleDetailsFaceGalleryItemViewModel> selectedFaceGalleryItemViewModels = new HashSet<PeopleDetailsFaceGalleryItemViewModel>();
        /// <summary>
        /// Anchor for shift-style range selection. Set when a face is selected by toggle or
        /// replacement, and cleared by DeselectAllFaceGalleryItemViewModels.
        /// </summary>
        private PeopleDetailsFaceGalleryItemViewModel lastSelectedFaceGalleryItemViewModel = null;

        /// <summary>
        /// Items of the current page in window order. Indexes in window change events are applied
        /// to this collection directly.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly MvxObservableCollection<PeopleDetailsFaceGalleryItemViewModel> faceGalleryItemViewModels = new MvxObservableCollection<PeopleDetailsFaceGalleryItemViewModel>();

        /// <summary>
        /// Passed to the slot-index helper in UpdateCluster together with the current page and
        /// selection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool screenSizeChanged = false;

        /// <summary>
        /// Page size, 20 faces until the view sets it.
        /// </summary>
        private int maxFaceDisplay = 20;
        private int currentPageNumber = 0; //The current page number (0-based index)

        #endregion FacesGalleryProperties

        #region SearchProperties

        private bool personChooserVisible = false;

        #endregion SearchProperties

        #region NameProperties

        /// <summary>
        /// Text bound to the rename box; seeded with the person's name on appearance, on person
        /// replacement and when editing starts.
        /// </summary>
        private string editNameText = null;
        private bool isEditNameEnabled = false;
        /// <summary>
        /// Set to false in ViewAppearing when the licence's identified-people count is above its
        /// maximum.
        /// </summary>
        private bool canEditName = true;

        #endregion NameProperties

        #region Commands

        /// <summary>
        /// Command backing fields, each created on first access and reused afterwards.
        /// </summary>
        private MvxCommand _enableEditNameContextCommand;
        private MvxCommand _disableEditNameContextCommand;
        private MvxCommand _confirmEditNameCommand;
        private MvxCommand _searchInSearchViewCommand;
        private MvxCommand _sortFavViewCommand;
        private MvxCommand _displayNextPageCommand;
        private MvxCommand _displayPreviousPageCommand;
        private MvxCommand _deleteFacesCommand;
        private MvxCommand _selectAllFacesCommand;
        private MvxCommand _clearSelectionsCommand;
        private MvxCommand _moveToTheRightFaceCommand;
        private MvxCommand _moveToTheLeftFaceCommand;
        private MvxCommand _moveToTheUpFaceCommand;
        private MvxCommand _moveToTheDownFaceCommand;
        private MvxCommand _moveToPreviousViewCommand;

        #endregion Commands
        private TrackedPerson _person;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets the person chooser view model.
        /// </summary>
        public PersonChooserViewModel PersonChooserViewModel
        {
            get
            {
                return this.personChooserViewModel;
            }

            set
            {
                SetProperty(ref this.personChooserViewModel, value, nameof(PersonChooserViewModel));
            }
        }

        /// <summary>
        /// Gets the photo details pane viewModel.
        /// </summary>
        public PhotoDetailsPaneBaseViewModel PhotoDetailsPaneViewModel
        {
            get
            {
                return this.photoDetailsPaneViewModel;
            }

            set
            {
                SetProperty(ref this.photoDetailsPaneViewModel, value, nameof(PhotoDetailsPaneViewModel));
            }
        }

        /// <summary>
        /// Gets the face gallery item view models.
        /// </summary>
        public MvxObservableCollection<PeopleDetailsFaceGalleryItemViewModel> FaceGalleryItemViewModels
        {
            get { return this.faceGalleryItemViewModels; }
        }

        /// <summary>
        /// Gets or sets the screen size changed boolean value.
        /// </summary>
        public bool ScreenSizeChanged
        {
            get
            {
                return this.screenSizeChanged;
            }

            set
            {
                // Stores the flag with no change notification; it takes effect on the next
                // UpdateCluster.
                this.screenSizeChanged = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of faces which can be displayed at once in the paging view when clustering is enabled.
        /// </summary>
        public int MaxFaceDisplay
        {
            get
            {
                return this.maxFaceDisplay;
            }

            set
            {
                // Only a real change triggers the reload, so binding the same size repeatedly
                // costs nothing.
                if (this.maxFaceDisplay != value)
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace("MaxFaceDisplay={0}", value);

                    SetProperty(ref this.maxFaceDisplay, value);
                    // Resets to page 0 and rebuilds the gallery, but only once the view has
                    // appeared.
                    ForceScreenSizeChange();
                    // The reset can change the page number even though it is set on the field
                    // directly, so bound views are told here.
                    this.RaisePropertyChanged(nameof(CurrentPageNumber));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the face gallery page navigation should be applicable.
        /// </summary>
        public bool IsPageNavigationApplicable { get => viewAppeared && this.facesView.Count > this.MaxFaceDisplay; }

        /// <summary>
        /// Gets the current page number (0-based index).
        /// </summary>
        public int CurrentPageNumber { get => this.currentPageNumber; }

        /// <summary>
        /// Gets a value indicating whether the person chooser is visible.
        /// </summary>
        public bool PersonChooserVisible
        {
            get
            {
                return this.personChooserVisible;
            }

            private set
            {
                SetProperty(ref this.personChooserVisible, value, nameof(PersonChooserVisible));
            }
        }

        /// <summary>
        /// Gets or sets the name text to edit the person name.
        /// </summary>
        public string EditNameText
        {
            get
            {
                return this.editNameText;
            }

            set
            {
                SetProperty(ref this.editNameText, value, nameof(EditNameText));
            }
        }

        /// <summary>
        /// Gets or sets the boolean value reflecting the name editing context.
        /// </summary>
        public bool IsEditNameEnabled
        {
            get
            {
                return this.isEditNameEnabled;
            }

            set
            {
                SetProperty(ref this.isEditNameEnabled, value, nameof(IsEditNameEnabled));
            }
        }

        /// <summary>
        /// Gates renaming; ViewAppearing turns it off when the licensed identified-people limit is
        /// exceeded.
        /// </summary>
        public bool CanEditName
        {
            get
            {
                return canEditName;
            }

            set
            {
                SetProperty(ref canEditName, value, nameof(CanEditName));
            }
        }

        /// <summary>
        /// Gets the name editing context command.
        /// </summary>
        public MvxCommand EnableEditNameContextCommand
        {
            get
            {
                if (_enableEditNameContextCommand == null)
                {
                    // Built on first access, so every binding gets the same command instance.
                    _enableEditNameContextCommand = new MvxCommand(() => EnableEditNameContext());
                }

                return _enableEditNameContextCommand;
            }
        }

        /// <summary>
        /// Gets the cancel name editing context command.
        /// </summary>
        public MvxCommand DisableEditNameContextCommand
        {
            get
            {
                if (_disableEditNameContextCommand == null)
                {
                    _disableEditNameContextCommand = new MvxCommand(() => DisableEditNameContext());
                }

                return _disableEditNameContextCommand;
            }
        }

        /// <summary>
        /// Gets the confirm name editing context command.
        /// </summary>
        public MvxCommand ConfirmEditNameCommand
        {
            get
            {
                if (_confirmEditNameCommand == null)
                {
                    _confirmEditNameCommand = new MvxCommand(() => ConfirmEditNameContext());
                }

                return _confirmEditNameCommand;
            }
        }

        /// <summary>
        /// Gets the view model command to search in the Search Screen.
        /// </summary>
        public MvxCommand SearchInSearchViewCommand
        {
            get
            {
                if (_searchInSearchViewCommand == null)
                {
                    _searchInSearchViewCommand = new MvxCommand(() => SearchPersonInSearchView());
                }

                return _searchInSearchViewCommand;
            }
        }

        /// <summary>
        /// Gets the view model command to sort by favorites
        /// </summary>
        public MvxCommand SortFavViewCommand
        {
            get
            {
                if (_sortFavViewCommand == null)
                {
                    _sortFavViewCommand = new MvxCommand(() => SortFavView());
                }

                return _sortFavViewCommand;
            }
        }

        /// <summary>
        /// Gets the view model command to display the next page in pagination.
        /// </summary>
        public MvxCommand DisplayNextPageCommand => _displayNextPageCommand ?? (_displayNextPageCommand = new MvxCommand(() => NextPage()));

        /// <summary>
        /// Gets the view model command to display the previous page in the pagination.
        /// </summary>
        public MvxCommand DisplayPreviousPageCommand => _displayPreviousPageCommand ?? (_displayPreviousPageCommand = new MvxCommand(() => PreviousPage()));

        /// <summary>
        /// Gets the view model command to delete the selected faces.
        /// </summary>
        public MvxCommand DeleteFacesCommand => _deleteFacesCommand ?? (_deleteFacesCommand = new MvxCommand(() => DeleteSelectedFaces()));

        /// <summary>
        /// Gets the command to select all faces.
        /// </summary>
        public MvxCommand SelectAllFacesCommand => _selectAllFacesCommand ?? (_selectAllFacesCommand = new MvxCommand(() => SelectAllFaceGalleryItemViewModels()));

        /// <summary>
        /// Gets the command to clear the face selections.
        /// </summary>
        public MvxCommand ClearSelectionsCommand => _clearSelectionsCommand ?? (_clearSelectionsCommand = new MvxCommand(() => ReplaceSelectedFaces(null)));

        /// <summary>
        /// Gets the command to move to the right face.
        /// </summary>
        public MvxCommand MoveToTheRightFaceCommand => _moveToTheRightFaceCommand ?? (_moveToTheRightFaceCommand = new MvxCommand(() => SetSelectedFace(FaceSelectionDirection.Right)));

        /// <summary>
        /// Gets the command to move to the left face.
        /// </summary>
        public MvxCommand MoveToTheLeftFaceCommand => _moveToTheLeftFaceCommand ?? (_moveToTheLeftFaceCommand = new MvxCommand(() => SetSelectedFace(FaceSelectionDirection.Left)));

        /// <summary>
        /// Gets the command to move to the up face.
        /// </summary>
        public MvxCommand MoveToTheUpFaceCommand => _moveToTheUpFaceCommand ?? (_moveToTheUpFaceCommand = new MvxCommand(() => SetSelectedFace(FaceSelectionDirection.Up)));

        /// <summary>
        /// Gets the command to move to the down face.
        /// </summary>
        public MvxCommand MoveToTheDownFaceCommand => _moveToTheDownFaceCommand ?? (_moveToTheDownFaceCommand = new MvxCommand(() => SetSelectedFace(FaceSelectionDirection.Down)));

        /// <summary>
        /// Gets the command to move to the previous view.
        /// </summary>
        public MvxCommand MoveToPreviousViewCommand => _moveToPreviousViewCommand ?? (_moveToPreviousViewCommand = new MvxCommand(() => MoveToPreviousView()));

        /// <summary>
        /// Gets the person.
        /// </summary>
        public TrackedPerson Person
        {
            get
            {
                return this._person;
            }

            private set
            {
                // Set from the navigation parameter and from PersonView_CollectionChanged when the
                // stored person is replaced.
                SetProperty<TrackedPerson>(ref this._person, value, nameof(Person));
            }
        }

        #endregion Public Properties


        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PeopleDetailsFaceGalleryViewModel"/> class.
        /// </summary>
        /// <param name="thumbnailService">The thumbnail service.</param>
        /// <param name="mvxViewModelLoader">The MvvmCross view model Loader.</param>
        /// <param name="nordetiaImageService">The NORDETIA image service.</param>
        /// <param name="nordetiaNavigationService">The NORDETIA navigation service.</param>
        /// <param name="peopleService">The people service.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="licenseManagerService">The license manager service.</param>
        /// <param name="photoExportService">The photo export service.</param>
        /// <param name="popularPeopleService">The popular people service.</param>
        public PeopleDetailsFaceGalleryViewModel(IThumbnailService thumbnailService, IMvxViewModelLoader mvxViewModelLoader, INordetiaImageService nordetiaImageService,
            INordetiaNavigationService nordetiaNavigationService, IPeopleService peopleService, IDialogService dialogService, ILicenseManagerService licenseManagerService,
            IPhotoExportService photoExportService, IPopularPeopleService popularPeopleService)
        {
            this.ThumbnailService = thumbnailService;
            this.MvxViewModelLoader = mvxViewModelLoader;
            this.NordetiaImageService = nordetiaImageService;
            this.NordetiaNavigationService = nordetiaNavigationService;
            this.PeopleService = peopleService;
            this.DialogService = dialogService;
            this.LicenseManagerService = licenseManagerService;
            // The base class uses this type for the top navigation bar of this workspace.
            this.topNavViewModelType = typeof(PeopleDetailsTopNavViewModel);
            this.PhotoExportService = photoExportService;
            this.PopularPeopleService = popularPeopleService;
        }
        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Performs the main initialization of the view model. This is called only once per parameter set.
        /// </summary>
        /// <returns></returns>
        public override Task Initialize()
        {
            // ViewAppearing assigns the parameter again, so Person is current on each appearance.
            Person = Parameter;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets up the person and face views when the view appears.
        /// </summary>
        public override void ViewAppearing()
        {
            // A second appearance without a disappearance in between rebuilds nothing.
            if (!viewAppeared)
            {
                viewAppeared = true;

                Person = Parameter;

                // The filter reads the Person property at evaluation time, not a captured id.
                this.personView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, (person) =>
                    {
                        return person.Id == Person.Id;
                    });
                this.personView.CollectionChanged += PersonView_CollectionChanged;

                // Order matters: UpdateCluster builds the window over facesView, and
                // LoadNavigatedPage enumerates that window. Passing true puts the person's
                // thumbnail face first.
                SetFaceView(true);
                UpdateCluster();
                // No thumbnail scope is opened here; items get their image from
                // ThumbnailService.GetThumbnail when they are built.
                LoadNavigatedPage(false);

                // Created only after the first page is loaded, which is why earlier UpdateCount
                // calls go through ?.
                this.peopleDetailsFaceCountPaneViewModel = new PeopleDetailsFaceCountPaneViewModel(this.Person, this);

                PhotoDetailsPaneViewModel = MvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(PhotoDetailsPaneBaseViewModel)), null) as PhotoDetailsPaneBaseViewModel;
                // Lets the pane call back into this gallery through IPhotoDetailsPaneParent.
                PhotoDetailsPaneViewModel.parent = this;
                EditNameText = this.Person.Name;

                //If the user already has max people tracked, disallow person name edit
                if (LicenseManagerService.HasPeopleCountConstraint() && LicenseManagerService.AmountOfIdPeople() > LicenseManagerService.MaxIdPeopleAllowed)
                {
                    // The test is strictly greater than: with a maximum of 10, 11 identified
                    // people disables renaming, while exactly 10 leaves it enabled.
                    Logger.Warn(String.Format(Resources.Strings.PersonEditName_MaxPeopleReached, LicenseManagerService.AmountOfIdPeople()));
                    CanEditName = false;
                }
            }
        }

        /// <summary>
        /// Cleans up when the view disappears from navigation.
        /// </summary>
        public override void ViewDisappearing()
        {
            // Teardown only runs if setup ran, which keeps the two paired.
            if (viewAppeared)
            {
                if (this.PersonChooserViewModel != null)
                {
                    // Handlers are detached before the reference is dropped. The next
                    // DisplayPersonChooser then creates and subscribes a fresh chooser.
                    this.PersonChooserViewModel.Cancelled -= this.OnPersonChooserCancel;
                    this.PersonChooserViewModel.CreateNewPersonRequested -= this.OnPersonChooserCreateNewPerson;
                    this.PersonChooserViewModel.AssignRequested -= this.OnPersonChooserAssign;
                    this.PersonChooserViewModel.UnassignRequested -= this.OnPersonChooserUnassign;
                    this.PersonChooserViewModel.DeleteRequested -= this.OnPersonChooserDelete;
                    this.PersonChooserViewModel = null;
                }

                // The window is built on facesView, so it is detached and disposed first.
                DisposeFaceViewWindow();
                DisposeFaceView();

                // Unsubscribed before disposal so a late event cannot reach this handler after
                // personView is gone.
                this.personView.CollectionChanged -= PersonView_CollectionChanged;
                this.personView.Dispose();
                this.personView = null;

                viewAppeared = false;
            }
        }

        /// <summary>
        /// Replaces facesView with a freshly filtered and sorted view. The window is disposed with
        /// the old view, so callers must run UpdateCluster afterwards before enumerating a page.
        /// </summary>
        private void SetFaceView(bool sortByPersonThumbnail = true)
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace("SetFaceView()");

            DisposeFaceView();

            // A face with no PersonId fails the equality and is left out, as is any face marked
            // Deleted.
            this.facesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, (face) =>
            {
                return face.PersonId == Person.Id && !face.Deleted;
            });

            // Sort by specific order first so that when we create a person the thumbnail face is displayed
            if (sortByPersonThumbnail)
            {
                // The key is true only for the face whose ThumbnailId equals the person's, and
                // descending order puts true before false. When the person has no thumbnail id
                // every key is false and the key changes nothing.
                facesView.SortDescriptions.Add(new SortDescription { Direction = ListSortDirection.Descending, PropertyValueProvider = o => Person?.ThumbnailId != null && ((TrackedFace)o).ThumbnailId == Person.ThumbnailId });
            }

            // Adds the image-date ordering, looked up through each face's NordetiaImageId, to the
            // same view.
            ImageDateLookup.ApplyNewestFirst(this.facesView, NordetiaImageService, DbContextScopeFactory, face => face.NordetiaImageId);

            if (Logger.IsTraceEnabled)
                Logger.Trace("SetFaceView() - done");
        }

        /// <summary>
        /// Only Replace events are handled: they carry the updated person, whose name and thumbnail
        /// are copied into the gallery.
        /// </summary>
        private void PersonView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("PersonView_CollectionChanged");
                Logger.Trace("Action={0}, NewItems={1}, NewStartingIndex={2}, OldItems={3}, OldStartingIndex={4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                Logger.Trace("BeforeCount={0}", this.FaceGalleryItemViewModels.Count);
            }

            // A Replace with no new items is ignored.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace && e.NewItems.Count > 0)
            {
                var person = (TrackedPerson)e.NewItems[0];
                EditNameText = person.Name;

                var newThumbnailId = person.ThumbnailId;
                // Read before Person is overwritten below; assigning Person first would make old
                // and new ids equal and skip the marker move.
                var oldThumbnailId = Person.ThumbnailId;

                // Move the main face marker when the person thumbnail changed
                if (newThumbnailId.HasValue && oldThumbnailId.HasValue && newThumbnailId.Value != oldThumbnailId.Value)
                {
                    // Only items on the current page are searched. Each built item has a thumbnail
                    // id, because an item is only created when the face has one.
                    var oldMainFace = this.FaceGalleryItemViewModels.FirstOrDefault(vm => vm.Face.ThumbnailId.Value == oldThumbnailId.Value);
                    if (oldMainFace != null)
                    {
                        oldMainFace.IsMainFace = false;
                    }

                    var newMainFace = this.FaceGalleryItemViewModels.FirstOrDefault(vm => vm.Face.ThumbnailId.Value == newThumbnailId.Value);
                    if (newMainFace != null)
                    {
                        newMainFace.IsMainFace = true;
                    }
                }

                // Assigned last, after the old thumbnail id has been compared.
                Person = person;
            }
        }

        /// <summary>
        /// Mirrors window changes into FaceGalleryItemViewModels. Event indexes are window
        /// positions, which equal positions in the page collection because both hold the same faces
        /// in the same order.
        /// </summary>
        private void FacesViewWindow_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("FacesView_CollectionChanged");
                Logger.Trace("Action={0}, NewItems={1}, NewStartingIndex={2}, OldItems={3}, OldStartingIndex={4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                Logger.Trace("BeforeCount={0}", this.FaceGalleryItemViewModels.Count);
            }

            try
            {
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        // Each new face goes to NewStartingIndex + i. Example: two faces starting
                        // at index 3 land at 3 and 4.
                        for (int i = 0; i < e.NewItems.Count; ++i)
                        {
                            var face = (TrackedFace)e.NewItems[i];
                            var viewModel = this.GetPeopleDetailsFaceGalleryItemViewModelFor(face);
                            // Thumbnail lookups here run inside a read-only database scope.
                            using (DbContextScopeFactory.CreateReadOnly())
                            {
                                viewModel.Thumbnail = ThumbnailService.Find(face.ThumbnailId);
                            }
                            // Update the item
                            this.FaceGalleryItemViewModels.Insert(i + e.NewStartingIndex, viewModel);
                        }
                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        // Walks the removed range backwards so RemoveAt does not shift positions
                        // still to be removed. Example: OldStartingIndex 2 with 3 items visits 4,
                        // 3, 2.
                        for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; --i)
                        {
                            // Update the item
                            this.DeselectViewModel(this.FaceGalleryItemViewModels[i]);
                            this.FaceGalleryItemViewModels.RemoveAt(i);
                        }

                        // If no faces are left, switch to the people view
                        if (!this.FaceGalleryItemViewModels.Any())
                        {
                            // Navigation waits on the main thread until finished before the
                            // selection is refreshed.
                            InvokeOnMainThread(async () =>
                            {
                                await NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel));
                            }, waitUntilFinished: true);
                        }
                        UpdateFaceGalleryItemSelections();
                        break;
                    // The person is reloaded and converted so the new item sees the person's
                    // current thumbnail id. The old item leaves the selection, and its replacement
                    // arrives unselected at the same index.
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                        // Face image used for thumbnail is re-calculated and face is reloaded
                        using (DbContextScopeFactory.CreateReadOnly())
                        {
                            for (int i = 0; i < e.NewItems.Count; ++i)
                            {
                                var face = (TrackedFace)e.NewItems[i];
                                var person = this.PeopleService.Find(face.PersonId.Value);
                                var trackedPerson = this.PeopleService.CreateTrackedPersonEntity(person);
                                // get the new viewmodel for the tracked face so it has the new thumbnailid
                                var newFaceGalleryItemViewModel = this.GetPeopleDetailsFaceGalleryItemViewModelFor(face, trackedPerson);
                                var oldFaceGalleryItemViewModel = this.FaceGalleryItemViewModels[i + e.NewStartingIndex];

                                this.selectedFaceGalleryItemViewModels.Remove(oldFaceGalleryItemViewModel);

                                // Update the item
                                this.FaceGalleryItemViewModels.RemoveAt(i + e.NewStartingIndex);
                                this.FaceGalleryItemViewModels.Insert(i + e.NewStartingIndex, newFaceGalleryItemViewModel);
                            }
                        }
                        break;
                    // Move, Reset and any other action rebuild the whole page, with thumbnails.
                    default:
                        LoadNavigatedPage(true);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "FacesViewWindow_CollectionChanged");
                // Any failure during the incremental update falls back to a full page rebuild with
                // thumbnails.
                LoadNavigatedPage(true);
            }

            // Runs after every case, including the fallback, so the pane, page number and face
            // count follow the new page.
            UpdateFaceGalleryItemSelections();
            this.RaisePropertyChanged(nameof(CurrentPageNumber));
            this.peopleDetailsFaceCountPaneViewModel?.UpdateCount();
        }

        /// <summary>
        /// Shows the face count pane and reloads the face gallery.
        /// </summary>
        public override async void ViewAppeared()
        {
            // The face count pane is created in ViewAppearing, so that must have run first. The
            // gallery reload starts only after this navigation completes.
            await NavigationService.Navigate(this.peopleDetailsFaceCountPaneViewModel);
            ReloadFaceGallery();
        }

        /// <summary>
        /// Fills the face gallery with the faces of the current page.
        /// </summary>
        /// <param name="loadThumbnails">True to load the thumbnails of the faces.</param>
        private void LoadNavigatedPage(bool loadThumbnails = false)
        {
            // The page is rebuilt from scratch on every call.
            this.FaceGalleryItemViewModels.Clear();

            // Without thumbnails the scope is null, and C# treats using on null as a no-op.
            using (var scope = loadThumbnails ? DbContextScopeFactory.CreateReadOnly() : null)
            {
                foreach (TrackedFace face in this.facesViewWindow)
                {
                    var viewModel = this.GetPeopleDetailsFaceGalleryItemViewModelFor(face);

                    if (loadThumbnails && face.ThumbnailId.HasValue)
                    {
                        viewModel.Thumbnail = ThumbnailService.Find(face.ThumbnailId.Value);
                    }

                    // Selection is matched by face Id rather than by instance, because each
                    // rebuild creates new item objects.
                    foreach (var selectedViewModel in this.selectedFaceGalleryItemViewModels)
                    {
                        if (face.Id == selectedViewModel.Face.Id)
                        {
                            viewModel.Selected = true;
                        }
                    }

                    this.FaceGalleryItemViewModels.Add(viewModel);
                }

                if (Logger.IsTraceEnabled)
                    Logger.Trace("LoadNavigatedPage() - Count={0}", this.FaceGalleryItemViewModels.Count);
            }

            // The page number may have changed in UpdateCluster, so bound views are notified after
            // the items are in place.
            this.RaisePropertyChanged(nameof(CurrentPageNumber));
            this.peopleDetailsFaceCountPaneViewModel?.UpdateCount();
        }

        /// <summary>
        /// Returns null when the face has no thumbnail id; otherwise builds the item with the
        /// thumbnail from ThumbnailService.GetThumbnail.
        /// </summary>
        private PeopleDetailsFaceGalleryItemViewModel GetPeopleDetailsFaceGalleryItemViewModelFor(TrackedFace face, TrackedPerson person)
        {
            PeopleDetailsFaceGalleryItemViewModel viewModel = null;

            if (face.ThumbnailId.HasValue)
            {
                var thumbnail = this.ThumbnailService.GetThumbnail(face.ThumbnailId.Value);
                viewModel = new PeopleDetailsFaceGalleryItemViewModel(person, face, thumbnail, this);
            }

            return viewModel;
        }

        private PeopleDetailsFaceGalleryItemViewModel GetPeopleDetailsFaceGalleryItemViewModelFor(TrackedFace face)
        {
            // Takes the person from the shared People dictionary; the face must have a PersonId.
            var person = NordetiaDataProvider.People[face.PersonId.Value];

            return GetPeopleDetailsFaceGalleryItemViewModelFor(face, person);
        }

        /// <summary>
        /// Updates the cluster face item view model collection.
        /// </summary>
        private void UpdateCluster()
        {
            Logger.Trace("UpdateCluster()");

            // The old window is unsubscribed and disposed before a new one replaces it.
            DisposeFaceViewWindow();
            // The helper picks the page to show from the current page, page size, screen-size
            // flag, selection and full view. Its result replaces currentPageNumber.
            var page = SelectionIndexHelper.FindGalleryFaceSlotIndex(currentPageNumber, maxFaceDisplay, ScreenSizeChanged, selectedFaceGalleryItemViewModels, facesView);
            // The window starts at page × MaxFaceDisplay. Example: page 2 with 20 faces per page
            // shows view positions 40 to 59.
            this.facesViewWindow = new EntityCollectionViewWindow<TrackedFace>(facesView, MaxFaceDisplay, page * MaxFaceDisplay);
            this.currentPageNumber = page;
            // Subscribed only after the window exists, so the initial fill is done by
            // LoadNavigatedPage rather than by events.
            this.facesViewWindow.CollectionChanged += this.FacesViewWindow_CollectionChanged;

            if (Logger.IsTraceEnabled)
                Logger.Trace("UpdateCluster() - done");
        }

        /// <summary>
        /// Disposes the window along with the view, because the window reads from it.
        /// </summary>
        private void DisposeFaceView()
        {
            DisposeFaceViewWindow();

            if (this.facesView != null)
            {
                this.facesView.Dispose();
                this.facesView = null;
            }
        }

        private void DisposeFaceViewWindow()
        {
            if (this.facesViewWindow != null)
            {
                // Detached before disposal so the dispose cannot raise events into the handler.
                this.facesViewWindow.CollectionChanged -= this.FacesViewWindow_CollectionChanged;
                this.facesViewWindow.Dispose();
                this.facesViewWindow = null;
            }
        }

        private void ForceScreenSizeChange()
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace("ForceScreenSizeChange(), initialized={0}", viewAppeared);

            // Before appearance nothing is rebuilt; the reload in ViewAppeared picks up the new
            // page size.
            if (viewAppeared)
            {
                currentPageNumber = 0;
                ReloadFaceGallery();
            }

            if (Logger.IsTraceEnabled)
                Logger.Trace("ForceScreenSizeChange() - done");
        }

        /// <summary>
        /// The order is fixed: a new window, then items from it, then the row count, which depends
        /// on the item count.
        /// </summary>
        private void ReloadFaceGallery()
        {
            UpdateCluster();
            LoadNavigatedPage(false);
            UpdateNumberOfClusters();
        }

        private void NextPage()
        {
            int newPage = this.CurrentPageNumber + 1;

            // Wraps to the first page past the end. Example with 45 faces and 20 per page: page 1
            // goes to 2 (40 < 45), and page 2 goes to 0 (60 ≥ 45).
            if (newPage * MaxFaceDisplay >= facesView.Count)
            {
                newPage = 0;
            }

            this.currentPageNumber = newPage;
            // Paging clears the whole selection before the new page is built.
            DeselectAllFaceGalleryItemViewModels();

            ReloadFaceGallery();
        }

        private void PreviousPage()
        {
            int newPage = this.CurrentPageNumber - 1;

            if (newPage < 0)
            {
                // Wraps to the last page. Example: 45 faces at 20 per page gives (44)/20 = 2. With
                // no faces, -1/20 truncates to page 0.
                newPage = (facesView.Count - 1) / MaxFaceDisplay; // last page
            }
            else if (newPage * MaxFaceDisplay >= facesView.Count)
            {
                // Covers a stale page number past the end. Example: from page 4 with 45 faces,
                // page 3 would start at 60 ≥ 45, so the page goes to 0.
                newPage = 0;
            }

            this.currentPageNumber = newPage;
            DeselectAllFaceGalleryItemViewModels();

            ReloadFaceGallery();
        }

        /// <summary>
        /// Sets the currently selected face.
        /// </summary>
        /// <param name="direction">The direction from the current selected face, wrapping around at the ends.</param>
        private void SetSelectedFace(FaceSelectionDirection direction)
        {
            // Vertical moves need one selected face, more than one item and more than one row.
            // With nothing selected, Up starts at the last item and Down at the first. With
            // several faces selected, nothing happens.
            if (direction == FaceSelectionDirection.Up || direction == FaceSelectionDirection.Down)
            {
                if (this.FaceGalleryItemViewModels.Count > 1 && this.selectedFaceGalleryItemViewModels.Count == 1 && this.numberOfClusters > 1)
                {
                    int index = this.FindSelectedIndex();
                    // The row and column arithmetic, including wrap-around, is done by the
                    // FaceSelection helper from the item count, faces per row, row count and
                    // current index.
                    var toindex = Nordetia.Core.Utility.FaceSelection.VerticalFaceSelection(direction, this.FaceGalleryItemViewModels.Count, facesByRow, numberOfClusters, index);
                    // Deselect before toggle: the toggle then always selects, even when the helper
                    // returns the same index.
                    this.DeselectViewModel(this.FaceGalleryItemViewModels[index]);
                    this.ToggleFaceSelection(this.FaceGalleryItemViewModels[toindex]);
                }
                else
                {
                    if (this.FaceGalleryItemViewModels.Count > 0 && this.selectedFaceGalleryItemViewModels.Count == 0)
                    {
                        if (direction == FaceSelectionDirection.Up)
                        {
                            this.ToggleFaceSelection(this.FaceGalleryItemViewModels[this.FaceGalleryItemViewModels.Count - 1]);
                        }
                        else
                        {
                            this.ToggleFaceSelection(this.FaceGalleryItemViewModels[0]);
                        }

                    }
                }
            }
            else
            {
                // Horizontal moves need one selected face and more than one item. With nothing
                // selected, Left starts at the last item and Right at the first.
                if (this.FaceGalleryItemViewModels.Count > 1 && this.selectedFaceGalleryItemViewModels.Count == 1)
                {
                    int index = this.FindSelectedIndex();
                    int toIndex = Nordetia.Core.Utility.FaceSelection.HorizontalFaceSelection(direction, this.FaceGalleryItemViewModels.Count, index);
                    this.DeselectViewModel(this.FaceGalleryItemViewModels[index]);
                    this.ToggleFaceSelection(this.FaceGalleryItemViewModels[toIndex]);
                }
                else
                {
                    if (this.FaceGalleryItemViewModels.Count > 0 && this.selectedFaceGalleryItemViewModels.Count == 0)
                    {
                        if (direction == FaceSelectionDirection.Left)
                        {
                            this.ToggleFaceSelection(this.FaceGalleryItemViewModels[this.FaceGalleryItemViewModels.Count - 1]);
                        }
                        else
                        {
                            this.ToggleFaceSelection(this.FaceGalleryItemViewModels[0]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Index of the first item whose Selected flag is set. With no selected item it returns 0,
        /// which cannot be told apart from the first item being selected.
        /// </summary>
        private int FindSelectedIndex()
        {
            int index = 0;

            foreach (var face in this.FaceGalleryItemViewModels)
            {
                if (face.Selected)
                {
                    return index;
                }

                ++index;
            }

            return 0;
        }

        /// <summary>
        /// Sets the first face as selected.
        /// </summary>
        public void SetFirstFaceSelected()
        {
            // Deselects the first selected item, or item 0 if none is selected, then toggles item
            // 0 into the selection. Selected items after the first one stay selected.
            if (this.FaceGalleryItemViewModels.Count > 0)
            {
                this.DeselectViewModel(this.FaceGalleryItemViewModels[this.FindSelectedIndex()]);
                this.ToggleFaceSelection(this.FaceGalleryItemViewModels[0]);
            }
        }

        private void UpdateNumberOfClusters()
        {
            if (this.FaceGalleryItemViewModels.Count > 0 && facesByRow > 0)
            {
                // Ceiling division: 20 items at 6 per row gives 3 + 1 = 4 rows, and 18 items gives
                // 3. With no items, or facesByRow still 0, the previous value is kept.
                if (this.FaceGalleryItemViewModels.Count % facesByRow != 0)
                {
                    this.numberOfClusters = (this.FaceGalleryItemViewModels.Count / facesByRow) + 1;
                }
                else
                {
                    this.numberOfClusters = this.FaceGalleryItemViewModels.Count / facesByRow;
                }
            }
        }

        /// <summary>
        /// Moves back to Peoples workspace.
        /// </summary>
        private void MoveToPreviousView()
        {
            // The navigation task is not awaited, so the command returns straight away.
            NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel));
        }

        private void EnableEditNameContext()
        {
            EnableEditName();
        }

        private void DisableEditNameContext()
        {
            DisableEditName();
        }

        private async void ConfirmEditNameContext()
        {
            await ConfirmEditNameAsync();
        }

        private async Task ConfirmEditNameAsync()
        {
            try
            {
                // Stripping of white spaces from the start and end values
                var newName = this.EditNameText?.Trim();

                // Checking if the name is different from the previous one
                if (string.IsNullOrEmpty(newName) || newName == this.Person.Name)
                {
                    return;
                }

                // Checking for conflict with other people's name
                Person duplicatePersonEntity = await PeopleService.GetPersonWithNameAsync(newName);

                // Another person already has this name, so the user is alerted and nothing is
                // renamed.
                if (duplicatePersonEntity != null && duplicatePersonEntity.Id != this.Person.Id)
                {
                    DialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.PersonEditName_DuplicateName);
                    return;
                }

                // Runs when no one has the name, or when the match is this same person.
                if (duplicatePersonEntity == null || duplicatePersonEntity.Id == this.Person.Id)
                {
                    var command = new ChangePersonNameCommand(this.Person.Id, newName);
                    await CommandManager.Execute(command);

                    // Reloads the gallery once the rename command has finished.
                    ReloadFaceGallery();
                }
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so the editor always
                // closes after a confirm.
                this.IsEditNameEnabled = false;
            }
        }

        private void EnableEditName()
        {
            // Starts editing from the stored name, dropping any text left from an earlier edit.
            this.EditNameText = this.Person.Name;
            IsEditNameEnabled = true;
        }

        private void DisableEditName()
        {
            this.IsEditNameEnabled = false;
        }

        private async void DeleteSelectedFaces()
        {
            // async void wrapper so the parameterless command can run the async delete.
            await DeleteFaces();
        }

        /// <summary>
        /// Marks the unselected faces as selected.
        /// </summary>
        private void SelectAllFaceGalleryItemViewModels()
        {
            // Only items on the current page are added; faces on other pages are not touched.
            foreach (var face in this.FaceGalleryItemViewModels)
            {
                this.SelectAndPreselect(face);
            }

            this.isAtLeastOneFaceSelected = this.selectedFaceGalleryItemViewModels.Count > 0;

            UpdateFaceGalleryItemSelections();
        }

        private void DeselectAllFaceGalleryItemViewModels()
        {
            // Each pass removes the first member of the set. Every member has Selected true, so
            // DeselectViewModel always shrinks the set and the loop ends.
            while (this.selectedFaceGalleryItemViewModels.Count > 0)
            {
                PeopleDetailsFaceGalleryItemViewModel viewModel = this.selectedFaceGalleryItemViewModels.First();
                this.DeselectViewModel(viewModel);
            }

            this.lastSelectedFaceGalleryItemViewModel = null;

            UpdateFaceGalleryItemSelections();
        }

        /// <summary>
        /// Replaces the current selection with the given face, or clears it when no face is given.
        /// </summary>
        /// <param name="faceViewModel">The face to select, or null.</param>
        public void ReplaceSelectedFaces(PeopleDetailsFaceGalleryItemViewModel faceViewModel)
        {
            // Clears the flags of items on the current page, then empties the whole set, including
            // members from other pages.
            foreach (var viewModel in this.FaceGalleryItemViewModels)
            {
                if (viewModel.Selected)
                {
                    viewModel.Selected = false;
                }
            }

            this.selectedFaceGalleryItemViewModels.Clear();

            // A null argument, as passed by ClearSelectionsCommand, just leaves the selection
            // empty.
            if (faceViewModel != null)
            {
                SelectAndPreselect(faceViewModel);
                // The replacement face becomes the new anchor for range selection.
                UpdateLastSelectedFaceViewModel(faceViewModel);
            }

            this.OnPeopleChooserVisibilityChange();
            this.UpdateFaceGalleryItemSelections();
        }

        /// <summary>
        /// Removes the selected faces, and the given one, from the person.
        /// </summary>
        /// <param name="selectedViewModel">An additional face to disassociate, or null.</param>
        internal async Task DisassociateFaceAsync(PeopleDetailsFaceGalleryItemViewModel selectedViewModel)
        {
            // The given face joins the selection so it is included in the command, even if it was
            // not selected before.
            if (selectedViewModel != null && !this.selectedFaceGalleryItemViewModels.Contains(selectedViewModel))
            {
                this.selectedFaceGalleryItemViewModels.Add(selectedViewModel);
            }

            // Sends the ids of every selected face, not only those on the current page.
            var command = new DisassociateFacesCommand(this.selectedFaceGalleryItemViewModels.Select(face => face.Face.Id).ToArray());
            await CommandManager.Execute(command);

            // The set is emptied after the command, but the items' Selected flags are not reset
            // here.
            this.selectedFaceGalleryItemViewModels.Clear();
            this.PhotoDetailsPaneViewModel.Clear();
            HidePersonChooser();
        }

        /// <summary>
        /// Selects every item from the anchor to the clicked item, both ends included, in either
        /// order, and adds to any existing selection. The anchor itself is not moved. If the anchor
        /// is not on the page, the range runs from the clicked item to the end of the page.
        /// </summary>
        public void ApplyRangeSelection(PeopleDetailsFaceGalleryItemViewModel selectedViewModel)
        {
            if (this.lastSelectedFaceGalleryItemViewModel == null) // Method should not be called by design
            {
                return;
            }

            // The range is marked while exactly one of the two boundaries has been passed, which
            // works whichever of them comes first in the gallery. The second boundary is also
            // marked, and then the loop stops. When the clicked face is the reference face itself,
            // both boundaries are passed at once, so it is marked on its own and the loop stops.
            bool anchorPassed = false;
            bool clickedFacePassed = false;

            // Example with items A B C D E, anchor B and click D: A is skipped, B, C and D are
            // selected, and the loop stops at D. With anchor D and click B the result is the same.
            foreach (var viewModel in this.FaceGalleryItemViewModels)
            {
                // If the acquired thumbnail is the last touched
                if (viewModel == selectedViewModel)
                {
                    clickedFacePassed = true;
                    anchorPassed |= viewModel == this.lastSelectedFaceGalleryItemViewModel;
                }
                // If the acquired thumbnail is the reference for marking range
                else if (viewModel == this.lastSelectedFaceGalleryItemViewModel)
                {
                    anchorPassed = true;
                }

                // Mark everything between both boundaries
                if (anchorPassed != clickedFacePassed)
                {
                    SelectAndPreselect(viewModel);
                }
                // The second boundary ends the range
                else if (anchorPassed && clickedFacePassed)
                {
                    SelectAndPreselect(viewModel);
                    break;
                }
            }

            this.OnPeopleChooserVisibilityChange();
            UpdateFaceGalleryItemSelections();
        }

        public void ToggleFaceSelection(PeopleDetailsFaceGalleryItemViewModel face)
        {
            // Deselecting leaves the anchor where it is; only selecting moves it.
            if (face.Selected == true)
            {
                DeselectViewModel(face);
            }
            else
            {
                SelectAndPreselect(face);
                UpdateLastSelectedFaceViewModel(face);
            }
            this.OnPeopleChooserVisibilityChange();
            UpdateFaceGalleryItemSelections();
        }

        public async Task DeleteFaces()
        {
            // Ids come from the whole selection, which can span pages.
            var selectedFacesIds = this.selectedFaceGalleryItemViewModels.Select(face => face.Face.Id).ToArray();

            var command = new DeleteFacesCommand(selectedFacesIds);

            bool result = await CommandManager.Execute(command);

            if (result == true)
            {
                // After a successful delete the set is emptied while item flags are left as they
                // are.
                selectedFaceGalleryItemViewModels.Clear();

                // If all face viewModels are gone, leave the current page
                if (FaceGalleryItemViewModels.All(f => f.Face.Deleted))
                {
                    InvokeOnMainThread(() =>
                    {
                        NavigateToAllPeople();
                    }, waitUntilFinished: true);
                }
            }
        }

        /// <summary>
        /// Adds the face to the selection and deletes the selected faces.
        /// </summary>
        /// <param name="faceItemViewModel">The current selected face</param>
        public async Task DeleteFaces(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            // The context-menu face is added, so it is deleted along with whatever else was
            // selected.
            SelectAndPreselect(faceItemViewModel);
            await DeleteFaces();
        }

        public Task RegenerateFaceThumbnails(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            SelectAndPreselect(faceItemViewModel);

            //Regenerating the thumbnails should not be done on the UI thread
            var faceIds = this.selectedFaceGalleryItemViewModels.Select((item) => item.Face.Id).ToArray();
            return Task.Run(async () =>
            {
                try
                {
                    var command = new RegenerateFaceThumbnailCommand(faceIds);
                    await CommandManager.Execute(command);
                }
                catch (Exception e)
                {
                    // Failures are logged only; the caller's task still completes normally.
                    Logger.Error(e, "error while regenerating face thumbnail command");
                }

                // Runs on the background thread, after the command or after its failure.
                PhotoDetailsPaneViewModel.Clear();
            });
        }
        /// <summary> 
        /// Exports the thumbnails of all selected faces.
        /// </summary>
        /// <param name="faceItemViewModel">The current selected face</param>
        /// <param name="personName">The person name.</param>
        public async Task ExportFaceThumbnails(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel, string personName)
        {
            SelectAndPreselect(faceItemViewModel);

            var faceIds = this.selectedFaceGalleryItemViewModels.Select((item) => item.Face.Id).ToArray();

            // Returns early when no folder is chosen; the context-menu face stays in the
            // selection.
            var folderPath = this.PhotoExportService.ChooseDestinationFolder();
            if (String.IsNullOrEmpty(folderPath))
            {
                Logger.Warn("Export Face Thumbnails - No folder selected");
                return;
            }

            try
            {
                // The last argument is passed as null.
                var command = new ExportFaceThumbnailsCommand(faceIds, personName, folderPath, null);
                await CommandManager.Execute(command);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Export Face Thumbnails - The following error occurred: {}");
            }
        }

        /// <summary>
        /// Tags the selected faces for face recognition.
        /// </summary>
        public Task TagForFaceRecognition(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            SelectAndPreselect(faceItemViewModel);

            // The face list is captured before Task.Run, so the selection can change without
            // affecting the command.
            var faces = this.selectedFaceGalleryItemViewModels.Select(selectedFace => selectedFace.Face).ToList();

            return Task.Run(async () =>
            {
                try
                {
                    var command = new TagForFaceRecognitionCommand(faces);
                    await CommandManager.Execute(command);
                }
                catch (Exception e)
                {
                    // Tagging failures are logged, and the returned task completes without an
                    // error.
                    Logger.Error(e, "error while tagging face as recognized by user");
                }
            });
        }

        public Task UntagForFaceRecognition(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            SelectAndPreselect(faceItemViewModel);

            // Same pattern as tagging: snapshot first, then run the command in the background with
            // failures logged.
            var faces = this.selectedFaceGalleryItemViewModels.Select(selectedFace => selectedFace.Face).ToList();

            return Task.Run(async () =>
            {
                try
                {
                    var command = new UntagForFaceRecognitionCommand(faces);
                    await CommandManager.Execute(command);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "error while un-tagging face as recognized by user");
                }
            });
        }

        /// <summary>
        /// Adds the face to the set and sets its flag together, and does nothing for a face already
        /// selected. It does not move the anchor or refresh the pane; callers do that.
        /// </summary>
        private void SelectAndPreselect(PeopleDetailsFaceGalleryItemViewModel face)
        {
            if (!face.Selected)
            {
                selectedFaceGalleryItemViewModels.Add(face);
                face.Selected = true;
            }
        }

        private void UpdateLastSelectedFaceViewModel(PeopleDetailsFaceGalleryItemViewModel faceViewModel)
        {
            this.lastSelectedFaceGalleryItemViewModel = faceViewModel;
        }

        /// <summary>
        /// The opposite of SelectAndPreselect: clears the flag and removes the face from the set,
        /// and only if it was selected.
        /// </summary>
        private void DeselectViewModel(PeopleDetailsFaceGalleryItemViewModel faceViewModel)
        {
            if (faceViewModel.Selected)
            {
                selectedFaceGalleryItemViewModels.Remove(faceViewModel);
                faceViewModel.Selected = false;
            }
        }

        private void UpdateFaceGalleryItemSelections()
        {
            // Gathers the images of all selected faces and hands them to the photo details pane.
            ISet<NordetiaImage> selectedImages = new HashSet<NordetiaImage>();

            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (PeopleDetailsFaceGalleryItemViewModel faceGalleryItemViewModel in this.selectedFaceGalleryItemViewModels)
                {
                    var nordetiaImageIdNullable = faceGalleryItemViewModel.Face.NordetiaImageId;
                    if (nordetiaImageIdNullable.HasValue)
                    {
                        // Waits for each image lookup through Result before going on.
                        NordetiaImage nordetiaImage = NordetiaImageService.GetNordetiaImageFiles(nordetiaImageIdNullable.Value).Result;
                        selectedImages.Add(nordetiaImage);
                    }
                }

                this.PhotoDetailsPaneViewModel.UpdateDisplayedImages(selectedImages);
            }

            // With exactly one selected face, that face is highlighted in the pane. With none or
            // several, highlights are cleared and the person chooser is hidden, so selecting a
            // second face closes the chooser.
            if (this.selectedFaceGalleryItemViewModels.Count == 1)
            {
                TrackedFace currentlySelectedFace = this.selectedFaceGalleryItemViewModels.FirstOrDefault().Face;
                this.PhotoDetailsPaneViewModel.ToggleFaceSelected(currentlySelectedFace, true);
            }
            else
            {
                this.PhotoDetailsPaneViewModel.ClearSelectedFaces();
                this.HidePersonChooser();
            }

            this.isAtLeastOneFaceSelected = this.selectedFaceGalleryItemViewModels.Count > 0;
        }


        public void ReassignFaceAndAddToSelections(PeopleDetailsFaceGalleryItemViewModel face)
        {
            // Adds the face and opens the chooser without refreshing the pane.
            SelectAndPreselect(face);
            DisplayPersonChooser();
        }

        private void OnPeopleChooserVisibilityChange()
        {
            // Does nothing until the chooser has been created; after that it keeps the chooser's
            // count equal to the selection size.
            if (this.personChooserViewModel != null)
            {
                this.personChooserViewModel.SelectionCount = this.selectedFaceGalleryItemViewModels.Count;
                this.isAtLeastOneFaceSelected = this.selectedFaceGalleryItemViewModels.Count > 0;
            }
        }

        /// <summary>
        /// Makes the given face the thumbnail of the person.
        /// </summary>
        /// <param name="face">The face to use as thumbnail.</param>
        internal async Task ChangePersonThumbnailAsync(CommonFaceItemViewModel face)
        {
            // Expects a gallery item whose face has a thumbnail id. PersonView_CollectionChanged
            // moves the main-face marker when the person's thumbnail id changes.
            var changePersonThumbnailCommand = new ChangePersonThumbnailCommand(this.Person.Id, ((PeopleDetailsFaceGalleryItemViewModel)face).Face.ThumbnailId.Value);

            await CommandManager.Execute(changePersonThumbnailCommand);
        }

        /// <summary>
        /// Tells the user that the face cannot be tagged as a favourite for face recognition.
        /// </summary>
        internal void ShowFaceNotEligibleMessage()
        {
            DialogService.AlertDialog(Strings.FaceGalleryItem_NotEligibleMessage);
        }

        /// <summary>
        /// The number of the person's faces, not deleted, that are tagged for face recognition.
        /// </summary>
        internal int GetSuggestionCandidateCount()
        {
            if (this.Person == null) return 0;
            // Counts over every face in the shared dictionary, not just the current page.
            return NordetiaDataProvider.Faces.Values.Count(f => f.PersonId == this.Person.Id && !f.Deleted && f.SuggestionCandidate);
        }

        /// <summary>
        /// Turns a detected face into a manual one, then opens it for editing.
        /// </summary>
        internal async Task ConvertFaceToManual(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel?.Face == null) return;

            var command = new ConvertFaceToManualCommand(new[] { faceItemViewModel.Face.Id });
            // The face is opened for editing only when the conversion command reports success.
            if (await CommandManager.Execute(command))
            {
                await EditManualFace(faceItemViewModel);
            }
        }

        /// <summary>
        /// Manual faces are edited in the photo viewer, so the face becomes the only selection and its
        /// photo is opened there.
        /// </summary>
        internal Task EditManualFace(PeopleDetailsFaceGalleryItemViewModel faceItemViewModel)
        {
            if (faceItemViewModel?.Face == null) return Task.CompletedTask;

            // Makes this face the only selection, so the viewer opens just its photo.
            ReplaceSelectedFaces(faceItemViewModel);
            DisplaySelectedInPhotoViewer();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the photos of the selected faces in the photo viewer.
        /// </summary>
        public async void DisplaySelectedInPhotoViewer()
        {
            // Sorting by face Id decides which face represents a photo that holds several selected
            // faces: the lowest id wins.
            var selectedFaces = this.selectedFaceGalleryItemViewModels.Select(vm => vm.Face).OrderBy(f => f.Id).ToList();

            var selectedImageFiles = new List<ImageFile>();
            var selectedFaceIds = new Dictionary<long, long>();

            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var face in selectedFaces)
                {
                    var nordetiaImageId = face.NordetiaImageId;
                    if (!nordetiaImageId.HasValue) continue;

                    var nordetiaImage = await this.NordetiaImageService.GetNordetiaImageFiles(nordetiaImageId.Value);
                    // Only the first file of each image is opened.
                    var imageFile = nordetiaImage?.ImageFiles.FirstOrDefault();

                    if (nordetiaImage != null && imageFile != null)
                    {
                        // Keeps one entry per image. Example: faces 3 and 7 both on image 50 give
                        // the map {50 → 3} and one file.
                        if (!selectedFaceIds.ContainsKey(nordetiaImage.Id))
                        {
                            selectedFaceIds.Add(nordetiaImage.Id, face.Id);
                            selectedImageFiles.Add(imageFile);
                        }
                    }
                }
            }

            // Nothing is opened when no selected face has a usable image file.
            if (selectedImageFiles.Any())
            {
                var photoViewerViewModelParams = new PhotoViewerViewModelParams()
                {
                    ImageFiles = selectedImageFiles,
                    SelectedFaceIds = selectedFaceIds
                };

                await this.NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(photoViewerViewModelParams);
            }
        }

        #region Person chooser

        /// <summary>
        /// Shows the person chooser for the selected faces.
        /// </summary>
        public void DisplayPersonChooser()
        {
            // The chooser is created and subscribed once and then reused for later shows until
            // ViewDisappearing releases it.
            if (this.PersonChooserViewModel == null)
            {
                this.PersonChooserViewModel = MvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(PersonChooserViewModel)), null) as PersonChooserViewModel;
                this.PersonChooserViewModel.DisplayDeleteOption = true;
                this.PersonChooserViewModel.Cancelled += this.OnPersonChooserCancel;
                this.PersonChooserViewModel.CreateNewPersonRequested += this.OnPersonChooserCreateNewPerson;
                this.PersonChooserViewModel.AssignRequested += this.OnPersonChooserAssign;
                this.PersonChooserViewModel.UnassignRequested += this.OnPersonChooserUnassign;
                this.PersonChooserViewModel.DeleteRequested += this.OnPersonChooserDelete;
            }

            // Every show refreshes the popular people list and resets the chooser before it
            // becomes visible.
            PopularPeopleService.UpdatePopularPeopleList();
            this.PersonChooserViewModel.ResetState();

            OnPeopleChooserVisibilityChange();

            PersonChooserVisible = true;
        }

        private async Task OnPersonChooserDelete(object sender, EventArgs e)
        {
            // Deletes every selected face, empties the set and hides the chooser without clearing
            // the photo details pane.
            var command = new DeleteFacesCommand(selectedFaceGalleryItemViewModels.Select(x => x.Face.Id).ToArray());
            await CommandManager.Execute(command);

            this.selectedFaceGalleryItemViewModels.Clear();
            PersonChooserVisible = false;
        }

        private async Task OnPersonChooserUnassign(object sender, EventArgs e)
        {
            // A null argument means only the current selection is disassociated. That call already
            // clears the pane and hides the chooser.
            await DisassociateFaceAsync(null);
            this.PhotoDetailsPaneViewModel.Clear();
            HidePersonChooser();
        }

        private async Task OnPersonChooserAssign(object sender, EventArgs e)
        {
            var selectedPerson = this.PersonChooserViewModel.GetSelectedPerson();
            if (selectedPerson != null)
            {
                // Faces are assigned by the chosen person's name. With no person chosen, nothing
                // is sent, but the cleanup below still runs.
                var command = new AssociateFacesToPersonCommand(this.selectedFaceGalleryItemViewModels.Select(selectedFace => selectedFace.Face.Id).ToArray(), selectedPerson.Name);
                await CommandManager.Execute(command);
            }

            this.PhotoDetailsPaneViewModel.Clear();
            this.selectedFaceGalleryItemViewModels.Clear();
            HidePersonChooser();
        }

        private async Task OnPersonChooserCreateNewPerson(object sender, EventArgs e)
        {
            var personName = this.PersonChooserViewModel.PersonName;
            // An empty name sends no command, and the selection and chooser are still cleared.
            if (!String.IsNullOrEmpty(personName))
            {
                var command = new AssociateFacesToPersonCommand(this.selectedFaceGalleryItemViewModels.Select(selectedFace => selectedFace.Face.Id).ToArray(), personName);
                await CommandManager.Execute(command);
            }

            this.PhotoDetailsPaneViewModel.Clear();
            this.selectedFaceGalleryItemViewModels.Clear();
            HidePersonChooser();
        }

        private Task OnPersonChooserCancel(object sender, EventArgs e)
        {
            // Clears flags, set and anchor, and refreshes the pane, before hiding the chooser.
            DeselectAllFaceGalleryItemViewModels();
            HidePersonChooser();

            return Task.CompletedTask;
        }

        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }

        #endregion Person chooser

        #endregion Public Methods

        #region HelperMethods
        /// <summary>
        /// async void so it can be called from the synchronous main-thread callback in DeleteFaces.
        /// </summary>
        private async void NavigateToAllPeople()
        {
            await this.NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel));
        }

        private ISet<long> GetPhotoIdsForPhotoViewer()
        {
            // Composes a set with all photo ids of the selected faces for the photo viewer
            return new HashSet<long>(
                    this.selectedFaceGalleryItemViewModels
                    .Where(vm => vm.Face.NordetiaImageId.HasValue)
                    .Select(vm => vm.Face.NordetiaImageId.Value)
                    .Distinct()
                    .ToList()
                );
        }

        public override void PrepareParametersToPassover()
        {
            // Stored under the photo-viewer option key for the next view in the navigation.
            ParametersToPassover.Add(PeopleDetailsFaceGalleryViewModelOptions.PhotoIdsForPhotoViewer, this.GetPhotoIdsForPhotoViewer());
        }

        private void SearchPersonInSearchView()
        {
            SearchInSearchView();
        }

        private void SortFavView()
        {
            SortFavFaces();
        }

        private void SearchInSearchView()
        {
            // Opens the search workspace with this person's current name as the only included
            // person.
            var searchViewModelParams = new SearchViewModelParameters()
            {
                IncludedPeople = new List<string>() { Person.Name }
            };

            this.NordetiaNavigationService.NavigateToWorkspace<SearchViewModelParameters>(typeof(SearchViewModel), searchViewModelParams);
        }

        private void SortFavFaces()
        {
            // The current flag is used and then flipped. Since ViewAppearing built the view with
            // the thumbnail face first, the first call drops that key and the second puts it back.
            // The page number is kept, and the row count is not recomputed.
            SetFaceView(atFavouriteState);
            UpdateCluster();
            LoadNavigatedPage(false);
            atFavouriteState = !atFavouriteState;
        }

        #endregion HelperMethods
    }
}
