/*
 * Drives the People workspace: a paged gallery of identified people, filtered by name and by an
 * optional group, plus a strip of person groups with its own text filter. ViewAppearing builds the
 * state in a fixed order: it restores the filters, builds the filtered people and group views,
 * applies the stored sort, clamps the restored page and fills both galleries. Later changes come
 * from the people page window's CollectionChanged events, from published entity changes and from
 * the filter, sort and paging setters, and most of these end in PopulatePeople and PopulateGroups.
 * Selected faces live both in a HashSet and in each item's Selected flag, and the selection
 * methods keep the two in step. Edits such as delete, merge, export and group changes run through
 * CommandManager commands. ViewDisappearing disposes the views and unsubscribes from events.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Entity;
using Nordetia.Core.Commands.People;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// ViewModel for "People" list.
    /// </summary>
    public class PeopleViewModel : WorkspaceViewModel<object, PeopleViewModelState>
    {
        #region Implicit Members
#pragma warning disable 414, 169

        /// <summary>
        /// Shared NLog logger for this class. Trace and debug calls in the collection-change
        /// handler are guarded by level checks, so their arguments are only formatted when that
        /// level is on.
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();

#pragma warning restore 414, 169
        #endregion // Implicit Members

        #region Fields

        private IThumbnailService thumbnailService;
        private IDialogService dialogService;
        private ILibraryService libraryService;
        private ILicenseManagerService licenseManagerService;
        private ISettingsService settingsService;
        private IPlatformRegistryService platformRegistryService;
        private IPhotoExportService photoExportService;
        /// <summary>
        /// Zero-based index of the displayed page. The window's first item is currentPageNumber *
        /// maxPeopleDisplay, so page 2 with a size of 20 starts at item 40.
        /// </summary>
        private int currentPageNumber = 0;
        /// <summary>
        /// Page size: how many people one page window holds. Changing it through MaxPeopleDisplay
        /// rebuilds the page.
        /// </summary>
        private int maxPeopleDisplay = 20;
        /// <summary>
        /// Faces the user has selected. Each entry added by the selection helpers also has its
        /// Selected flag set, and ClearSelections resets the flags before it empties the set.
        /// </summary>
        private HashSet<PeopleFaceGalleryItemViewModel> selectedPeople = new HashSet<PeopleFaceGalleryItemViewModel>();
        private PeopleCountPaneViewModel countPaneViewModel;
        /// <summary>
        /// Filtered and sorted view over all people. Its Count is the total used for paging, so it
        /// counts every person that passes the filter, not just one page.
        /// </summary>
        private EntityCollectionView<TrackedPerson> peopleView;
        /// <summary>
        /// Slice of peopleView holding one page. Its CollectionChanged events update
        /// FaceGalleryItemViewModels item by item.
        /// </summary>
        private EntityCollectionViewWindow<TrackedPerson> peopleViewWindow;
        private EntityCollectionView<TrackedPersonGroup> groupsView;
        /// <summary>
        /// Registry value name under which the index of the chosen sort category is stored for the
        /// current user.
        /// </summary>
        private const string PEOPLE_LIST_SORT_OPTION = "PLSO";
        private SortCategory selectedSortCategory;
        private string nameFilter = "";
        private string groupFilter = "";
        private TrackedPersonGroup selectedGroup;
        private bool _isInitialized;
        /// <summary>
        /// Token source of the most recent debounced name-filter refresh. Each new keystroke
        /// cancels the previous one, so only the last pending refresh can apply.
        /// </summary>
        private CancellationTokenSource nameFilterCancellationTokenSource;
        /// <summary>
        /// Cached order of group ids in the strip. Null means the order must be computed again the
        /// next time GetOrderedGroups runs.
        /// </summary>
        private List<long>? groupStripOrder;
        /// <summary>
        /// Group item currently shown as the drop target while people are dragged over the strip.
        /// At most one item has IsDropTarget set through the methods below.
        /// </summary>
        private PeopleGroupGalleryItemViewModel groupDropTarget;
        /// <summary>
        /// Read by UpdateFilledRows and by vertical keyboard movement. While it is 0, filledRows is
        /// not recomputed.
        /// </summary>
        public int facesByRow = 0; // Number of items to display in one row
        public int rowsByCluster = 0; // - numRows * facesByRow to find the number of face galley items to display
        /// <summary>
        /// Number of gallery rows in use, counting a partly filled last row. Vertical keyboard
        /// moves need more than one.
        /// </summary>
        private int filledRows;
        private bool isNavigateToSettingsPromptDisplayed;
        /// <summary>
        /// Thumbnail size of the Face.
        /// </summary>
        public double FaceThumbnailSizeW { get; set; }
        /// <summary>
        /// Height is the width plus half of it, so a width of 100 gives a height of 150.
        /// </summary>
        public double FaceThumbnailSizeH { get; set; }

        #endregion // Fields

        #region Constructor, and Overridables

        /// <summary>
        /// The services are stored for later use. The thumbnail size is read right away, so the
        /// size properties hold values even before the view first appears.
        /// </summary>
        public PeopleViewModel(IThumbnailService thumbnailService,
                               ILibraryService libraryService,
                               IDialogService dialogService,
                               ILicenseManagerService licenseManagerService,
                               ISettingsService settingsService,
                               IPlatformRegistryService platformRegistryService,
                               IPhotoExportService photoExportService)
        {
            Title = Strings.People_Title;

            this.thumbnailService = thumbnailService;
            this.libraryService = libraryService;
            this.dialogService = dialogService;

            // Chooses the top navigation view model type used with this workspace.
            topNavViewModelType = typeof(CommonTopNavViewModel);
            this.licenseManagerService = licenseManagerService;
            this.settingsService = settingsService;
            this.platformRegistryService = platformRegistryService;
            this.photoExportService = photoExportService;
            ReadFaceThumbnailSize();
        }

        /// <summary>
        /// Reads the face width from settings and derives the height from it, keeping a fixed 2:3
        /// aspect ratio.
        /// </summary>
        private void ReadFaceThumbnailSize()
        {
            var thumbnailSize = settingsService.GetSettings().FaceThumbnailWidthSetting;

            this.FaceThumbnailSizeW = thumbnailSize;
            this.FaceThumbnailSizeH = thumbnailSize + thumbnailSize / 2;
        }

        /// <summary>
        /// Compares against the stored width with a 0.5 tolerance, so a setting that differs by
        /// rounding alone causes no rebuild. Example: a stored width of 120 and a setting of 120.3
        /// return early, while 140 rereads the size.
        /// </summary>
        public void RefreshFaceThumbnailSize()
        {
            var settingsThumbnailSize = settingsService.GetSettings().FaceThumbnailWidthSetting;
            if (Math.Abs(this.FaceThumbnailSizeW - settingsThumbnailSize) < 0.5)
                return;
            ReadFaceThumbnailSize();
            // Only a live workspace is rebuilt. Both galleries are repopulated so their items are
            // created again after the new size is stored; before initialization, ViewAppearing
            // reads the size itself.
            if (_isInitialized)
            {
                PopulatePeople();
                PopulateGroups();
            }
        }

        /// <summary>
        /// Count pane shown with the gallery. It exists only between ViewAppearing and
        /// ViewDisappearing, so callers use null-conditional access.
        /// </summary>
        public PeopleCountPaneViewModel PeopleCountPaneViewModel
        {
            get
            {
                return countPaneViewModel;
            }
            private set
            {
                SetProperty(ref countPaneViewModel, value, nameof(PeopleCountPaneViewModel));
            }
        }

        /// <summary>
        /// When the workspace is hosted in its own window, the count pane is not navigated to. Rows
        /// are recounted because the gallery layout is known once the view has appeared.
        /// </summary>
        public override void ViewAppeared()
        {
            if (!IsDisplayedInSeparateWindow && PeopleCountPaneViewModel != null)
                this.NavigationService.Navigate(PeopleCountPaneViewModel);
            UpdateFilledRows();
        }

        /// <summary>
        /// The method is async void, so callers are not told when it finishes and an exception
        /// escapes to the synchronization context. The _isInitialized guard makes repeated
        /// appearances do nothing until ViewDisappearing resets it.
        /// </summary>
        public override async void ViewAppearing()
        {
            logger.Trace("ViewAppearing();");

            if (!_isInitialized)
            {
                //Preload people face thumbnail size
                ReadFaceThumbnailSize();

                // The flag is set early because the property getters raised during setup check it
                // and return false while it is unset.
                _isInitialized = true;

                // initialize the sort categories
                SortCategories = InitializePeopleSortCategories();

                // The filters are restored from workspace state before the views are built,
                // because InitializePeopleView and InitializeGroupsView take their predicates from
                // these fields.
                nameFilter = WorkspaceState.FilterText;
                await this.RaisePropertyChanged(() => NameFilter);
                await this.RaisePropertyChanged(() => HasActiveNameFilter);

                groupFilter = WorkspaceState.GroupFilterText;
                await this.RaisePropertyChanged(() => GroupFilter);
                await this.RaisePropertyChanged(() => HasActiveGroupFilter);

                InitializePeopleView();
                InitializeGroupsView();

                // GetPeopleSortOption indexes SortCategories, so it has to run after the
                // categories are built above.
                selectedSortCategory = GetPeopleSortOption();
                SortPeople(selectedSortCategory);
                SortGroups(selectedSortCategory);

                // The saved page is restored before the window is created, because
                // InitializePeopleViewWindow moves it back when fewer people now exist.
                CurrentPageNumber = WorkspaceState.CurrentPageNumber;
                InitializePeopleViewWindow();
                PopulatePeople();
                PopulateGroups();

                // The pane is created after both galleries are filled, so its first count sees the
                // populated data.
                PeopleCountPaneViewModel = new PeopleCountPaneViewModel(this);
                PeopleCountPaneViewModel.ViewAppearing();

                // An empty library turns on the prompt that sends the user to Settings.
                // LibraryAdded clears the prompt later.
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    if (libraryService.GetQueryable().Count() < 1)
                    {
                        IsNavigateToSettingsPromptDisplayed = true;
                    }
                }
                libraryService.LibraryAdded += LibraryService_LibraryAdded;

                // Subscribe for changes to People and Faces
                ApplicationManagerService.EntityChangesPublished += ApplicationManagerService_EntityChangesPublished;

                // Setup assigned fields directly, so bindings are told here about every derived
                // value that may have changed.
                await this.RaisePropertyChanged(() => SortCategories);
                await this.RaisePropertyChanged(() => SelectedSortCategory);
                await this.RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                await this.RaisePropertyChanged(() => IsEmptyFacesSearchMessageDisplayed);
                await this.RaisePropertyChanged(() => HasNoPeopleButAtLeastOneFaceMessageDisplayed);
                await this.RaisePropertyChanged(() => IsNavigateToSettingsPromptDisplayed);
                await this.RaisePropertyChanged(() => IsPageNavigationApplicable);
            }
        }

        /// <summary>
        /// Tears down in reverse of ViewAppearing. Resetting _isInitialized makes the next
        /// appearance rebuild everything.
        /// </summary>
        public override void ViewDisappearing()
        {
            logger.Trace("ViewDisappearing()");

            if (_isInitialized)
            {
                if (countPaneViewModel != null)
                {
                    countPaneViewModel.ViewDisappearing();
                    PeopleCountPaneViewModel = null;
                }

                // The window is cleared first because it wraps peopleView. ClearPeopleView clears
                // it again, which does nothing once the field is null.
                ClearPeopleViewWindow();
                ClearPeopleView();

                ClearGroupsView();

                libraryService.LibraryAdded -= LibraryService_LibraryAdded;

                // Unsubscribe for changes to People and Faces
                ApplicationManagerService.EntityChangesPublished -= ApplicationManagerService_EntityChangesPublished;

                _isInitialized = false;
            }
        }

        private void LibraryService_LibraryAdded(object sender, EventArgs e)
        {
            IsNavigateToSettingsPromptDisplayed = false;
        }

        /// <summary>
        /// Entity changes may arrive on any thread, so the refresh is marshalled to the main
        /// thread. Events that arrive after teardown are ignored.
        /// </summary>
        private void ApplicationManagerService_EntityChangesPublished(object sender, EventArgs e)
        {
            if (!_isInitialized) return;
            base.InvokeOnMainThread(() =>
            {
                try
                {
                    // The order matters. The selected group is refreshed first because the people
                    // filter copies its member ids. SortGroups also drops the cached strip order,
                    // so PopulateGroups orders the strip again. The window is rebuilt so the page
                    // number is clamped when people have been removed.
                    RefreshSelectedGroupFromProvider();
                    ApplyPeopleFilter();
                    SortGroups(selectedSortCategory);
                    InitializePeopleViewWindow();
                    PopulatePeople();
                    PopulateGroups();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "ApplicationManagerService_EntityChangesPublished failed while refreshing People workspace.");
                }
            }, true);
        }

        /// <summary>
        /// Keeps FaceGalleryItemViewModels in step with the page window incrementally. Whenever
        /// event arguments or indexes cannot be mapped onto the gallery, the handler falls back to
        /// a full PopulatePeople.
        /// </summary>
        private void PeopleViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A window that was replaced may still raise events. Only the current instance is
            // trusted, so a stale event cannot edit the gallery.
            if (!ReferenceEquals(sender, peopleViewWindow))
            {
                if (logger.IsDebugEnabled) logger.Debug("Ignoring stale PeopleViewWindow collection event from a previous window instance.");
                return;
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace("PeopleView_CollectionChanged");
                logger.Trace("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                logger.Trace("NumViewModels: {0}", FaceGalleryItemViewModels.Count);
            }

            try
            {
                // Update the People Constraint after every add/delete person
                if (licenseManagerService.HasPeopleCountConstraint())
                    licenseManagerService.UpdatePeopleCountConstraint();

                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:

                        // Add: each new person is inserted at NewStartingIndex + i. For example,
                        // two people added at index 3 go to positions 3 and 4. An index past the
                        // gallery's end, a non-person item or a person without a thumbnail
                        // triggers a full rebuild, and break leaves the loop, because the rebuild
                        // already covers the remaining items.
                        if (e.NewItems == null || e.NewStartingIndex < 0)
                        {
                            logger.Warn("PeopleView_CollectionChanged received invalid add args. Repopulating people view.");
                            PopulatePeople();
                            break;
                        }

                        for (int i = 0; i < e.NewItems.Count; ++i)
                        {
                            var person = e.NewItems[i] as TrackedPerson;
                            var newIdx = i + e.NewStartingIndex;

                            if (person == null || newIdx < 0 || newIdx > FaceGalleryItemViewModels.Count)
                            {
                                logger.Warn("PeopleView_CollectionChanged add index {0} invalid for view model count {1}. Repopulating people view.", newIdx, FaceGalleryItemViewModels.Count);
                                PopulatePeople();
                                break;
                            }

                            logger.Debug("PeopleView_CollectionChanged Adding '{0}'", person.Name);
                            var faceVM = CreatePeopleFaceGalleryItemViewModel(person);
                            if (faceVM == null)
                            {
                                PopulatePeople();
                                break;
                            }
                            FaceGalleryItemViewModels.Insert(newIdx, faceVM);
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:

                        // Remove: indexes are walked from the highest down, so each RemoveAt does
                        // not shift a position still to be removed. Two items removed from index 3
                        // are taken out at 4, then at 3.
                        if (e.OldItems == null || e.OldStartingIndex < 0)
                        {
                            logger.Warn("PeopleView_CollectionChanged received invalid remove args. Repopulating people view.");
                            PopulatePeople();
                            break;
                        }

                        for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; --i)
                        {
                            if (i < 0 || i >= FaceGalleryItemViewModels.Count)
                            {
                                logger.Warn("PeopleView_CollectionChanged remove index {0} invalid for view model count {1}. Repopulating people view.", i, FaceGalleryItemViewModels.Count);
                                PopulatePeople();
                                break;
                            }

                            var faceVM = FaceGalleryItemViewModels[i] as PeopleFaceGalleryItemViewModel;
                            logger.Debug("PeopleView_CollectionChanged Removing '{0}'", faceVM?.Person?.Name ?? "<unknown>");
                            FaceGalleryItemViewModels.RemoveAt(i);
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:

                        // Replace: the existing item is found by person id, not by position, and
                        // its Person is swapped in place, so the item object and its selection
                        // state are kept.
                        if (e.NewItems == null)
                        {
                            logger.Warn("PeopleView_CollectionChanged received invalid replace args. Repopulating people view.");
                            PopulatePeople();
                            break;
                        }

                        foreach (TrackedPerson person in e.NewItems)
                        {
                            if (person == null)
                            {
                                logger.Warn("PeopleView_CollectionChanged replace contained null person. Repopulating people view.");
                                PopulatePeople();
                                break;
                            }

                            var faceVM = FaceGalleryItemViewModels.Where(i => ((PeopleFaceGalleryItemViewModel)i).Person.Id == person.Id).FirstOrDefault() as PeopleFaceGalleryItemViewModel;

                            if (faceVM == null)
                            {
                                logger.Warn("PeopleView_CollectionChanged replace could not find person id {0} in current view models. Repopulating people view.", person.Id);
                                PopulatePeople();
                                break;
                            }

                            var oldPerson = faceVM.Person;
                            faceVM.Person = person;

                            // The thumbnail is reloaded only when the new person has a thumbnail
                            // id that differs from the old one, or the old person or item had
                            // none. A failed lookup keeps the existing image unless the item had
                            // no image at all.
                            if (person.ThumbnailId.HasValue && (!oldPerson.ThumbnailId.HasValue || oldPerson.ThumbnailId.Value != person.ThumbnailId.Value || faceVM.Thumbnail == null))
                            {
                                using (DbContextScopeFactory.CreateReadOnly())
                                {
                                    var thumbnailData = thumbnailService.Find(person.ThumbnailId.Value);
                                    if (thumbnailData != null || faceVM.Thumbnail == null)
                                        faceVM.Thumbnail = thumbnailData;
                                }
                            }
                        }

                        break;
                    // Move, Reset and any other action are not mapped item by item; the gallery is
                    // rebuilt from the window.
                    default:
                        PopulatePeople();
                        break;
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, "PeopleView_CollectionChanged Received bad arguments! View will be repopulated");
                PopulatePeople();
            }

            // These run on every path, including after a rebuild, because the count of shown faces
            // drives the empty-state messages, paging and the count pane.
            RaisePropertyChanged(() => this.IsPageNavigationApplicable);
            RaisePropertyChanged(() => this.AtLeastOneFace);
            RaisePropertyChanged(() => this.IsEmptyFacesMessageDisplayed);
            RaisePropertyChanged(() => this.HasNoPeopleButAtLeastOneFaceMessageDisplayed);
            RaisePropertyChanged(() => this.IsEmptyFacesSearchMessageDisplayed);

            countPaneViewModel?.UpdateCount();
        }

        #endregion // Constructor, and Overridables

        #region People view, group colleciton and filter

        /// <summary>
        /// Disposes the window before the view it wraps, then drops the view.
        /// </summary>
        private void ClearPeopleView()
        {
            ClearPeopleViewWindow();

            if (peopleView != null)
            {
                peopleView.Dispose();
                peopleView = null;
            }
        }

        /// <summary>
        /// The handler is detached before disposal, so the disposed window's teardown cannot reach
        /// the gallery.
        /// </summary>
        private void ClearPeopleViewWindow()
        {
            if (peopleViewWindow != null)
            {
                peopleViewWindow.CollectionChanged -= PeopleViewWindow_CollectionChanged;

                peopleViewWindow.Dispose();
                peopleViewWindow = null;
            }
        }

        /// <summary>
        /// The view starts with the current name filter and selected group. Sorting is applied
        /// separately through SortPeople.
        /// </summary>
        private void InitializePeopleView()
        {
            // create the people view
            peopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, GetCollectionViewFilter(nameFilter));
        }

        /// <summary>
        /// A new group view can hold a different set of groups, so the cached strip order is
        /// dropped and the old view is disposed first.
        /// </summary>
        private void InitializeGroupsView()
        {
            groupStripOrder = null;
            ClearGroupsView();
            groupsView = new EntityCollectionView<TrackedPersonGroup>(
                NordetiaDataProvider.Groups,
                GetGroupCollectionViewFilter(groupFilter));
        }

        private void ClearGroupsView()
        {
            if (groupsView != null)
            {
                groupsView.Dispose();
                groupsView = null;
            }
        }

        /// <summary>
        /// The window is recreated whenever the page, sort, filter or page size changes. The
        /// requested page moves back until its first index is no greater than the people count:
        /// with 45 people and 20 per page, page 3 (start 60) drops to page 2 (start 40). Math.Max
        /// keeps the result at 0 or above.
        /// </summary>
        private void InitializePeopleViewWindow()
        {
            ClearPeopleViewWindow();

            var pageNum = currentPageNumber;
            while (pageNum * MaxPeopleDisplay > peopleView.Count)
            {
                pageNum--;
            }
            CurrentPageNumber = Math.Max(0, pageNum);

            // create a view window into the collection
            peopleViewWindow = new EntityCollectionViewWindow<TrackedPerson>(peopleView, MaxPeopleDisplay, CurrentPageNumber * MaxPeopleDisplay);
            peopleViewWindow.CollectionChanged += PeopleViewWindow_CollectionChanged;
        }


        /// <summary>
        /// Populates the person view from the people view window.
        /// If the selected group is set then the displayed people will be limited to member of the corresponding group.
        /// </summary>
        private void PopulatePeople()
        {
            // Rebuilds the gallery from the current page. The selection set is not touched here.
            FaceGalleryItemViewModels.Clear();

            foreach (TrackedPerson person in peopleViewWindow)
            {
                // The group check repeats the membership test the view filter already applies,
                // using the live group instance.
                if (person == null) continue;
                if (selectedGroup != null && !selectedGroup.MemberPersonIds.Contains(person.Id))
                {
                    continue;
                }
                var faceVM = CreatePeopleFaceGalleryItemViewModel(person);
                if (faceVM != null)
                    FaceGalleryItemViewModels.Add(faceVM);
            }

            RaisePropertyChanged(() => this.IsPageNavigationApplicable);
            RaisePropertyChanged(() => this.AtLeastOneFace);
            RaisePropertyChanged(() => this.IsEmptyFacesMessageDisplayed);
            RaisePropertyChanged(() => this.HasNoPeopleButAtLeastOneFaceMessageDisplayed);
            RaisePropertyChanged(() => this.IsEmptyFacesSearchMessageDisplayed);

            countPaneViewModel?.UpdateCount();
        }

        /// <summary>
        /// Returns null for a person without a thumbnail id. Callers skip that person or rebuild,
        /// so such people do not appear in the gallery.
        /// </summary>
        private CommonFaceItemViewModel CreatePeopleFaceGalleryItemViewModel(TrackedPerson person)
        {
            PeopleFaceGalleryItemViewModel faceVM = null;
            if (person.ThumbnailId.HasValue)
            {
                Thumbnail thumbnailData = thumbnailService.GetThumbnail(person.ThumbnailId.Value);
                faceVM = new PeopleFaceGalleryItemViewModel(person, thumbnailData, this);
                return faceVM;
            }

            return faceVM;
        }

        /// <summary>
        /// Sort the people view collection based on the sort category.
        /// </summary>
        /// <param name="type">Is the sort category on what basis the people view need to sort.</param>
        private void SortPeople(SortCategory type)
        {
            // Copies the sort descriptions of the matching category onto the people view. A
            // category that is not in SortCategories leaves the current sort unchanged.
            foreach (var c in SortCategories)
            {
                if (c == type)
                {
                    var sortDescriptions = peopleView.SortDescriptions;
                    sortDescriptions.Clear();
                    foreach (var sortDesc in c.SortDescriptions)
                        sortDescriptions.Add(sortDesc);
                    break;
                }
            }
        }

        private void SortGroups(SortCategory type)
        {
            // The sort mode decides the strip order, so the cached order is discarded even when no
            // view exists yet. A null category falls through to alphabetical order.
            groupStripOrder = null;
            if (groupsView == null) return;

            var sortDescriptions = groupsView.SortDescriptions;
            sortDescriptions.Clear();

            if (type != null && type.Label == Strings.People_Sort_Popularity)
            {
                // Most-used groups first, with a stable alphabetical tiebreaker among
                // equal counts (in particular, all-zero counts sort in plain A–Z order).
                sortDescriptions.Add(new SortDescription(nameof(TrackedPersonGroup.MemberCount), ListSortDirection.Descending));
                sortDescriptions.Add(new SortDescription(nameof(TrackedPersonGroup.Name), ListSortDirection.Ascending));
            }
            else
            {
                // Alphabetical
                sortDescriptions.Add(new SortDescription(nameof(TrackedPersonGroup.Name), ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// Updates the entities collection view based on name filter.
        /// </summary>
        private void UpdatePeopleCollection()
        {
            // Debounces name typing. Each call cancels the previous pending refresh and waits 750
            // ms. For example, typing "a", "an", "ann" in quick succession applies only the
            // refresh started by the last keystroke.
            ClearNameFilterCancellationToken();
            var cancellationTokenSource = new CancellationTokenSource();
            nameFilterCancellationTokenSource = cancellationTokenSource;
            Task.Run(async () =>
            {
                await Task.Delay(750);
                var nameFilter = NameFilter.Trim().Length > 0 ? NameFilter : string.Empty;

                // Cancellation is checked both before and after the switch to the main thread,
                // because a newer keystroke can arrive while the callback waits to be dispatched.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    base.InvokeOnMainThread(() =>
                    {
                        if (cancellationTokenSource.IsCancellationRequested) return;
                        ApplyPeopleFilter();
                        // A new filter result starts from the first page, since the old page
                        // number may be past its end.
                        CurrentPageNumber = 0;
                        UpdateDisplayedPage();
                    }, true);
                }
            }, nameFilterCancellationTokenSource.Token);
        }

        /// <summary>
        /// Re-resolves <see cref="selectedGroup"/> against <see cref="NordetiaDataProvider.Groups"/>
        /// on entity-changes notifications. If the previously-selected group has been
        /// deleted, <see cref="selectedGroup"/> is reset to <c>null</c>.
        /// </summary>
        private void RefreshSelectedGroupFromProvider()
        {
            // A fresh instance is taken from the provider because the people filter copies
            // MemberPersonIds when it is built. A stale instance would keep showing the old
            // membership.
            if (selectedGroup == null) return;

            if (NordetiaDataProvider.Groups.ContainsKey(selectedGroup.Id))
                selectedGroup = NordetiaDataProvider.Groups[selectedGroup.Id];
            else
                selectedGroup = null;

            RaisePropertyChanged(() => SelectedGroup);
            RaisePropertyChanged(() => HasSelectedGroup);
        }

        /// <summary>
        /// Re-applies the collection-view filter using the current name filter and selected
        /// group.
        /// </summary>
        private void ApplyPeopleFilter()
        {
            // A new predicate is built rather than reused, because the predicate captures the
            // group's member ids at creation time.
            if (peopleView == null) return;
            peopleView.Filter = GetCollectionViewFilter(nameFilter);
        }

        /// <summary>
        /// Only people whose IdentificationStatus is Identified pass. If a group is selected, its
        /// member ids are copied into a set, a null list counts as an empty group, and the person
        /// must be a member. With a name filter, every space-separated chunk must appear in the
        /// lower-cased name.
        /// </summary>
        private Predicate<TrackedPerson> GetCollectionViewFilter(string nameFilter)
        {
            HashSet<long> memberIds = null;
            if (selectedGroup != null)
                memberIds = selectedGroup.MemberPersonIds != null
                    ? new HashSet<long>(selectedGroup.MemberPersonIds)
                    : new HashSet<long>();

            Predicate<TrackedPerson> result = null;
            if (string.IsNullOrEmpty(nameFilter))
            {
                result = (tp) =>
                {
                    if (tp.IdentificationStatus != PersonIdentificationStatus.Identified)
                        return false;
                    if (memberIds != null && !memberIds.Contains(tp.Id))
                        return false;
                    return true;
                };
            }
            else
            {
                // Example: "  ann  lee" trims to "ann  lee", splits into "ann", "" and "lee", and
                // loses the blank, so "Annalee Smith" matches and "Anna Lewis" does not. A filter
                // of spaces alone leaves no chunks, so every identified person in scope passes.
                nameFilter = nameFilter.TrimStart().ToLower();
                var nameChunks = nameFilter.Split(' ');

                if (nameChunks.Any())
                {
                    // remove spaces from Name chunks
                    var blanks = nameChunks.Where(x => string.IsNullOrWhiteSpace(x));
                    if (blanks.Any())
                    {
                        nameChunks = nameChunks.Where(x => !blanks.Contains(x)).ToArray();
                    }
                }

                result = (tp) =>
                {
                    if (tp.IdentificationStatus != PersonIdentificationStatus.Identified)
                    {
                        return false;
                    }

                    if (memberIds != null && !memberIds.Contains(tp.Id))
                        return false;

                    foreach (string nameChunk in nameChunks)
                    {
                        if (!tp.Name.ToLower().Contains(nameChunk))
                        {
                            return false;
                        }
                    }

                    return true;
                };
            }

            return result;
        }

        /// <summary>
        /// An empty filter admits every group. Otherwise the trimmed, lower-cased text must occur
        /// in the lower-cased name, and groups with a null name are excluded. Whitespace-only text
        /// trims to an empty needle, which every non-null name contains.
        /// </summary>
        private static Predicate<TrackedPersonGroup> GetGroupCollectionViewFilter(string groupFilterText)
        {
            if (string.IsNullOrEmpty(groupFilterText))
                return _ => true;

            var needle = groupFilterText.Trim().ToLower();
            return g => g.Name != null && g.Name.ToLower().Contains(needle);
        }

        #endregion // People view, group colleciton and filter

        #region People details

        public void DisplayPersonDetailsView(TrackedPerson person)
        {
            // The person is passed both as the navigation parameter and as the second argument of
            // NavigateToWorkspace.
            NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleDetailsFaceGalleryViewModel), person, person);
        }

        public void ViewSuggestionsForPerson(TrackedPerson person)
        {
            // The suggestions workspace gets its person through ParametersToPassover under
            // "FilterPerson", not through the navigation parameter, which is null.
            this.ParametersToPassover["FilterPerson"] = person;
            this.NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsWorkspaceViewModel), null);
        }

        private void ViewSuggestionsForSelectedPerson()
        {
            PeopleFaceGalleryItemViewModel faceVM = selectedPeople.FirstOrDefault();
            if (faceVM != null)
            {
                ViewSuggestionsForPerson(faceVM.Person);
            }
        }

        /// <summary>
        /// Enabled only when exactly one face is selected and that person has suggestions.
        /// </summary>
        private bool CanViewSuggestionsForSelectedPerson()
        {
            if (selectedPeople.Count != 1)
                return false;

            PeopleFaceGalleryItemViewModel faceVM = selectedPeople.First();
            return faceVM.HasSuggestions;
        }

        #endregion // People details

        #region SortingFilteringOptions

        /// <summary>
        /// The index of each category in this list is what the registry stores, so index 0 is
        /// alphabetical and index 1 is popularity. Popularity sorts by face count, with the name as
        /// tiebreaker.
        /// </summary>
        private IList<SortCategory> InitializePeopleSortCategories()
        {
            var sortCategories = new List<SortCategory>();
            sortCategories.Add(new SortCategory(Strings.People_Sort_Alphabetical, new SortDescription[] {
                new SortDescription(nameof(TrackedPerson.Name), ListSortDirection.Ascending)
            }));
            sortCategories.Add(new SortCategory(Strings.People_Sort_Popularity, new SortDescription[] {
                new SortDescription(nameof(TrackedPerson.FacesCount), ListSortDirection.Descending),
                new SortDescription(nameof(TrackedPerson.Name), ListSortDirection.Ascending)
            }));
            return sortCategories;
        }

        #endregion // SortingFilteringOptions

        #region ContextMenu

        /// <summary>
        /// Removes all the existing selections and selects the passed view model
        /// </summary>
        /// <param name="viewModel"></param>
        public void ReplaceSelectedPeople(PeopleFaceGalleryItemViewModel viewModel)
        {
            ClearSelections();
            AddToSelections(viewModel);
        }

        /// <summary>
        /// De-selects all people in the list
        /// </summary>
        public void ClearSelectedPeople()
        {
            ClearSelections();
        }

        /// <summary>
        /// Toggles the selection of the supplied people viewmodel
        /// </summary>
        /// <param name="viewModel"></param>
        public void ToggleSelectionOfPerson(PeopleFaceGalleryItemViewModel viewModel)
        {
            // The Selected flag decides the direction of the toggle, so the flag and the set have
            // to agree for the toggle to act.
            if (viewModel.Selected)
            {
                RemoveFromSelections(viewModel);
            }
            else
            {
                AddToSelections(viewModel);
            }
        }

        /// <summary>
        /// Adds the supplied viewmodel to the list of selected people
        /// </summary>
        /// <param name="viewModel"></param>
        private void AddToSelections(PeopleFaceGalleryItemViewModel viewModel)
        {
            // Adding an already-selected item does nothing, which keeps the set free of repeats.
            if (!viewModel.Selected)
            {
                viewModel.Selected = true;
                selectedPeople.Add(viewModel);
            }
        }

        /// <summary>
        /// Removes the supplied viewmodel from the list of selected people
        /// </summary>
        /// <param name="viewModel"></param>
        private void RemoveFromSelections(PeopleFaceGalleryItemViewModel viewModel)
        {
            if (viewModel.Selected)
            {
                viewModel.Selected = false;
                selectedPeople.Remove(viewModel);
            }
        }

        /// <summary>
        /// Clear the list of selected people
        /// </summary>
        private void ClearSelections()
        {
            // Flags are reset before the set is emptied, so no item stays marked as selected once
            // the set no longer holds it.
            foreach (PeopleFaceGalleryItemViewModel person in selectedPeople)
            {
                if (person.Selected)
                    person.Selected = false;
            }
            selectedPeople.Clear();
        }

        /// <summary>
        /// The target is excluded by person id, so it is never merged into itself. With A, B and C
        /// selected and B as target, A and C are merged into B. The target's flag is cleared, but
        /// it stays in the set.
        /// </summary>
        public async Task MergeSelectedItemsIntoPerson(PeopleFaceGalleryItemViewModel viewModel)
        {
            if (viewModel.Selected)
                viewModel.Selected = false;

            var sourcePeople = selectedPeople.Where(vm => vm.Person.Id != viewModel.Person.Id).Select(vm => vm.Person.Id).ToArray();
            var mergeCommand = new MergePeopleCommand(sourcePeople, viewModel.Person.Id);
            await CommandManager.Execute(mergeCommand);
        }

        public async Task ExportAllFaceThumbnails(PeopleFaceGalleryItemViewModel viewModel)
        {
            // The clicked face joins the export set and is marked selected, so it is shown as
            // selected and cleared by ClearSelections like any other selected face.
            if (!viewModel.Selected)
            {
                AddToSelections(viewModel);
            }
            // The Yes/No prompt chooses the file-name format: Yes gives LastNameFirst, No gives
            // AsIs, and Cancel aborts before a folder is asked for.
            var nameFormatResult = dialogService.ConfirmDialogYesNo(Strings.Export_ThumbnailsNameFormat_Prompt + "\n\n" + Strings.Export_ThumbnailsNameFormat_AsIs + " (No)\n" + Strings.Export_ThumbnailsNameFormat_LastNameFirst + " (Yes)", Strings.Export_ThumbnailsNameFormat_Title);
            if (nameFormatResult == DialogResult.Cancel) return;
            var nameFormat = nameFormatResult == DialogResult.Yes ? PersonNameFormat.LastNameFirst : PersonNameFormat.AsIs;

            var destFolder = photoExportService.ChooseDestinationFolder();
            // An empty folder path means the picker was cancelled, so nothing is exported.
            if (string.IsNullOrEmpty(destFolder))
            {
                logger.Warn("User selected Cancel on exporting face thumbnails from People's View!");
                return;
            }

            try
            {
                // Every selected person's id is exported, including the clicked face added just
                // above. Command failures are logged and not rethrown.
                var exportFaceThumbnailsCommand = new ExportFaceThumbnailsCommand(null, string.Empty, destFolder, selectedPeople.Select(vm => vm.Person.Id).ToArray(), nameFormat);
                await CommandManager.Execute(exportFaceThumbnailsCommand);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error exporting face thumbnails from People's View!");
            }
        }


        // For each selected person, exports the face identifying thumbnails into separate
        // sub-folders grouped by person name.
        public async Task ExportFaceIdentifyingThumbnails(PeopleFaceGalleryItemViewModel viewModel)
        {
            // Same setup as ExportAllFaceThumbnails: the clicked face joins the selection, then
            // the name format and the destination folder are chosen before the command runs.
            if (!viewModel.Selected)
            {
                AddToSelections(viewModel);
            }
            var nameFormatResult = dialogService.ConfirmDialogYesNo(Strings.Export_ThumbnailsNameFormat_Prompt + "\n\n" + Strings.Export_ThumbnailsNameFormat_AsIs + " (No)\n" + Strings.Export_ThumbnailsNameFormat_LastNameFirst + " (Yes)", Strings.Export_ThumbnailsNameFormat_Title);
            if (nameFormatResult == DialogResult.Cancel) return;
            var nameFormat = nameFormatResult == DialogResult.Yes ? PersonNameFormat.LastNameFirst : PersonNameFormat.AsIs;

            var destFolder = photoExportService.ChooseDestinationFolder();
            if (string.IsNullOrEmpty(destFolder))
            {
                logger.Warn("User selected Cancel on exporting face identifying thumbnails from People's View!");
                return;
            }

            try
            {
                var exportFaceIdentifyingThumbnailsCommand = new ExportFaceIdentifyingThumbnailsCommand(selectedPeople.Select(vm => vm.Person.Id).ToArray(), destFolder, nameFormat);
                await CommandManager.Execute(exportFaceIdentifyingThumbnailsCommand);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error exporting face identifying thumbnails from People's View!");
            }
        }


        /// <summary>
        /// Selects all items between the last selected item and then ending item (including both ends)
        /// </summary>
        public void RangeSelection(PeopleFaceGalleryItemViewModel selectedViewModel)
        {
            // Walks the gallery in order. pastStartRange turns on at the first selected face and
            // found turns on at the clicked face. Faces are selected while exactly one of the two
            // is on, and the walk stops once both are on. With face 1 selected and face 4 clicked,
            // faces 1 to 4 end up selected. Clicking face 1 while face 4 is selected gives the
            // same range.
            if (!selectedPeople.Any()) return;

            bool found = false;
            bool pastStartRange = false;
            PeopleFaceGalleryItemViewModel selectedPerson = selectedViewModel;
            foreach (PeopleFaceGalleryItemViewModel person in FaceGalleryItemViewModels)
            {
                if (person.Selected)
                {
                    pastStartRange = true;
                    // A clicked face that is already selected passes both ends at once.
                    found |= person == selectedPerson;
                }
                else if (person == selectedPerson)
                {
                    found = true;
                }

                // Inequality means the walk is between the two ends, so this face belongs to the
                // range.
                if (found != pastStartRange)
                {
                    AddFaceToSelections(person);
                }
                else if (found & pastStartRange)
                {
                    AddFaceToSelections(person);
                    break;
                }
            }
        }

        /// <summary>
        /// This method private because it has assumptions which differ from AddToSelections
        /// </summary>
        /// <param name="face"></param>
        private void AddFaceToSelections(PeopleFaceGalleryItemViewModel face)
        {
            if (!face.Selected)
            {
                selectedPeople.Add(face);
                face.Selected = true;
            }
        }
        #endregion // ContextMenu

        #region Delete Face

        /// <summary>
        /// Handle deletion of people.
        /// </summary>
        /// <param name="viewModel">viewModel.</param>
        internal void DeleteSelectedPeople(PeopleFaceGalleryItemViewModel viewModel)
        {
            // The clicked face is added to the set without setting its Selected flag, so the
            // delete includes it even when it was not selected.
            bool addedForDeletion = !selectedPeople.Contains(viewModel);
            if (addedForDeletion)
                selectedPeople.Add(viewModel);

            if (!selectedPeople.Any()) return;

            var settings = settingsService.GetSettings();
            // The confirmation text fills its "{0}" slot with an extra note only when image
            // metadata export is on; otherwise the slot is emptied.
            string message = settings.ExportImageMetadata ?
                Strings.DeletePeople_ConfirmDeletePeople.Replace("{0}", Strings.DeletePeople_ConfirmDeletePeopleMDOn) : Strings.DeletePeople_ConfirmDeletePeople.Replace("{0}", string.Empty);

            var result = dialogService.ConfirmDialogYesNoCancel(message, Strings.DeletePeople_ConfirmTitle);
            if (result == DialogResult.Cancel)
            {
                // A face added only for this deletion leaves the selection set again.
                if (addedForDeletion)
                    selectedPeople.Remove(viewModel);
                return;
            }

            // Yes deletes the people and also removes them from the images; No deletes only the
            // people.
            bool deleteFromImage = result == DialogResult.Yes;
            var idList = selectedPeople.Select(vm => vm.Person.Id).ToArray();
            var command = new DeletePeopleCommand(idList, deleteFromImage);
            CommandManager.Execute(command);
            // if this selection was made using command execution, then the de-selection should also be enacted using command
            // but deselect after the command has been processed
            ClearSelections();

            // The licence's people-count constraint is refreshed after the deletion command is
            // issued.
            if (licenseManagerService.HasPeopleCountConstraint())
                licenseManagerService.UpdatePeopleCountConstraint();
        }
        #endregion // Delete Face

        #region NameFilter

        private void ClearNameFilterCancellationToken()
        {
            // Cancelling signals the pending debounced refresh to skip its work. Dropping the
            // reference lets the next keystroke start a new one.
            nameFilterCancellationTokenSource?.Cancel();
            nameFilterCancellationTokenSource = null;
        }

        private void ClearNameFilter()
        {
            // The setter queues a debounced refresh. It is cancelled right away and the empty
            // filter is applied at once, so clearing takes effect without the 750 ms delay.
            if (string.IsNullOrEmpty(NameFilter)) return;
            NameFilter = string.Empty;
            ClearNameFilterCancellationToken();
            ApplyPeopleFilter();
        }

        /// <summary>
        /// Group filtering runs at once, with no debounce. The cache is dropped because the
        /// filtered set may change.
        /// </summary>
        private void UpdateGroupsCollection()
        {
            groupStripOrder = null;
            if (groupsView == null) return;
            groupsView.Filter = GetGroupCollectionViewFilter(groupFilter);
            PopulateGroups();
        }

        private void ClearGroupFilter()
        {
            if (string.IsNullOrEmpty(GroupFilter)) return;
            GroupFilter = string.Empty;
            // No other criteria: do clear even if it wasn't notified
            if (groupsView != null)
                groupsView.Filter = GetGroupCollectionViewFilter(groupFilter);
            PopulateGroups();
        }

        /// <summary>
        /// Rebuilds the group strip from the filtered and sorted groups view and the
        /// current People sort mode: alphabetical or popularity (most-used groups first).
        /// </summary>
        private void PopulateGroups()
        {
            // The old strip items are discarded below, so the drop-target flag is released first.
            // Otherwise the field would point at an item that is no longer shown.
            ClearGroupDropTarget(groupDropTarget);
            GroupGalleryItemViewModels.Clear();

            // Without a view the strip stays empty, but HasGroups is still raised so bindings see
            // the cleared strip.
            if (groupsView == null)
            {
                RaisePropertyChanged(() => HasGroups);
                return;
            }

            foreach (TrackedPersonGroup group in GetOrderedGroups())
            {
                Thumbnail thumbnailData = null;
                if (group.ThumbnailId.HasValue)
                    thumbnailData = thumbnailService.GetThumbnail(group.ThumbnailId.Value);

                var vm = new PeopleGroupGalleryItemViewModel(group, thumbnailData, this);
                // Selection is matched by id, because selectedGroup may be a different instance of
                // the same group.
                vm.Selected = selectedGroup != null && selectedGroup.Id == group.Id;
                GroupGalleryItemViewModels.Add(vm);
            }

            RaisePropertyChanged(() => HasGroups);
        }

        private IEnumerable<TrackedPersonGroup> GetFilteredGroups()
        {
            IEnumerable<TrackedPersonGroup> groups = groupsView.Cast<TrackedPersonGroup>();
            // The view's collection filter already applies the filter text; keep this as a
            // defensive guard against any drift between the view and the produced collection.
            if (string.IsNullOrWhiteSpace(groupFilter))
                return groups;

            var needle = groupFilter.Trim();
            return groups.Where(g =>
                g.Name != null &&
                g.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Groups currently displayed, in strip order, honoring the People sort mode.
        /// </summary>
        /// <remarks>
        /// Once a strip order is cached it is kept as-is: membership changes (adding
        /// members to a group) and renames do not reorder the strip. The order is
        /// recomputed only when the filtered group set itself changes (create, delete, or
        /// a filter change).
        /// </remarks>
        private IEnumerable<TrackedPersonGroup> GetOrderedGroups()
        {
            var filtered = GetFilteredGroups().ToList();
            var filteredIds = new HashSet<long>(filtered.Select(g => g.Id));

            // The cache is reused only when it holds exactly the same set of ids. Example: cached
            // order 5, 2, 9 with filtered ids {2, 5, 9} is reused even if group 9 now has the most
            // members, but a new group 11 forces a new order.
            if (groupStripOrder != null
                && groupStripOrder.Count == filteredIds.Count
                && filteredIds.SetEquals(groupStripOrder))
            {
                var byId = filtered.ToDictionary(g => g.Id);
                return groupStripOrder.Select(id => byId[id]);
            }

            // Popularity puts groups with more members first and breaks ties by name in the
            // current culture, ignoring case. Any other mode, or no mode, sorts by name only.
            IEnumerable<TrackedPersonGroup> ordered =
                selectedSortCategory != null && selectedSortCategory.Label == Strings.People_Sort_Popularity
                    ? filtered.OrderByDescending(g => g.MemberCount)
                          .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                    : filtered.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase);
            var result = ordered.ToList();
            groupStripOrder = result.Select(g => g.Id).ToList();

            return result;
        }

        /// <summary>
        /// Toggles selection of a group; the active filter typically shows only its members
        /// in the People view. Selecting the already-selected group deselects it and the view
        /// shows all people again.
        /// </summary>
        public void SelectGroup(PeopleGroupGalleryItemViewModel item)
        {
            if (item?.Group == null) return;

            // Clicking the selected group clears the selection. Otherwise the provider's instance
            // is preferred, so the filter reads current member ids; the clicked item's own group
            // is used only when the provider lacks it.
            if (selectedGroup != null && selectedGroup.Id == item.Group.Id)
                SelectedGroup = null;
            else
                SelectedGroup = NordetiaDataProvider.Groups.ContainsKey(item.Group.Id)
                    ? NordetiaDataProvider.Groups[item.Group.Id]
                    : item.Group;
        }

        public void SearchGroupPhotos(TrackedPersonGroup group)
        {
            if (group == null) return;

            // Searches photos by the group's name, not its id.
            var searchParameters = new SearchViewModelParameters
            {
                IncludedGroups = new[] { group.Name }
            };
            NordetiaNavigationService.NavigateToWorkspace<SearchViewModelParameters>(
                typeof(SearchViewModel), searchParameters);
        }

        public async Task RenameGroup(TrackedPersonGroup group)
        {
            if (group == null) return;

            var name = dialogService.ShowInputDialog(Strings.People_RenameGroup_Prompt, Strings.People_RenameGroup_Title, group.Name);
            // Blank input and a name that, once trimmed, equals the current name are both ignored.
            // The command receives the text as typed, untrimmed.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == group.Name)
                return;

            await CommandManager.Execute(new RenamePersonGroupCommand(group.Id, name));
        }

        public async Task SetGroupColor(TrackedPersonGroup group, int colorIndex)
        {
            if (group == null) return;
            // The index is normalized first, so an out-of-range value that normalizes to the
            // current color issues no command.
            colorIndex = PersonGroupPalette.Normalize(colorIndex);
            if (group.ColorIndex == colorIndex) return;

            await CommandManager.Execute(new ChangePersonGroupColorCommand(group.Id, colorIndex));
        }

        public async Task DeleteGroup(TrackedPersonGroup group)
        {
            if (group == null) return;

            var result = dialogService.ConfirmDialogYesNo(Strings.People_DeleteGroup_Confirm, Strings.People_DeleteGroup_Title);
            if (result != DialogResult.Yes)
                return;

            // A group that is being deleted is deselected first, so the people view stops
            // filtering by it before the command runs.
            if (selectedGroup != null && selectedGroup.Id == group.Id)
                SelectedGroup = null;

            await CommandManager.Execute(new DeletePersonGroupCommand(group.Id));
        }

        /// <summary>
        /// Dragging a selected face drags the whole selection, with duplicate person ids removed.
        /// Dragging an unselected face drags that person alone. A null source or person yields an
        /// empty array.
        /// </summary>
        public long[] GetPersonIdsForDrag(PeopleFaceGalleryItemViewModel source)
        {
            if (source?.Person == null)
                return Array.Empty<long>();

            if (selectedPeople.Contains(source) && selectedPeople.Count > 0)
                return selectedPeople.Select(p => p.Person.Id).Distinct().ToArray();

            return new[] { source.Person.Id };
        }

        public async Task AddSelectedPeopleToGroup(TrackedPersonGroup group)
        {
            if (group == null || selectedPeople.Count == 0) return;
            await AddPeopleToGroup(group, selectedPeople.Select(p => p.Person.Id).ToArray());
        }

        public async Task AddPeopleToGroup(TrackedPersonGroup group, long[] personIds)
        {
            if (group == null || personIds == null || personIds.Length == 0) return;
            await CommandManager.Execute(new AddPeopleToGroupCommand(group.Id, personIds));
        }

        public async Task RemoveSelectedPeopleFromSelectedGroup()
        {
            // Needs both a selected group and at least one selected face; otherwise it does
            // nothing.
            if (selectedGroup == null || selectedPeople.Count == 0) return;

            var ids = selectedPeople.Select(p => p.Person.Id).ToArray();
            await CommandManager.Execute(new RemovePeopleFromGroupCommand(selectedGroup.Id, ids));
        }

        private async Task CreateNewGroup()
        {
            // Blank names are rejected here, and name conflicts are checked through the group
            // service before the create command is issued.
            var name = dialogService.ShowInputDialog(Strings.People_NewGroup_Prompt, Strings.People_NewGroup_Title);
            if (string.IsNullOrWhiteSpace(name))
                return;

            // The group service is resolved from the IoC container on each call instead of being
            // injected.
            var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
            if (await groupService.NameConflictsAsync(name))
            {
                dialogService.AlertDialog(Strings.People_GroupNameConflict);
                return;
            }

            await CommandManager.Execute(new CreatePersonGroupCommand(name));
        }

        #endregion // NameFilter

        #region NameFilter/GroupFilter/Properties

        /// <summary>
        /// This isn't bound to anything, but is provided to determine the number of faces displayed
        /// when little to no IdentifiedPeople are displayed, so the NavigateToSettings message can display
        /// </summary>
        public bool AtLeastOneFace
        {
            // Counts every known face, not just identified people, and is false while the library
            // prompt is shown or before setup.
            get
            {
                if (_isInitialized)
                    return NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
                return false;
            }
        }

        /// <summary>
        /// True when the current gallery shows at least one face, so it depends on the page, the
        /// filters and thumbnails.
        /// </summary>
        private bool HasIdentifiedPeople
        {
            get
            {
                if (_isInitialized)
                    return FaceGalleryItemViewModels.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
                return false;
            }
        }

        public bool IsEmptyFacesMessageDisplayed
        {
            get
            {
                // Shown only when there are no faces at all, no library prompt and no name filter.
                if (_isInitialized)
                    return !HasIdentifiedPeople && !AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed && string.IsNullOrEmpty(NameFilter);
                return false;
            }
        }
        public bool HasNoPeopleButAtLeastOneFaceMessageDisplayed
        {
            get
            {
                // Shown when faces exist but none appear in the gallery, again only without the
                // prompt and without a name filter.
                if (_isInitialized)
                    return !HasIdentifiedPeople && AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed && string.IsNullOrEmpty(NameFilter);
                return false;
            }
        }

        public bool IsEmptyFacesSearchMessageDisplayed
        {
            get
            {
                // Unlike its siblings this getter does not check _isInitialized; it relies on
                // AtLeastOneFace returning false before setup.
                return !AtLeastOneFace && !string.IsNullOrEmpty(NameFilter);
            }
        }
        public bool IsPageNavigationApplicable
        {
            get
            {
                // True when the filtered people do not fit on one page: 21 people with a page size
                // of 20 enable navigation.
                if (_isInitialized)
                    return peopleView.Count > MaxPeopleDisplay;
                return false;
            }
        }
        public bool IsDisplayingCarouselNavigationArrows
        {
            get
            {
                return false;
            }
        }
        public bool IsNavigateToSettingsPromptDisplayed
        {
            get
            {
                return isNavigateToSettingsPromptDisplayed;
            }
            set
            {
                // Both empty-state messages depend on this flag, so they are raised with it. The
                // count pane is hidden while the prompt is shown.
                SetProperty(ref isNavigateToSettingsPromptDisplayed, value, nameof(IsNavigateToSettingsPromptDisplayed));
                RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                RaisePropertyChanged(() => HasNoPeopleButAtLeastOneFaceMessageDisplayed);

                if (value)
                    countPaneViewModel?.MakeInvisible();
                else
                    countPaneViewModel?.MakeVisible();
            }
        }

        #region Commands

        /// <summary>
        /// Each command below is created on first access and then reused, so bindings always
        /// receive the same instance.
        /// </summary>
        MvxCommand navigateToSettingsCommand;
        /// <summary>
        /// Navigate to Settings, where library creation can occur
        /// </summary>
        public MvxCommand NavigateToSettingsCommand
        {
            get { return navigateToSettingsCommand ?? (navigateToSettingsCommand = new MvxCommand(() => NavigateToSettings())); }
        }

        /// <summary>
        /// Navigate to Settings, where library creation can occur
        /// </summary>
        private void NavigateToSettings()
        {
            this.NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null);

            // After navigating, the main window is brought to the front, which matters when this
            // view lives in a separate window.
            var platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformServices.ActivateMainWindow();
        }

        MvxCommand importFromJalroliaCommand;
        public MvxCommand ImportFromJalroliaCommand
        {
            get { return importFromJalroliaCommand ?? (importFromJalroliaCommand = new MvxCommand(() => NavigationService.Navigate<ImportSelectParametersViewModel>())); }
        }

        MvxCommand clearNameFilterCommand;
        /// <summary>
        /// Clears the Name filter so all people appear again
        /// </summary>
        public MvxCommand ClearNameFilterCommand
        {
            get { return clearNameFilterCommand ?? (clearNameFilterCommand = new MvxCommand(() => ClearNameFilter())); }
        }

        MvxCommand clearGroupFilterCommand;
        public MvxCommand ClearGroupFilterCommand
        {
            get { return clearGroupFilterCommand ?? (clearGroupFilterCommand = new MvxCommand(() => ClearGroupFilter())); }
        }

        private MvxCommand newGroupCommand;
        public MvxCommand NewGroupCommand
        {
            get { return newGroupCommand ?? (newGroupCommand = new MvxCommand(async () => await CreateNewGroup())); }
        }

        private MvxCommand clearSelectedGroupCommand;
        public MvxCommand ClearSelectedGroupCommand
        {
            get { return clearSelectedGroupCommand ?? (clearSelectedGroupCommand = new MvxCommand(() => SelectedGroup = null)); }
        }

        MvxCommand displayNextPageCommand;
        /// <summary>
        /// Displays the next page, or moves back to the first page if there are no more people to display.
        /// </summary>
        public MvxCommand DisplayNextPageCommand
        {
            get { return displayNextPageCommand ?? (displayNextPageCommand = new MvxCommand(() => DisplayNextPage())); }
        }

        MvxCommand displayPreviousPageCommand;
        /// <summary>
        /// Displays the previous page, or moves to the last page if there are no more previous people to display.
        /// </summary>
        public MvxCommand DisplayPreviousPageCommand
        {
            get { return displayPreviousPageCommand ?? (displayPreviousPageCommand = new MvxCommand(() => DisplayPreviousPage())); }
        }


        private MvxCommand moveToTheRightFaceCommand;
        public MvxCommand MoveToTheRightFaceCommand
        {
            get { return moveToTheRightFaceCommand ?? (moveToTheRightFaceCommand = new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Right))); }
        }


        private MvxCommand moveToTheLeftFaceCommand;
        public MvxCommand MoveToTheLeftFaceCommand
        {
            get { return moveToTheLeftFaceCommand ?? (moveToTheLeftFaceCommand = new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Left))); }
        }


        private MvxCommand moveToTheUpFaceCommand;
        public MvxCommand MoveToTheUpFaceCommand
        {
            get { return moveToTheUpFaceCommand ?? (moveToTheUpFaceCommand = new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Up))); }
        }


        private MvxCommand moveToTheDownFaceCommand;
        public MvxCommand MoveToTheDownFaceCommand
        {
            get { return moveToTheDownFaceCommand ?? (moveToTheDownFaceCommand = new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Down))); }
        }

        private MvxCommand displayFacesForSelectedFaceCommand;
        public MvxCommand DisplayFacesForSelectedFaceCommand
        {
            get { return displayFacesForSelectedFaceCommand ?? (displayFacesForSelectedFaceCommand = new MvxCommand(() => DisplayFacesForSelectedFace())); }
        }

        private MvxCommand selectAllFacesCommand;
        public MvxCommand SelectAllFacesCommand
        {
            get { return selectAllFacesCommand ?? (selectAllFacesCommand = new MvxCommand(() => AddAllUnselectedFacesToSelections())); }
        }

        private MvxCommand viewSuggestionsForSelectedPersonCommand;
        public MvxCommand ViewSuggestionsForSelectedPersonCommand
        {
            // The can-execute delegate enables the command only for a single selected person with
            // suggestions.
            get { return viewSuggestionsForSelectedPersonCommand ?? (viewSuggestionsForSelectedPersonCommand = new MvxCommand(() => ViewSuggestionsForSelectedPerson(), () => CanViewSuggestionsForSelectedPerson())); }
        }

        private bool isDisplayedInSeparateWindow;
        /// <summary>
        /// True when this view model is the VM for the People separate window.
        /// Used to hide the window-header "Open in separate window" button.
        /// </summary>
        public bool IsDisplayedInSeparateWindow => isDisplayedInSeparateWindow;

        public void SetDisplayedInSeparateWindow(bool value)
        {
            // A repeated value returns early, so no change notification is raised for it.
            if (isDisplayedInSeparateWindow == value) return;
            isDisplayedInSeparateWindow = value;
            RaisePropertyChanged(() => IsDisplayedInSeparateWindow);
        }

        private MvxCommand openInSeparateWindowCommand;
        /// <summary>
        /// Opens People in a separate window.
        /// </summary>
        public MvxCommand OpenInSeparateWindowCommand
        {
            // Resolves the navigation service from the IoC container at execution time.
            get { return openInSeparateWindowCommand ?? (openInSeparateWindowCommand = new MvxCommand(async () => await Mvx.IoCProvider.Resolve<INordetiaNavigationService>().OpenPeopleInSeparateWindowAsync())); }
        }

        #endregion // Commands

        #region Shared Properties Used For Filtering

        /// <summary>
        /// Items shown in the people gallery. Positions match the page window only as long as every
        /// person on the page has a thumbnail; the collection-change handler rebuilds when they do
        /// not match.
        /// </summary>
        public MvvmCross.ViewModels.MvxObservableCollection<CommonFaceItemViewModel> FaceGalleryItemViewModels { get; } = new MvxObservableCollection<CommonFaceItemViewModel>();

        public MvvmCross.ViewModels.MvxObservableCollection<PeopleViewModel> PeopleViewModels { get; } = new MvxObservableCollection<PeopleViewModel>();

        /// <summary>
        /// Groups displayed in the group strip above the People view.
        /// </summary>
        public MvvmCross.ViewModels.MvxObservableCollection<PeopleGroupGalleryItemViewModel> GroupGalleryItemViewModels { get; } = new MvxObservableCollection<PeopleGroupGalleryItemViewModel>();

        public IList<SortCategory> SortCategories { get; private set; }

        public SortCategory SelectedSortCategory
        {
            get
            {
                return selectedSortCategory;
            }
            // Only a real change re-sorts, re-pages and stores the choice; the reason is given
            // just below.
            set
            {
                // When user clicks sortBy dropdown list but no sortBy option gets changed, resetting
                // CurrentPageNumber leads to the issue that the people list displayed can only show up to
                // ((currentPage + 1) * PeopleDisplayCount) items. In other words, if user is at page 2 but never changes the sortBy option
                //  and later he's deleted some faces from 2nd page, the list will only display up to 2nd page.
                if (SelectedSortCategory != value)
                {
                    SetProperty(ref selectedSortCategory, value, nameof(SelectedSortCategory));
                    WorkspaceState.SortCategory = selectedSortCategory;

                    SortPeople(value);
                    SortGroups(value);
                    CurrentPageNumber = 0;

                    InitializePeopleViewWindow();

                    PopulatePeople();
                    PopulateGroups();

                    // The index is looked up by reference first and by label if that fails, so a
                    // category instance from outside SortCategories still maps to its stored
                    // index.
                    var sortCatIndex = SortCategories.IndexOf(selectedSortCategory);
                    if (sortCatIndex < 0)
                        sortCatIndex = SortCategories.ToList().FindIndex(c => c.Label == selectedSortCategory?.Label);

                    if (sortCatIndex >= 0)
                        SetPeopleSortOption(sortCatIndex);
                }
            }
        }

        public string NameFilter
        {
            get
            {
                return nameFilter;
            }
            set
            {
                // Every keystroke stores the text in workspace state and starts the debounced
                // refresh; the people view itself changes only once typing pauses.
                SetProperty(ref nameFilter, value, nameof(NameFilter));
                WorkspaceState.FilterText = nameFilter;
                RaisePropertyChanged(() => HasActiveNameFilter);
                UpdatePeopleCollection();
            }
        }
        public bool HasActiveNameFilter
        {
            get { return !string.IsNullOrEmpty(nameFilter); }
        }

        public string GroupFilter
        {
            get
            {
                return groupFilter;
            }
            set
            {
                // Unlike the name filter, the group filter is stored and applied at once.
                SetProperty(ref groupFilter, value, nameof(GroupFilter));
                WorkspaceState.GroupFilterText = groupFilter;
                RaisePropertyChanged(() => HasActiveGroupFilter);
                UpdateGroupsCollection();
            }
        }

        public bool HasActiveGroupFilter
        {
            get { return !string.IsNullOrEmpty(groupFilter); }
        }

        public TrackedPersonGroup SelectedGroup
        {
            get
            {
                return selectedGroup;
            }
            set
            {
                // Group membership is captured in the people filter, so the filter is rebuilt. The
                // strip is rebuilt too, to move the Selected flag. The page reset runs only when
                // the workspace is live.
                SetProperty(ref selectedGroup, value, nameof(SelectedGroup));
                RaisePropertyChanged(() => HasSelectedGroup);
                // Group membership drives which people are visible: clicking/unclicking a
                // group has to re-filter and re-page the people view.
                ApplyPeopleFilter();
                PopulateGroups();
                if (_isInitialized && peopleView != null)
                {
                    CurrentPageNumber = 0;
                    UpdateDisplayedPage();
                }
            }
        }

        public bool HasGroups
        {
            get { return GroupGalleryItemViewModels.Count > 0; }
        }

        /// <summary>
        /// Moves the drop-target flag from the previous item to the new one. Passing null clears
        /// it; passing the current target does nothing.
        /// </summary>
        public void SetGroupDropTarget(PeopleGroupGalleryItemViewModel item)
        {
            if (ReferenceEquals(groupDropTarget, item)) return;
            if (groupDropTarget != null) groupDropTarget.IsDropTarget = false;
            groupDropTarget = item;
            if (groupDropTarget != null) groupDropTarget.IsDropTarget = true;
        }

        public void ClearGroupDropTarget(PeopleGroupGalleryItemViewModel item)
        {
            // Clears only when the given item is the current target, so a late leave event from
            // one item cannot clear another item's highlight.
            if (item == null || !ReferenceEquals(groupDropTarget, item)) return;
            groupDropTarget.IsDropTarget = false;
            groupDropTarget = null;
        }

        public bool HasSelectedGroup => selectedGroup != null;

        /// <summary>
        /// Data format for dragging People cards onto a group chip.
        /// </summary>
        public const string PeopleDragDataFormat = "Nordetia.People.PersonIds";

        #endregion // Shared Properties Used For Filtering

        #endregion // NameFilter/GroupFilter/Properties

        #region Page and Piling

        /// <summary>
        /// Keeps track on the page number being displayed
        /// </summary>
        public int CurrentPageNumber
        {
            get { return currentPageNumber; }
            // Setting the page also stores it in workspace state, so the page survives the view
            // disappearing and appearing again.
            set
            {
                SetProperty(ref currentPageNumber, value, nameof(CurrentPageNumber));
                WorkspaceState.CurrentPageNumber = value;
            }
        }

        /// <summary>
        /// The maximum people to display while 'Piling' is not checked. Currently hardcoded.
        /// </summary>
        public int MaxPeopleDisplay
        {
            get { return maxPeopleDisplay; }
            set
            {
                // A repeated value is ignored. A change rebuilds the window, and the rebuild
                // clamps the page to the new size.
                if (maxPeopleDisplay != value)
                {
                    SetProperty(ref maxPeopleDisplay, value, nameof(MaxPeopleDisplay));
                    UpdatePeopleViewWindowSize();
                }
            }
        }

        /// <summary>
        /// Refreshes the displayed page after the page size has changed.
        /// </summary>
        private void UpdatePeopleViewWindowSize()
        {
            if (_isInitialized)
            {
                UpdateDisplayedPage();
            }
        }

        /// <summary>
        /// Displays the next page of the database if MaxPeopleDisplay wasn't exceeded
        /// </summary>
        private void DisplayNextPage()
        {
            var nextPageNum = currentPageNumber + 1;
            // Wraps to the first page when the next page would start at or past the end. With 45
            // people and 20 per page, page 1 moves to page 2 (start 40) and page 2 wraps to page 0
            // (start 60).
            if (!(nextPageNum * MaxPeopleDisplay < peopleView.Count))
            {
                nextPageNum = 0;
            }
            CurrentPageNumber = nextPageNum;

            UpdateDisplayedPage();
        }

        /// <summary>
        /// Displays the previous page of the database if MaxPeopleDisplay wasn't exceeded
        /// </summary>
        private void DisplayPreviousPage()
        {
            var nextPageNum = currentPageNumber - 1;
            // Going back from page 0 jumps to the last page: (45 - 1) / 20 = 2. With no people, (0
            // - 1) / 20 truncates to 0, so the page stays 0.
            if (nextPageNum < 0)
            {
                nextPageNum = (peopleView.Count - 1) / MaxPeopleDisplay;
            }
            else if (!(nextPageNum * MaxPeopleDisplay < peopleView.Count))
            {
                nextPageNum = 0;
            }
            CurrentPageNumber = nextPageNum;
            UpdateDisplayedPage();
        }

        /// <summary>
        /// Shared rebuild for paging, filtering and resizing: a new window, then new gallery items,
        /// then the row count.
        /// </summary>
        private void UpdateDisplayedPage()
        {
            InitializePeopleViewWindow();
            PopulatePeople();
            UpdateFilledRows();
        }

        /// <summary>
        /// Counts the selected faces, excluding every entry with the same person id as faceVM. With
        /// three selected faces, one of them faceVM's person, the result is 2; with a null faceVM
        /// it is 3.
        /// </summary>
        internal int SelectedPeopleCount(PeopleFaceGalleryItemViewModel faceVM)
        {
            if (faceVM == null)
                return selectedPeople.Count();
            else
                return selectedPeople.Count() - selectedPeople.Where(vm => vm.Person.Id == faceVM.Person.Id).Count();
        }

        private void MoveSelectionToAnotherFace(FaceSelectionDirection key)
        {
            // Vertical moves need several faces, exactly one selected face and at least two filled
            // rows; the index arithmetic is left to FaceSelection. With nothing selected, Up
            // selects the last face and Down the first.
            if (key == FaceSelectionDirection.Up || key == FaceSelectionDirection.Down)
            {
                if (FaceGalleryItemViewModels.Count > 1 && selectedPeople.Count == 1 && filledRows > 1)
                {
                    int selectedFaceIndex = FindSelectedFaceIndex();
                    int nextFaceIndex = FaceSelection.VerticalFaceSelection(key, FaceGalleryItemViewModels.Count, facesByRow, filledRows, selectedFaceIndex);
                    RemoveFromSelections(FaceGalleryItemViewModels[selectedFaceIndex] as PeopleFaceGalleryItemViewModel);
                    ReplaceSelectedPeople(FaceGalleryItemViewModels[nextFaceIndex] as PeopleFaceGalleryItemViewModel);  
                }
                else if (FaceGalleryItemViewModels.Count > 0 && selectedPeople.Count == 0)
                    if (key == FaceSelectionDirection.Up)
                        ReplaceSelectedPeople(FaceGalleryItemViewModels[FaceGalleryItemViewModels.Count - 1] as PeopleFaceGalleryItemViewModel);
                    else
                        ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
            }
            else
            {
                // Horizontal moves follow the same pattern without the row check. With nothing
                // selected, Left selects the last face and any other direction selects the first.
                if (FaceGalleryItemViewModels.Count > 1 && selectedPeople.Count == 1)
                {
                    int selectedFaceIndex = FindSelectedFaceIndex();
                    int nextFaceIndex = FaceSelection.HorizontalFaceSelection(key, FaceGalleryItemViewModels.Count, selectedFaceIndex);
                    RemoveFromSelections(FaceGalleryItemViewModels[selectedFaceIndex] as PeopleFaceGalleryItemViewModel);
                    ReplaceSelectedPeople(FaceGalleryItemViewModels[nextFaceIndex] as PeopleFaceGalleryItemViewModel);
                }
                else if (FaceGalleryItemViewModels.Count > 0 && selectedPeople.Count == 0)
                    if (key == FaceSelectionDirection.Left)
                        ReplaceSelectedPeople(FaceGalleryItemViewModels[FaceGalleryItemViewModels.Count - 1] as PeopleFaceGalleryItemViewModel);
                    else
                        ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
            }
        }
        /// <summary>
        /// Returns the index of the first selected face, or 0 when none is selected, so callers act
        /// on the first face in that case.
        /// </summary>
        private int FindSelectedFaceIndex()
        {
            int i = 0;
            foreach (PeopleFaceGalleryItemViewModel faceVM in FaceGalleryItemViewModels)
            {
                if (faceVM.Selected)
                {
                    return i;
                }
                i++;
            }
            return 0;
        }

        /// <summary>
        /// Rounds up: 23 faces at 5 per row give 4 full rows plus a partial one, so 5 rows; 20
        /// faces give 4. An empty gallery or a zero row width leaves the previous value unchanged.
        /// </summary>
        private void UpdateFilledRows()
        {
            if (FaceGalleryItemViewModels.Count > 0 && facesByRow > 0)
            {
                if (FaceGalleryItemViewModels.Count % facesByRow != 0) // Non complete rows were displayed.
                    filledRows = FaceGalleryItemViewModels.Count / facesByRow + 1;
                else
                    filledRows = FaceGalleryItemViewModels.Count / facesByRow;
            }
        }

        public void SetFirstFaceSelected()
        {
            // Deselects the currently selected face (or face 0 when none is selected) and then
            // selects only the first face.
            if (FaceGalleryItemViewModels.Count > 0)
            {
                RemoveFromSelections(FaceGalleryItemViewModels[FindSelectedFaceIndex()] as PeopleFaceGalleryItemViewModel);
                ReplaceSelectedPeople(FaceGalleryItemViewModels[0] as PeopleFaceGalleryItemViewModel);
            }
        }

        public void DisplayFacesForSelectedFace()
        {
            // Acts only when the gallery holds exactly one face, and opens that face's person
            // details.
            if (FaceGalleryItemViewModels.Count == 1)
            {
                PeopleFaceGalleryItemViewModel faceVM = FaceGalleryItemViewModels[FindSelectedFaceIndex()] as PeopleFaceGalleryItemViewModel;
                faceVM.DisplayPersonDetailsCommand.Execute();
            }
        }

        private void AddAllUnselectedFacesToSelections()
        {
            // Each unselected face is added to the set and flagged, so the set and the flags stay
            // in step.
            foreach (PeopleFaceGalleryItemViewModel faceVM in FaceGalleryItemViewModels)
            {
                if (!faceVM.Selected)
                {
                    selectedPeople.Add(faceVM);
                    faceVM.Selected = true;
                }
            }
        }


        #endregion Paging and Piling

        #region PeopleSortOption

        public void SetPeopleSortOption(int selectedIndex)
        {
            // Negative indexes are ignored; others are written as decimal text under the current
            // user's registry key.
            if (selectedIndex < 0) return;
            platformRegistryService.WriteString(RegistryLocation.CurrentUser, PEOPLE_LIST_SORT_OPTION, selectedIndex.ToString());
        }

        public SortCategory GetPeopleSortOption()
        {
            // With two or more categories the default index is 1, the popularity sort; otherwise
            // it is 0. A missing, unparsable or out-of-range stored value falls back to the
            // default and writes it back, so the next read finds a valid value. SortCategories has
            // to be set before this runs.
            var selectedIndex = SortCategories != null && SortCategories.Count > 1 ? 1 : 0; // Default to Sort by Popularity.
            var result = selectedIndex;
            if (platformRegistryService.KeyExists(RegistryLocation.CurrentUser, PEOPLE_LIST_SORT_OPTION))
            {
                if (!int.TryParse(platformRegistryService.ReadString(RegistryLocation.CurrentUser, PEOPLE_LIST_SORT_OPTION), out result)
                    || result < 0 || SortCategories == null || result >= SortCategories.Count)
                {
                    result = selectedIndex;
                    SetPeopleSortOption(result);
                }
            }
            else
            {
                SetPeopleSortOption(result);
            }

            return SortCategories[result];
        }
        #endregion // PeopleSortOption
    }
}
