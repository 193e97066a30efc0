/*
 * Shows people who have pending face-recognition suggestions as a paged grid of cards, with
 * keyboard-style commands to move a selection and open a card. ViewAppearing subscribes to
 * auto-assign messages, creates the count pane and builds a filtered, sorted live view over
 * NordetiaDataProvider.People. RebuildAllCards turns that view into allCards: one card per person
 * with two or more suggestions, and a single trailing combined card for everyone with exactly one.
 * UpdateDisplayedPage copies the current page of allCards into the bound Cards collection, raises
 * every derived count and selects the first card. ViewDisappearing undoes all of this, and
 * isInitialized gates the rebuilds that property setters would otherwise trigger.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Face Picker view page for selecting a person to review
    /// suggestions for face recognition.
    /// </summary>
    public class SuggestionsPersonPickerViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// Shared by all instances; in this class it only records failures from the metadata
        /// auto-assign flow.
        /// </summary>
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IThumbnailService thumbnailService;
        private readonly ISuggestionService suggestionService;
        private readonly IDialogService dialogService;
        private readonly IMvxMessenger mvxMessenger;

        // Indicates whether the view model is visible on a page and functional.
        private bool isInitialized;

        // The collection view of people with suggestions.
        // This is initialized when pulling back from the suggestions workspace,
        // and cleared when leaving this view/model (cf. ViewAppearing / ViewDisappearing).
        private EntityCollectionView<TrackedPerson> peopleWithSuggestionsView;
        /// <summary>
        /// Holding the token keeps the messenger subscription alive; it is disposed and nulled in
        /// ViewDisappearing and created again on the next ViewAppearing.
        /// </summary>
        private MvxSubscriptionToken subscriptionAutoAssignToken;
        /// <summary>
        /// Created in ViewAppearing with a back-reference to this view model, shown in ViewAppeared
        /// and refreshed after every page update; it is null while the page is not shown, which is
        /// why callers use null checks.
        /// </summary>
        private SuggestionsPersonPickerCountPaneViewModel countPaneViewModel;

        public SuggestionsPersonPickerViewModel(
            IThumbnailService thumbnailService,
            ISuggestionService suggestionService,
            IDialogService dialogService,
            IMvxMessenger mvxMessenger,
            ISettingsService settingsService)
        {
            this.thumbnailService = thumbnailService;
            this.suggestionService = suggestionService;
            this.dialogService = dialogService;
            this.mvxMessenger = mvxMessenger;
            this.topNavViewModelType = typeof(CommonTopNavViewModel);

            // Initialize thumbnail sizes from settings
            faceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is one and a half times the width with integer division, e.g. width 100 gives
            // 150 and width 75 gives 75 + 37 = 112.
            faceThumbnailSizeH = faceThumbnailSizeW + faceThumbnailSizeW / 2;
            Title = Strings.Suggested_Title;
        }

        #region Properties

        /// <summary>
        /// Gets the view collection where the page display
        /// cards for people with suggestions.
        /// </summary>
        public MvvmCross.ViewModels.MvxObservableCollection<object> Cards { get; } = new MvvmCross.ViewModels.MvxObservableCollection<object>();

        private int faceThumbnailSizeW;
        public int FaceThumbnailSizeW
        {
            get { return faceThumbnailSizeW; }
            set
            {
                if (SetProperty(ref faceThumbnailSizeW, value))
                {
                    // Uses the same formula as the constructor so the two sizes stay in step
                    // whichever way the width is set.
                    FaceThumbnailSizeH = faceThumbnailSizeW + faceThumbnailSizeW / 2;
                    // Before ViewAppearing the new size is only stored; the first build in
                    // ViewAppearing picks it up.
                    if (isInitialized)
                    {
                        RebuildAllCards();
                    }
                }
            }
        }

        private int faceThumbnailSizeH;
        public int FaceThumbnailSizeH
        {
            get { return faceThumbnailSizeH; }
            private set { SetProperty(ref faceThumbnailSizeH, value); }
        }

        private int currentPageNumber;
        /// <summary>
        /// Zero-based page index into allCards; RebuildAllCards and UpdateDisplayedPage pull it
        /// back into range when the card count or page size changes.
        /// </summary>
        public int CurrentPageNumber
        {
            get { return currentPageNumber; }
            set { SetProperty(ref currentPageNumber, value); }
        }

        private int maxCardsDisplay = 20;
        public int MaxCardsDisplay
        {
            get { return maxCardsDisplay; }
            set
            {
                // Equal or non-positive values are ignored, so this setter never lets the page
                // size reach zero for the divisions used in paging.
                if (maxCardsDisplay != value
                    && value > 0)
                {
                    SetProperty(ref maxCardsDisplay, value);
                    // CurrentPageNumber is not re-clamped here; UpdateDisplayedPage falls back to
                    // page 0 when the old page now starts past the end, e.g. page 2 of 45 cards at
                    // size 20 starts at 40, and after switching to size 50 it would start at 100,
                    // so page 0 is shown.
                    if (isInitialized)
                    {
                        // Rebinding current set of cards with a different page size
                        UpdateDisplayedPage();
                    }
                }
            }
        }

        public bool IsPageNavigationApplicable
        {
            // True only when there is more than one page, e.g. 21 cards at the default size of 20.
            get { return isInitialized && allCards.Count > MaxCardsDisplay; }
        }

        public long DisplayedClustersCount
        {
            get { return Cards.Count; }
        }

        public long TotalClustersCount
        {
            get { return allCards.Count; }
        }

        public long TotalSuggestionsCount
        {
            // Recomputed on every read by summing over the filtered view, so it includes people
            // folded into the combined lone-suggestions card and is 0 while the view is cleared.
            get
            {
                long count = 0;
                if (peopleWithSuggestionsView == null)
                    return 0;

                foreach (TrackedPerson person in peopleWithSuggestionsView)
                {
                    count += person.SuggestionsCount;
                }
                return count;
            }
        }

        private string currentNameFilter;
        public string CurrentNameFilter
        {
            get { return currentNameFilter; }
            set
            {
                // HasActiveFilter is derived from this field, so it is raised by hand; the view is
                // then rebuilt with the new filter and paging restarts at page 0.
                if (SetProperty(ref currentNameFilter, value))
                {
                    RaisePropertyChanged("HasActiveFilter");
                    RefreshPeopleWithSuggestionsView();
                }
            }
        }

        public bool HasActiveFilter
        {
            get { return !string.IsNullOrWhiteSpace(currentNameFilter); }
        }

        /// <summary>
        /// Gets a value indicating whether the empty message
        /// should be displayed.
        /// </summary>
        public bool IsDisplayingEmptyMessage
        {
            get { return isInitialized && allCards.Count == 0; }
        }

        private MvxCommand clearFilterCommand;
        public MvxCommand ClearFilterCommand
        {
            // Setting null goes through the CurrentNameFilter setter, so the view is rebuilt
            // without a name filter.
            get { return clearFilterCommand ?? (clearFilterCommand = new MvxCommand(() => CurrentNameFilter = null)); }
        }

        private MvxCommand displayNextPageCommand;
        public MvxCommand DisplayNextPageCommand
        {
            get { return displayNextPageCommand ?? (displayNextPageCommand = new MvxCommand(() => DisplayNextPage())); }
        }

        private MvxCommand displayPreviousPageCommand;
        public MvxCommand DisplayPreviousPageCommand
        {
            get { return displayPreviousPageCommand ?? (displayPreviousPageCommand = new MvxCommand(() => DisplayPreviousPage())); }
        }

        /// <summary>
        /// Plain public fields, not notifying properties; cardsByRow must be kept equal to the
        /// number of cards laid out per row for up/down movement to land on the right card, and 0
        /// or less is treated as one card per row.
        /// </summary>
        public int cardsByRow;
        public int rowsByCluster;

        private MvxCommand moveToTheRightCardCommand;
        public MvxCommand MoveToTheRightCardCommand
        {
            get { return moveToTheRightCardCommand ?? (moveToTheRightCardCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Right))); }
        }

        private MvxCommand moveToTheLeftCardCommand;
        public MvxCommand MoveToTheLeftCardCommand
        {
            get { return moveToTheLeftCardCommand ?? (moveToTheLeftCardCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Left))); }
        }

        private MvxCommand moveToTheUpCardCommand;
        public MvxCommand MoveToTheUpCardCommand
        {
            get { return moveToTheUpCardCommand ?? (moveToTheUpCardCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Up))); }
        }

        private MvxCommand moveToTheDownCardCommand;
        public MvxCommand MoveToTheDownCardCommand
        {
            get { return moveToTheDownCardCommand ?? (moveToTheDownCardCommand = new MvxCommand(() => MoveSelection(FaceSelectionDirection.Down))); }
        }

        private MvxCommand activateSelectedCardCommand;
        public MvxCommand ActivateSelectedCardCommand
        {
            get { return activateSelectedCardCommand ?? (activateSelectedCardCommand = new MvxCommand(ActivateSelectedCard)); }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Centralizes the tasks to init the page, including
        /// any data available.
        /// </summary>
        public override void ViewAppearing()
        {
            // Repeated ViewAppearing calls do nothing until ViewDisappearing resets the flag.
            if (!isInitialized)
            {
                // Subscribing on the main thread lets the handler show dialogs and rebuild the
                // bound collections directly.
                subscriptionAutoAssignToken = mvxMessenger.SubscribeOnMainThread<AutoAssignFromMetadataMessage>(
                    OnAutoAssignFromMetadataMessageReceived);

                countPaneViewModel = new SuggestionsPersonPickerCountPaneViewModel(this);

                // Set before the refresh because IsDisplayingEmptyMessage and
                // IsPageNavigationApplicable read false until it is true, and the refresh raises
                // both.
                isInitialized = true;
                RefreshPeopleWithSuggestionsView();
            }
        }

        /// <summary>
        /// Called when view has restore the window content.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // Null when ViewAppearing has not run since the last ViewDisappearing, in which case
            // no pane is shown.
            if (countPaneViewModel != null)
            {
                NavigationService.Navigate(countPaneViewModel, null);
                // Refreshed after navigation so the pane shows the totals of the cards already
                // built.
                countPaneViewModel.UpdateCount();
            }
        }

        /// <summary>
        /// Called when view is exiting the window content.
        /// </summary>
        public override void ViewDisappearing()
        {
            base.ViewDisappearing();

            // Dropped first so an auto-assign message can no longer trigger a refresh once
            // teardown has started.
            if (subscriptionAutoAssignToken != null)
            {
                subscriptionAutoAssignToken.Dispose();
                subscriptionAutoAssignToken = null;
            }

            // Don't clear this until leaving in case the user changes their mind about moving forward.
            ClearPeopleWithSuggestionsView();
            // Clearing both lists releases the card view models, which hold a reference back to
            // this view model.
            allCards.Clear();
            Cards.Clear();
            countPaneViewModel = null;
            isInitialized = false;
        }

        /// <summary>
        /// The messenger callback must return void, so the task is awaited here; failures of the
        /// assignment call itself are caught inside AutoAssignFromMetadata.
        /// </summary>
        private async void OnAutoAssignFromMetadataMessageReceived(AutoAssignFromMetadataMessage message)
        {
            await AutoAssignFromMetadata();
        }

        private async Task AutoAssignFromMetadata()
        {
            var confirmResult = dialogService.ConfirmDialogYesNo(
                Strings.Suggested_AutoAssignFromMetadata_Body,
                Strings.Suggested_AutoAssignFromMetadata_Title);

            // Any answer other than Yes leaves the data untouched and skips the refresh.
            if (confirmResult != DialogResult.Yes)
                return;

            try
            {
                // The returned count picks the message: above zero shows the success text with the
                // count formatted in, zero shows the no-matches text.
                int assignedCount = await suggestionService.AutoAssignFromMetadataAsync(0.65);

                if (assignedCount > 0)
                {
                    dialogService.InformationDialog(
                        string.Format(Strings.Suggested_AutoAssignFromMetadata_Success, assignedCount),
                        Strings.Suggested_AutoAssignFromMetadata_Title);
                }
                else
                {
                    dialogService.InformationDialog(
                        Strings.Suggested_AutoAssignFromMetadata_NoMatches,
                        Strings.Suggested_AutoAssignFromMetadata_Title);
                }

                // Refresh the view
                RefreshPeopleWithSuggestionsView();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during AutoAssignFromMetadata");
                dialogService.ErrorDialog(
                    Strings.Suggested_AutoAssignFromMetadata_Error,
                    Strings.Suggested_AutoAssignFromMetadata_Title);
            }
        }

        internal void SelectPerson(TrackedPerson person)
        {
            // The person reaches the suggestions workspace through ParametersToPassover under the
            // key "FilterPerson", so the key must match the one read on arrival.
            ParametersToPassover["FilterPerson"] = person;
            NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsWorkspaceViewModel));
        }

        internal void SelectLoneSuggestions()
        {
            // Uses the separate "ShowLoneSuggestions" key instead of a person, since the combined
            // card stands for many people.
            ParametersToPassover["ShowLoneSuggestions"] = true;
            NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsWorkspaceViewModel));
        }

        #endregion

        #region Methods

        // Keep all cards (either from List<> or EntityCollectionView) to facilitate paging etc.
        private readonly List<Object> allCards = new List<Object>();

        ///<summary>
        /// Initializes the people with suggestions view and clears the UI.
        ///</summary>
        private void RefreshPeopleWithSuggestionsView()
        {
            // The view is replaced first so the rebuild below reads the new filter's results;
            // resetting the page makes a new filter start at its first page.
            InitializePeopleWithSuggestionsView();

            // Reset page count
            CurrentPageNumber = 0;
            RebuildAllCards();
        }

        private void InitializePeopleWithSuggestionsView()
        {
            // Detaches and disposes the previous view so only one view at a time can fire
            // CollectionChanged into this view model.
            ClearPeopleWithSuggestionsView();

            // Filter: people with at least one suggestion, with name filter if specified
            Predicate<TrackedPerson> filterPeople = p =>
            {
                // People without a name are never shown, even with suggestions. The name filter is
                // a case-insensitive substring match that is not trimmed: "an" matches "Anna" and
                // "Jean", and whitespace-only text counts as no filter.
                bool hasSuggestions = p.SuggestionsCount > 0 && !string.IsNullOrEmpty(p.Name);
                if (string.IsNullOrWhiteSpace(currentNameFilter))
                    return hasSuggestions;
                else
                    return hasSuggestions && p.Name.IndexOf(currentNameFilter, StringComparison.OrdinalIgnoreCase) >= 0;
            };

            peopleWithSuggestionsView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, filterPeople);
            // Most suggestions first, then by Name among people with equal counts.
            peopleWithSuggestionsView.SortDescriptions.Add(new SortDescription("SuggestionsCount", ListSortDirection.Descending));
            peopleWithSuggestionsView.SortDescriptions.Add(new SortDescription("Name"));
            // Any change in the filtered people rebuilds every card, which also resets the
            // selection to the first card on the page.
            peopleWithSuggestionsView.CollectionChanged += PeopleWithSuggestionsView_CollectionChanged;
        }

        // Note: changes made while the workspace is in suspended mode will not be reflected in the
        // people with suggestions view.
        private void PeopleWithSuggestionsView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Keeps the current page when possible; RebuildAllCards only pulls it back if the page
            // no longer exists.
            RebuildAllCards();
        }

        ///<summary>
        /// Rebuilds all cards after querying for people with
        /// suggestions (or lone suggestions).
        ///</summary>
        private void RebuildAllCards()
        {
            // Rebuild the bindable list of cards, from the view
            allCards.Clear();
            
            int loneSuggestionsCount = 0;
            if (peopleWithSuggestionsView != null)
            {
                foreach (TrackedPerson person in peopleWithSuggestionsView)
                {
                    // People with 5, 3, 1 and 1 suggestions give two person cards followed by one
                    // combined card with a count of 2; the combined card is always last.
                    if (person.SuggestionsCount == 1)
                    {
                        // Defer to combined card
                        loneSuggestionsCount++;
                    }
                    else
                    {
                        // Create card for the person
                        var thumbnail = person.ThumbnailId.HasValue
                            ? thumbnailService.GetThumbnail(person.ThumbnailId.Value)
                            : null;
                        
                        allCards.Add(new PersonSuggestionCardViewModel(person, thumbnail, this));
                    }
                }
            }

            // Add combined lone suggestions card if applicable
            if (loneSuggestionsCount > 0)
            {
                allCards.Add(new LoneSuggestionsCardViewModel(loneSuggestionsCount, this));
            }

            // Reset page if out of range
            if (MaxCardsDisplay > 0 && allCards.Count > 0)
            {
                // Index of the last page, e.g. 41 cards at size 20 gives 40 / 20 = 2, so page 3
                // would be clamped to 2.
                int maxPageIndex = (allCards.Count - 1) / MaxCardsDisplay;
                if (CurrentPageNumber > maxPageIndex)
                    CurrentPageNumber = maxPageIndex;
            }
            else
            {
                // With no cards, paging restarts at page 0.
                CurrentPageNumber = 0;
            }

            UpdateDisplayedPage();
        }

        ///<summary>
        /// Updates the displayed page of cards based on
        /// the current page number and page size.
        ///</summary>
        private void UpdateDisplayedPage()
        {
            Cards.Clear();
            // Counts and the empty message are still raised so the view shows the empty state, but
            // there is no card to select.
            if (allCards.Count == 0 || MaxCardsDisplay <= 0)
            {
                RaisePropertyChanged("IsDisplayingEmptyMessage");
                RaisePropertyChanged("IsPageNavigationApplicable");
                RaisePropertyChanged("DisplayedClustersCount");
                RaisePropertyChanged("TotalClustersCount");
                RaisePropertyChanged("TotalSuggestionsCount");
                countPaneViewModel?.UpdateCount();
                return;
            }

            // Calculate page boundaries
            int startIndex = CurrentPageNumber * MaxCardsDisplay;
            // Guards against a page that is out of range after a page size change.
            if (startIndex >= allCards.Count)
            {
                CurrentPageNumber = 0;
                startIndex = 0;
            }

            // The last page may be partial, e.g. page 2 of 41 cards at size 20 runs from 40 to 41
            // and shows one card.
            int endIndex = Math.Min(startIndex + MaxCardsDisplay, allCards.Count);

            // Add cards for the current page
            for (int i = startIndex; i < endIndex; i++)
            {
                Cards.Add(allCards[i]);
            }

            RaisePropertyChanged("IsDisplayingEmptyMessage");
            RaisePropertyChanged("IsPageNavigationApplicable");
            RaisePropertyChanged("DisplayedClustersCount");
            RaisePropertyChanged("TotalClustersCount");
            RaisePropertyChanged("TotalSuggestionsCount");
            countPaneViewModel?.UpdateCount();

            // Select first card by default
            SelectCardAt(0);
        }

        private void DisplayNextPage()
        {
            if (!IsPageNavigationApplicable)
                return;

            int nextPage = CurrentPageNumber + 1;
            // Wraps past the last page, e.g. with 41 cards at size 20, moving on from page 2 gives
            // 3 * 20 = 60, which is at least 41, so page 0 is shown.
            if (nextPage * MaxCardsDisplay >= allCards.Count)
            {
                // wrap around to zero-th page
                nextPage = 0;
            }

            CurrentPageNumber = nextPage;
            UpdateDisplayedPage();
        }

        private void DisplayPreviousPage()
        {
            if (!IsPageNavigationApplicable)
                return;

            int previousPage = CurrentPageNumber - 1;
            // Going back from page 0 wraps to the last page, (41 - 1) / 20 = 2 in the same
            // example.
            if (previousPage < 0)
                previousPage = (allCards.Count - 1) / MaxCardsDisplay;

            CurrentPageNumber = previousPage;
            UpdateDisplayedPage();
        }

        private void MoveSelection(FaceSelectionDirection key)
        {
            if (Cards.Count == 0)
                return;

            int currentIndex = FindSelectedCardIndex();
            // With nothing selected, Left and Up start from the last card and Right and Down from
            // the first.
            if (currentIndex < 0)
            {
                int nextIndex = (key == FaceSelectionDirection.Left || key == FaceSelectionDirection.Up)
                    ? Cards.Count - 1
                    : 0;
                SelectCardAt(nextIndex);
                return;
            }

            int calculatedIndex;
            if (key == FaceSelectionDirection.Up || key == FaceSelectionDirection.Down)
            {
                int rows = Cards.Count;
                if (cardsByRow > 0)
                    rows = (Cards.Count % cardsByRow == 0) ? Cards.Count / cardsByRow : Cards.Count / cardsByRow + 1;
                if (rows < 1)
                    rows = 1;
                calculatedIndex = FaceSelection.VerticalFaceSelection(
                    key,
                    Cards.Count,
                    Math.Max(1, cardsByRow),
                    rows,
                    currentIndex);
            }
            else
            {
                // Horizontal movement needs only the card count and current position, not the row
                // layout.
                calculatedIndex = FaceSelection.HorizontalFaceSelection(key, Cards.Count, currentIndex);
            }

            // SelectCardAt maps any out-of-range result to the first card.
            SelectCardAt(calculatedIndex);
        }

        private int FindSelectedCardIndex()
        {
            for (int i = 0; i < Cards.Count; i++)
            {
                // Only PersonPickerCardViewModelBase items can hold a selection, and the first
                // selected one found wins.
                if (Cards[i] is PersonPickerCardViewModelBase card && card.IsSelected)
                    return i;
            }
            return -1;
        }

        private void SelectCardAt(int index)
        {
            if (Cards.Count == 0)
                return;

            // An out-of-range index falls back to the first card instead of being clamped, e.g.
            // index 25 on a 20-card page selects card 0.
            if (index < 0 || index >= Cards.Count)
                index = 0;

            for (int i = 0; i < Cards.Count; i++)
            {
                // Clearing the others in the same pass leaves at most one selected card.
                if (Cards[i] is PersonPickerCardViewModelBase card)
                    card.IsSelected = (i == index);
            }
        }

        private void ActivateSelectedCard()
        {
            // Only the two concrete card types are activated, and the first selected one ends the
            // search; with no selection nothing happens.
            foreach (var card in Cards)
            {
                if (card is PersonSuggestionCardViewModel personCard && personCard.IsSelected)
                {
                    personCard.SelectCommand.Execute();
                    return;
                }
                if (card is LoneSuggestionsCardViewModel loneCard && loneCard.IsSelected)
                {
                    loneCard.SelectCommand.Execute();
                    return;
                }
            }
        }

        ///<summary>
        /// Clears people with suggestions view and unhooks
        /// handler for collection changes.
        ///</summary>
        private void ClearPeopleWithSuggestionsView()
        {
            // Both InitializePeopleWithSuggestionsView and ViewDisappearing call this, so the null
            // check makes a repeated call do nothing.
            if (peopleWithSuggestionsView != null)
            {
                // Unhooked before disposal so the discarded view can no longer drive
                // RebuildAllCards.
                peopleWithSuggestionsView.CollectionChanged -= PeopleWithSuggestionsView_CollectionChanged;
                peopleWithSuggestionsView.Dispose();
                peopleWithSuggestionsView = null;
            }
        }

        #endregion
    }
}
