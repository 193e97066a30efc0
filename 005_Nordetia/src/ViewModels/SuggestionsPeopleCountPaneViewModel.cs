/*
 * Count pane for the suggestions workspace. It pulls visibility, mode and paging figures from the
 * parent workspace view model on each UpdateCount, and separately tracks the global number of
 * suggestions through a live collection view over the data provider's suggestions. That view is
 * built when the pane appears and disposed when it disappears, so the global count is watched only
 * while the pane is shown. Collection changes re-announce the global count and its plural flag but
 * do not recompute the paged figures.
 */
using System;
using System.Collections.Specialized;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels
{
    public class SuggestionsPeopleCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        static ILogger logger = LogManager.GetCurrentClassLogger();

        readonly SuggestionsWorkspaceViewModel parent;
        string personName;
        bool isDisplayingLoneSuggestions;
        bool isDisplayingClusteredSuggestions;

        /// <summary>
        /// The filter accepts every suggestion, so Count is the provider's full total; null while
        /// the pane is hidden.
        /// </summary>
        EntityCollectionView<TrackedSuggestion> allEntitiesCollectionView;

        /// <summary>
        /// Stops a repeated ViewAppearing without a ViewDisappearing in between from building a
        /// second view and subscription.
        /// </summary>
        bool didInitCollectionChangedSubscriptions;

        public string PersonName
        {
            get => personName;
            set => SetProperty(ref personName, value);
        }

        public bool IsDisplayingLoneSuggestions
        {
            get => isDisplayingLoneSuggestions;
            private set => SetProperty(ref isDisplayingLoneSuggestions, value);
        }

        public bool IsDisplayingClusteredSuggestions
        {
            get => isDisplayingClusteredSuggestions;
            private set => SetProperty(ref isDisplayingClusteredSuggestions, value);
        }

        /// <summary>
        /// Falls back to 0 before the first ViewAppearing and after ViewDisappearing, when no view
        /// exists.
        /// </summary>
        public int AllSuggestionsCount => allEntitiesCollectionView?.Count ?? 0;

        /// <summary>
        /// True for 0 as well as for any count above 1; only exactly 1 gives false.
        /// </summary>
        public bool IsGlobalTotalPlural => AllSuggestionsCount != 1;

        public SuggestionsPeopleCountPaneViewModel(SuggestionsWorkspaceViewModel parent)
        {
            this.parent = parent;
        }

        public override void ViewAppearing()
        {
            logger.Trace("ViewAppearing()");

            if (!didInitCollectionChangedSubscriptions)
            {
                InitializeCollectionChangedSubscriptions();
                didInitCollectionChangedSubscriptions = true;
            }

            UpdateCount();

            // These computed properties have no setter to raise change events, and the view may
            // have just been rebuilt, so bindings are told to re-read them.
            RaisePropertyChanged(nameof(AllSuggestionsCount));
            RaisePropertyChanged(nameof(IsGlobalTotalPlural));
        }

        public override void ViewDisappearing()
        {
            logger.Trace("ViewDisappearing()");

            base.ViewDisappearing();

            // Clearing the flag lets the next ViewAppearing rebuild the view that was just
            // disposed.
            CleanupCollectionChangedSubscriptions();
            didInitCollectionChangedSubscriptions = false;
        }

        public override System.Threading.Tasks.Task UpdateCount()
        {
            // The pane is hidden when the parent has no suggestion view models or shows its
            // people-limit message; both mode flags then become false.
            IsVisible = parent.SuggestionViewModels.Count > 0 && !parent.IsDisplayingGreaterThanPeopleLimitMessage;

            IsDisplayingLoneSuggestions = IsVisible && parent.IsLoneMode;
            IsDisplayingClusteredSuggestions = IsVisible && !parent.IsLoneMode;

            TotalCount = parent.GetContextualTotalSuggestionsCount();
            DisplayCount = parent.GetDisplayedSuggestionPeopleCount();
            StartIndex = parent.GetContextualDisplayStartIndex();
            EndIndex = parent.GetContextualDisplayEndIndex();

            // All work above is synchronous, so an already completed task satisfies the override.
            return System.Threading.Tasks.Task.FromResult(0);
        }

        public void UpdatePersonName(string name)
        {
            PersonName = name;
        }

        void CleanupCollectionChangedSubscriptions()
        {
            if (null != allEntitiesCollectionView)
            {
                allEntitiesCollectionView.CollectionChanged -= AllEntitiesCollectionView_CollectionChanged;
                allEntitiesCollectionView.Dispose();
                allEntitiesCollectionView = null;
            }
        }

        void InitializeCollectionChangedSubscriptions()
        {
            // Disposes any existing view first, so at most one view and one handler are live.
            CleanupCollectionChangedSubscriptions();

            allEntitiesCollectionView = new EntityCollectionView<TrackedSuggestion>(NordetiaDataProvider.Suggestions, suggestion => true);
            allEntitiesCollectionView.CollectionChanged += AllEntitiesCollectionView_CollectionChanged;
        }

        void AllEntitiesCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            logger.Debug("AllEntitiesCollectionView_CollectionChanged(): Action: {0}", e.Action);

            // Move and Replace leave the count unchanged, so only Add, Remove and Reset trigger
            // notifications.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    RaisePropertyChanged(nameof(AllSuggestionsCount));
                    RaisePropertyChanged(nameof(IsGlobalTotalPlural));
                    break;
            }
        }
    }
}
