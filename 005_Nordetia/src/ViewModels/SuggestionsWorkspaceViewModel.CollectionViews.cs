/*
 * Presents face suggestions in two modes. In the default mode, people with several suggestions are
 * listed, and one person's suggestions are shown a page at a time. In the other mode, people with
 * only one suggestion are listed, also in pages. Each list is a filtered, sorted
 * EntityCollectionView over NordetiaDataProvider data, wrapped in an EntityCollectionViewWindow of
 * MaxSuggestionDisplay items that starts on the current page. Change events from these views and
 * windows keep SuggestionViewModels, the selected person's index and the pending and selected sets
 * in step, and some changes post a reload to run later. A lazily built person chooser pane handles
 * assign, create and delete requests. ViewDisappearing undoes the event wiring and view creation
 * done while the workspace was shown.
 */
using System.Threading;
using Nordetia.Core.Collections;
using Nordetia.Core.Entities;
using Nordetia.Core.Helpers;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels;
using Nordetia.ViewModels.Messaging;
using MvvmCross.Commands;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using SelectionIndexing;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using static Nordetia.ViewModels.Constants;
using Nordetia.Core.Services.Licensing;
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        /// <summary>
        /// A semaphore with one slot, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim updateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed by person name; CreateSuggestionsView adds an entry for each person with exactly
        /// one suggestion, and ViewAppearing rebuilds the cache only while it is empty.
        /// </summary>
        private readonly Dictionary<String, int> _personSuggestionCounts = new Dictionary<string, int>();
        /// <summary>
        /// Tracks the id and list position of the person whose suggestions are open;
        /// OnSuggestionsViewChanged shifts or looks up the position as people are added or removed.
        /// </summary>
        private readonly SelectedClusterInfo selectedClusterInfo = new SelectedClusterInfo();

        private readonly MvxObservableCollection<SuggestionItemViewModel> suggestionItems = new MvxObservableCollection<SuggestionItemViewModel>();
        private readonly HashSet<SuggestionItemViewModel> _selectedSuggestions = new HashSet<SuggestionItemViewModel>();
        private readonly HashSet<SuggestionItemViewModel> _pendingSuggestions = new HashSet<SuggestionItemViewModel>();
        private bool imageDetailsVisible = true;
        /// <summary>
        /// Maps a suggestion's Id to its item view model; RemoveSuggestionItem drops the entry when
        /// the item leaves the window.
        /// </summary>
        private readonly Dictionary<long, SuggestionItemViewModel> suggestionsById = new Dictionary<long, SuggestionItemViewModel>();
        private bool screenResized = false;
        private int maxSuggestions = 20;
        private object syncRoot = new object();
        private bool personNavEnabled = true;
        private int focusedIndex = 0;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SuggestionsWorkspaceViewModel(
            IFaceService faceService,
            IMvxViewModelLoader mvxViewModelLoader,
            ILibraryService libraryService,
            IThumbnailService thumbnailService,
            IDialogService dialogService,
            IRecentlyUsedPeopleService recentlyUsedPeopleService,
            IPopularPeopleService popularPeopleService,
            INordetiaImageService nordetiaImageService,
            ILicenseManagerService licenseManagerService,
            IMvxMessenger mvxMessenger,
            IPlatformServices platformServices)
        {
            // Stores the injected services; no data is loaded here, since loading starts in
            // ViewAppearing.
            _faceService = faceService;
            _mvxViewModelLoader = mvxViewModelLoader;
            this.libraryService = libraryService;
            this.thumbnailService = thumbnailService;
            _dialogService = dialogService;
            _recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.popularPeopleService = popularPeopleService;
            _nordetiaImageService = nordetiaImageService;
            licenseManager = licenseManagerService;
            messenger = mvxMessenger;
            _platformServices = platformServices;

            // The top navigation uses the common bar, and the title comes from the localized
            // resources.
            topNavViewModelType = typeof(CommonTopNavViewModel);
            Title = Strings.Suggested_Title;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DisplayPersonChooser(SuggestionItemViewModel sourceSuggestionVM)
        {
            // Opening the chooser from a specific item selects that item first, so the chooser
            // acts on it together with any existing selection.
            if (sourceSuggestionVM != null)
            {
                SelectSuggestion(sourceSuggestionVM);
            }

            // The chooser is built once and its four events are wired only at creation;
            // ViewDisappearing unhooks them and nulls the pane, so the next call builds a fresh
            // one.
            if (PersonChooserPaneViewModel == null)
            {
                PersonChooserPaneViewModel = _mvxViewModelLoader.LoadViewModel(
                    MvxViewModelRequest.GetDefaultRequest(typeof(PersonChooserViewModel)), default(IMvxBundle), default(IMvxNavigateEventArgs)) as PersonChooserViewModel;
                PersonChooserPaneViewModel.DisplayDeleteOption = true;
                PersonChooserPaneViewModel.Cancelled += HandleResetAsync;
                PersonChooserPaneViewModel.AssignRequested += HandleAddPersonAsync;
                PersonChooserPaneViewModel.CreateNewPersonRequested += OnCreateNewPersonRequested;
                PersonChooserPaneViewModel.DeleteRequested += OnPersonDeleteRequested;
            }

            // These steps run on every call, even when the pane already exists: popular people are
            // refreshed and the chooser state is reset before it is shown.
            popularPeopleService.UpdatePopularPeopleList();
            PersonChooserPaneViewModel.ResetState();
            PersonChooserVisible = true;

            RefreshPhotoDetails();
            UpdateSelectionCount();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Task OnPersonDeleteRequested(object sender, EventArgs e)
        {
            // Every item is marked for deletion with a null argument, and then the chooser is
            // hidden.
            MarkAllForDeletion(null);
            PersonChooserVisible = false;
            return Task.CompletedTask;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Task OnCreateNewPersonRequested(object sender, EventArgs e)
        {
            // The name is read before the loop, so every selected item gets the same new person
            // name.
            string newPersonName = PersonChooserPaneViewModel.PersonName;
            // Each pass takes the first selected item and clears its earlier responses. The loop
            // stops only when the set is empty, so it relies on AddToPending moving the item out
            // of _selectedSuggestions.
            while (_selectedSuggestions.Count > 0)
            {
                var suggestionVM = _selectedSuggestions.FirstOrDefault();
                suggestionVM.ClearResponses();
                suggestionVM.NewPersonName = newPersonName;
                suggestionVM.IsMarkedForAlternativePerson = true;
                AddToPending(suggestionVM);
            }

            // The new name is recorded as recently used only after all items are marked, and then
            // the chooser and the photo details are cleared.
            _recentlyUsedPeopleService.AddPerson(newPersonName);
            HidePersonChooser();

            PhotoDetailsPaneViewModel.Clear();
            return Task.CompletedTask;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override async void ViewAppearing()
        {
            // The name-count cache is filled only on the first appearance, or whenever it is
            // empty. Suggestions then load before people, one after the other.
            if (_personSuggestionCounts.Count < 1)
            {
                await PopulateNormalizedNamesCache();
            }
            await NordetiaDataProvider.Suggestions.LoadAsync();
            await NordetiaDataProvider.People.LoadAsync();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // A new counts pane is created and navigated to on every appearance, and its count is
            // computed at once.
            peopleCountPane = new SuggestionsPeopleCountPaneViewModel(this);
            NavigationService.Navigate(peopleCountPane);
            peopleCountPane.UpdateCount();

            RefreshPersonName();
        }

        /// <summary>
        /// Each command is created on first access and cached in its backing field, so bindings
        /// always get the same instance.
        /// </summary>
        public MvxCommand ClearFilterCommand
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => dismissAction ?? (dismissAction = new MvxCommand(RequestClearFilter));
        }

        public MvxCommand ClearFilterAndReloadCommand
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => confirmAction ?? (confirmAction = new MvxCommand(RequestClearFilterAndReload));
        }

        public MvxCommand SetFilterCommand
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => cancelAction ?? (cancelAction = new MvxCommand(RequestPrimaryAction));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PromptForNameFilter()
        {
            // The dialog opens with the current filter, or empty text when there is none; a null
            // result leaves CurrentNameFilter unchanged.
            string newFilter = _dialogService.ShowInputDialog(Strings.Suggested_FilterPromptTitle, Strings.Suggested_FilterPromptMessage, CurrentNameFilter ?? "");
            if (newFilter != null)
            {
                CurrentNameFilter = newFilter;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void ViewDisappearing()
        {
            Logger.Trace("enter");
            base.ViewDisappearing();

            // The filter text is cleared before teardown, so the next appearance starts
            // unfiltered.
            activeFilterText = null;

            // The collections are reset first, then the suggestions view, people window and people
            // view are disposed. Their handlers are detached, so later data changes do not reach
            // this view model.
            ResetCollections();
            DisposeSuggestionsView();
            DisposePeopleWindow();
            DisposePeopleView();

            // The four chooser handlers are unhooked before the reference is dropped, so the pane
            // no longer calls back into this instance.
            if (PersonChooserPaneViewModel != null)
            {
                PersonChooserPaneViewModel.Cancelled -= HandleResetAsync;
                PersonChooserPaneViewModel.AssignRequested -= HandleAddPersonAsync;
                PersonChooserPaneViewModel.CreateNewPersonRequested -= OnCreateNewPersonRequested;
                PersonChooserPaneViewModel.DeleteRequested -= OnPersonDeleteRequested;
                PersonChooserPaneViewModel = null;
            }

            if (subscriptionToken != null)
            {
                subscriptionToken.Dispose();
                subscriptionToken = null;
            }

            // LibraryAdded is unsubscribed only while the instance is active, and isActive is then
            // cleared so a second disappearance does not unsubscribe again.
            if (isActive)
            {
                libraryService.LibraryAdded -= OnLibraryAdded;
            }

            isActive = false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void HandlePeopleCountConstraintUpdate(PeopleCountConstraintUpdateMessage message)
        {
            // Only the instance currently registered as the Suggestions view model reacts. It
            // waits LightDelay and then redisplays without fast scroll.
            if (ViewModelLoader.Suggestions == this)
            {
                await Task.Delay(DelayThresholds.LightDelay);
                DisplayWithoutFastScroll();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnLibraryAdded(object sender, EventArgs e)
        {
            // The settings prompt stays shown only while there is no library.
            IsNavigateToSettingsPromptDisplayed = libraryService.GetLibraries().Count < 1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreatePeopleView()
        {
            // An existing people view and its window are torn down first, so there is never more
            // than one view feeding OnPeopleViewChanged.
            DisposePeopleView();

            Predicate<TrackedPerson> filterPredicate = MatchesSingleSuggestionPerson;

            // Lists people that match MatchesSingleSuggestionPerson, sorted by name.
            _peopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, filterPredicate);
            _peopleView.SortDescriptions.Add(new SortDescription(nameof(TrackedPerson.Name)));
            _peopleView.CollectionChanged += new NotifyCollectionChangedEventHandler(OnPeopleViewChanged);
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPeopleViewChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only removals check the empty state; other actions just refresh the binding in the
            // single-suggestion mode.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    NotifyEmptyState();
                    break;
            }

            if (IsDisplayingPeopleWithSingleSuggestion)
            {
                RaisePropertyChanged(nameof(PeopleWithOneSuggestionViewWindow));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DisposePeopleView()
        {
            DisposePeopleWindow();

            if (_peopleView != null)
            {
                _peopleView.CollectionChanged -= OnPeopleViewChanged;
                _peopleView.Dispose();
                _peopleView = null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateSuggestionsView()
        {
            DisposeSuggestionsView();
            // Names of people with exactly one suggestion are recorded with that count. An
            // existing entry is never overwritten, so the first value stored for a name is kept.
            foreach (var person in NordetiaDataProvider.People.Values.Where(p => p.SuggestionsCount == 1))
            {
                if (!_personSuggestionCounts.ContainsKey(person.Name))
                {
                    _personSuggestionCounts[person.Name] = person.SuggestionsCount;
                }
            }

            SuggestionCountsHelper countsHelper = new SuggestionCountsHelper(_personSuggestionCounts);
            Predicate<TrackedPerson> filterPredicate = MatchesMultiSuggestionPerson;

            // People that match MatchesMultiSuggestionPerson are sorted by
            // NormalizedSuggestionsCount from high to low, with ties broken by name.
            peopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, filterPredicate);
            peopleView.SortDescriptions.Add(
                new SortDescription(nameof(TrackedPerson.NormalizedSuggestionsCount), ListSortDirection.Descending));
            peopleView.SortDescriptions.Add(new SortDescription(nameof(TrackedPerson.Name)));
            peopleView.CollectionChanged += new NotifyCollectionChangedEventHandler(OnSuggestionsViewChanged);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSuggestionsViewChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool reloadViewModelWindow = false;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (!IsDisplayingPeopleWithSingleSuggestion)
                    {
                        // During a replace, the selected person is found again by id among the new
                        // items and given their new position.
                        if (peopleView.IsReplacingItems)
                        {
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                var newItem = (TrackedPerson)e.NewItems[i];
                                if (newItem.Id == selectedClusterInfo.TrackedItemId)
                                {
                                    selectedClusterInfo.Index = e.NewStartingIndex + i;
                                }
                            }
                        }
                        else
                        {
                            // Every inserted position at or before the selected index moves it
                            // down by one, and the index is compared after each bump. Example:
                            // selected index 5 with two people inserted at 3: position 3 makes it
                            // 6, position 4 makes it 7. An insert at 6 leaves it at 5.
                            for (int end = e.NewStartingIndex; end < e.NewStartingIndex + e.NewItems.Count; end++)
                            {
                                if (end <= selectedClusterInfo.Index)
                                {
                                    selectedClusterInfo.Index++;
                                }
                            }
                        }
                    }
                    else if (peopleView.Count > 0 && !IsDisplayingAnyFaces)
                    {
                        reloadViewModelWindow = true;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (!IsDisplayingPeopleWithSingleSuggestion && !peopleView.IsReplacingItems)
                    {
                        // Removed positions are walked from last to first. If a removal is at or
                        // before the selected index, the selected person is looked up again by id,
                        // and a reload is triggered if they are gone. A removal after it triggers
                        // a reload only when the open person has no suggestions left.
                        for (int end = e.OldStartingIndex + e.OldItems.Count - 1; end >= e.OldStartingIndex; end--)
                        {
                            if (end <= selectedClusterInfo.Index)
                            {
                                var newIndex = peopleView.IndexOf(selectedClusterInfo.TrackedItemId.Value);
                                if (newIndex < 0)
                                {
                                    reloadViewModelWindow = true;
                                }
                                else
                                {
                                    selectedClusterInfo.Index = newIndex;
                                }
                            }
                            else if (_suggestionsCollectionView.Count < 1)
                            {
                                reloadViewModelWindow = true;
                            }
                        }
                    }
                    NotifyEmptyState();
                    break;
            }
            // Counts and bound properties are refreshed for every action, including ones the
            // switch ignores.
            peopleCountPane.UpdateCount();
            RaisePropertyChanged(nameof(SuggestionViewWindow));
            RaisePropertyChanged(nameof(SuggestionViewModels));
            RaisePropertyChanged(nameof(SuggestionViewsNotifyWindow));
            RaisePropertyChanged(nameof(PageCaption));

            if (reloadViewModelWindow)
            {
                // The reload is posted to the current synchronization context, so it runs after
                // this change notification has finished, not inside it.
                System.Threading.SynchronizationContext.Current.Post(HandleStateAsync, null);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DisposeSuggestionsView()
        {
            if (peopleView != null)
            {
                peopleView.CollectionChanged -= OnSuggestionsViewChanged;
                peopleView.Dispose();
                peopleView = null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadSuggestionsForPerson(long anchorId, int anchorIndex)
        {
            // The previous item collections are reset before the new view is built, so items from
            // the previous person are not kept.
            ResetCollections();

            // The view keeps only suggestions that the comparer matches for anchorId, ordered by
            // ThreeFacePriority; anchorIndex is not used here.
            EntityCollectionView<TrackedSuggestion>.PredicateComparer filterComparer =
                new EntityCollectionView<TrackedSuggestion>.PredicateComparer(anchorId);
            Predicate<TrackedSuggestion> filterPredicate = filterComparer.Match;

            _suggestionsCollectionView = new EntityCollectionView<TrackedSuggestion>(
                NordetiaDataProvider.Suggestions, filterPredicate);
            _suggestionsCollectionView.SortDescriptions.Add(new SortDescription(nameof(TrackedSuggestion.ThreeFacePriority)));

            CreateSuggestionsWindow();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async Task RefreshSuggestionsAsync()
        {
            // The smart-import flag is taken from SaveSmartImports before waiting, so the value
            // stays the one current when the refresh began.
            IsMarkedForSmartImportFullUpdate = SaveSmartImports;

            // Views are built only after clustering libraries are verified.
            await NordetiaDataProvider.ClusteringLibrariesVerified.Wait();

            // The view for the current mode is created only if it is missing, but the window is
            // rebuilt on every refresh, so the page is recomputed.
            if (IsDisplayingPeopleWithSingleSuggestion)
            {
                if (_peopleView == null)
                {
                    CreatePeopleView();
                }
                CreatePeopleWindow();
                RaisePropertyChanged(nameof(PeopleWithOneSuggestionViewWindow));
            }
            else
            {
                if (peopleView == null)
                {
                    CreateSuggestionsView();
                }

                CreateSuggestionsWindow();
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateSuggestionsWindow()
        {
            DisposeSuggestionsWindow();
            // The helper works out the page to show from the current page, the page size, whether
            // the screen size changed, and the selected and pending items. The window then starts
            // at page times page size, so with MaxSuggestionDisplay 20 and page 2 it covers items
            // 40 to 59.
            int newSelectedIndex = SelectionIndexHelper.FindSuggestionSlotIndex(currentPage,
                MaxSuggestionDisplay, ScreenSizeChanged,
                _selectedSuggestions, _pendingSuggestions, _suggestionsCollectionView);
            _suggestionsViewWindow = new EntityCollectionViewWindow<TrackedSuggestion>(
                _suggestionsCollectionView, MaxSuggestionDisplay, newSelectedIndex * MaxSuggestionDisplay);
            // currentPage is updated after the window is built from the new index, so the next
            // rebuild starts from this page.
            currentPage = newSelectedIndex;
            _suggestionsViewWindow.CollectionChanged += new NotifyCollectionChangedEventHandler(OnSuggestionsWindowChanged);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSuggestionsWindowChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Window changes are ignored in the single-suggestion mode, since SuggestionViewModels
            // then does not follow this window.
            if (!IsDisplayingPeopleWithSingleSuggestion)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Suggestions window collection changed");
                    Logger.Trace("Action of event arguments is: {0}. New component to PeopleViewModelWindow's Count: {1}, Index: {2}. Removed component to PeopleViewModelWindow's Count: {3}, Index: {4}",
                        new object[] { e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex });
                    Logger.Trace("SuggestionViewModels's count is now: {0} due to {1}",
                        SuggestionViewModels.Count, e.Action);
                }

                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each new suggestion gets an item view model with its suggested name
                            // cleared, inserted at the same offset it has in the window.
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                var newItem = (TrackedSuggestion)e.NewItems[i];
                                var addedVM = GetOrCreateSuggestionItem(newItem);
                                addedVM.SuggestedPersonName = null;
                                SuggestionViewModels.Insert(i + e.NewStartingIndex, addedVM);
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            // Removal runs from the highest index down, so indices not yet removed
                            // stay valid. Each item is first removed from the pending set, the
                            // selection and the id lookup.
                            for (int end = e.OldStartingIndex + e.OldItems.Count - 1; end >= e.OldStartingIndex; end--)
                            {
                                RemoveSuggestionItem(SuggestionViewModels[end]);
                                SuggestionViewModels.RemoveAt(end);
                                RefreshPhotoDetails();
                            }

                            // When the person has no suggestions left, a reload is posted to run
                            // after this handler returns.
                            if (_suggestionsCollectionView.Count <= 0)
                            {
                                System.Threading.SynchronizationContext.Current.Post(RunLoadAsync, null);
                            }
                            break;
                        // Replace needs no list change here; any other action, such as Reset, runs
                        // the whole load workflow and blocks until it finishes.
                        case NotifyCollectionChangedAction.Replace:
                            break;
                        default:
                            RunLoadWorkflow().Wait();
                            break;
                    }
                }
                catch (Exception cause)
                {
                    // Any failure while syncing is logged, and then the view model is initialized
                    // again synchronously.
                    Logger.Error(cause, "Error in PeopleViewModelWindow_CollectionChanged!");
                    InitializeAsync().Wait();
                }

                // These notifications run even after an error, so bindings refresh against
                // whatever state remains.
                peopleCountPane.UpdateCount();
                RaisePropertyChanged(nameof(PeopleViewWindow));
                RaisePropertyChanged(nameof(SelectedFaceLibraryStartDate));
                RaisePropertyChanged(nameof(SuggestionViewModels));
                RaisePropertyChanged(nameof(SuggestionViewsNotifyWindow));
                RaisePropertyChanged(nameof(PageCaption));
                RaisePropertyChanged(nameof(IconsForPreviousClusters));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RemoveSuggestionItem(SuggestionItemViewModel suggestionVM)
        {
            // Taking the item out of pending and selection before dropping its id entry keeps all
            // three structures consistent.
            RemoveFromPending(suggestionVM);
            DeselectSuggestion(suggestionVM);
            suggestionsById.Remove(suggestionVM.Suggestion.Id);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreatePeopleWindow()
        {
            DisposePeopleWindow();

            // The people view is built on demand, so the window can be created even when
            // RefreshSuggestionsAsync did not build the view.
            if (_peopleView == null)
            {
                CreatePeopleView();
            }

            // The paging matches CreateSuggestionsWindow but runs over the people list: the window
            // starts at page times MaxSuggestionDisplay, and currentPage keeps the chosen page.
            int newSelectedIndex = SelectionIndexHelper.FindPersonSlotIndex(currentPage,
                MaxSuggestionDisplay, ScreenSizeChanged,
                _selectedSuggestions, _pendingSuggestions, _peopleView);
            _peopleViewWindow = new EntityCollectionViewWindow<TrackedPerson>(
                _peopleView, MaxSuggestionDisplay, newSelectedIndex * MaxSuggestionDisplay);
            currentPage = newSelectedIndex;
            _peopleViewWindow.CollectionChanged += new NotifyCollectionChangedEventHandler(PeopleWithOneSuggestionViewWindow_CollectionChanged);
        }
    }
}
