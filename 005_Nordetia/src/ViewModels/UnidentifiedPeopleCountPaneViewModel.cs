/*
 * Keeps a count pane for unidentified faces in step with its parent workspace. While the view is
 * showing, it holds filtered live views over the shared people and face stores. Changes in three
 * of those views trigger a full recount, which copies visibility, display mode and paging numbers
 * from the parent. A fourth, wider view backs the global unidentified-face count and only raises
 * change notifications for it. ViewAppearing builds all four views and ViewDisappearing
 * unsubscribes and disposes them, so each show and hide pair starts from fresh views.
 */
using Nordetia.Core.Collections;
using Nordetia.Core.Interfaces;
using Nordetia.Core.Models;
using MvvmCross.ViewModels;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Nordetia.ViewModels.Interfaces;
using Nordetia.Core;
using Nordetia.Core.DataPersistence;
using NLog;

namespace Nordetia.ViewModels
{
    public class UnidentifiedPeopleCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        private static ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches unidentified people with more than one face. Its contents are never read; only
        /// its change events matter.
        /// </summary>
        private EntityCollectionView<TrackedPerson> lonePersonCollectionView;
        private EntityCollectionView<TrackedFace> displayedLonePersonCollectionView;
        private EntityCollectionView<TrackedFace> displayedClusteredFacesCollectionView;
        private EntityCollectionView<TrackedFace> globalUnidentifiedFacesCollectionView;


        private UnidentifiedWorkspaceViewModel _parentViewModel;

        /// <summary>
        /// Set once the views exist, so a repeated ViewAppearing does not subscribe twice, and
        /// cleared on disappearing so the next appearance rebuilds them.
        /// </summary>
        private bool _Initialized = false;

        public bool IsDisplayingLoneFaces
        {
            get => _isDisplayingLonePeople;
            private set { SetProperty(ref _isDisplayingLonePeople, value); }
        }
        private bool _isDisplayingLonePeople = false;

        public bool IsDisplayingClusteredFaces
        {
            get => _isDisplayingClusteredFaces;
            private set { SetProperty(ref _isDisplayingClusteredFaces, value); }
        }
        private bool _isDisplayingClusteredFaces = false;

        public bool IsDisplayingSavedForLaterFaces
        {
            get => _isDisplayingSavedForLaterFaces;
            private set { SetProperty(ref _isDisplayingSavedForLaterFaces, value); }
        }
        private bool _isDisplayingSavedForLaterFaces = false;

        /// <summary>
        /// Falls back to 0 whenever the global view is null, as before the first appearance or
        /// after disappearing.
        /// </summary>
        public int GlobalUnidentifiedFacesCount => globalUnidentifiedFacesCollectionView?.Count ?? 0;
        /// <summary>
        /// For example, a count of 1 gives false, while 0 or 3 give true.
        /// </summary>
        public bool IsGlobalPlural => (GlobalUnidentifiedFacesCount != 1);

        public UnidentifiedPeopleCountPaneViewModel(UnidentifiedWorkspaceViewModel parent)
        {
            _Initialized = false;
            _parentViewModel = parent;
        }

        public override void ViewAppearing()
        {
            Logger.Trace("ViewAppearing()");

            if (!_Initialized)
            {
                lonePersonCollectionView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p =>
                {
                    return p.IdentificationStatus == IdentificationStatus.Unidentified &&
                        p.FacesCount > 1;
                });
                lonePersonCollectionView.CollectionChanged += EntityCollectionChanged;

                // Single-face clusters with no suggestion that are neither deleted nor saved for
                // later.
                displayedLonePersonCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f =>
                {
                    return f.IdentificationStatus == IdentificationStatus.Unidentified &&
                        f.NumFacesInCluster == 1 &&
                        !f.SuggestionId.HasValue &&
                        !f.Deleted &&
                        !f.SavedForLater;
                });
                displayedLonePersonCollectionView.CollectionChanged += EntityCollectionChanged;

                // Same test as the view above except it requires SavedForLater, so the two views
                // never share a face.
                displayedClusteredFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f =>
                {
                    return f.IdentificationStatus == IdentificationStatus.Unidentified &&
                        f.NumFacesInCluster == 1 &&
                        !f.SuggestionId.HasValue &&
                        !f.Deleted &&
                        f.SavedForLater;
                });
                displayedClusteredFacesCollectionView.CollectionChanged += EntityCollectionChanged;


                SubscribeToGlobalUnidentifiedFacesCollectionView();
                // Sets the counts right away instead of waiting for the first collection change.
                UpdateCount();

                _Initialized = true;
            }

            // Raised on every appearance, including when the views already exist, so bindings
            // reread the global count.
            RaisePropertyChanged("GlobalUnidentifiedFacesCount");
            RaisePropertyChanged("GlobalUnidentifiedFacesCountFormatted");
        }

        public override void ViewDisappearing()
        {
            Logger.Trace("ViewDisappearing()");
            base.ViewDisappearing();

            if (_Initialized)
            {
                // Each handler is detached before Dispose so a late event cannot run UpdateCount
                // on a view being torn down.
                lonePersonCollectionView.CollectionChanged -= EntityCollectionChanged;
                lonePersonCollectionView.Dispose();
                lonePersonCollectionView = null;

                displayedLonePersonCollectionView.CollectionChanged -= EntityCollectionChanged;
                displayedLonePersonCollectionView.Dispose();
                displayedLonePersonCollectionView = null;

                displayedClusteredFacesCollectionView.CollectionChanged -= EntityCollectionChanged;
                displayedClusteredFacesCollectionView.Dispose();
                displayedClusteredFacesCollectionView = null;

                _Initialized = false;
                // The global view goes through its own helper, which also tolerates a null view.
                DisposeGlobalUnidentifiedFacesCollectionView();
            }
        }


        /// <summary>
        /// Ignores which collection changed and rebuilds every value from the parent workspace, so
        /// it can run after any event.
        /// </summary>
        public override Task UpdateCount()
        {
            // With no face view models in the parent, the pane hides and all three display flags
            // become false.
            IsVisible = _parentViewModel.UnidentifiedFaceViewModels.Count > 0;
            IsDisplayingLoneFaces = IsVisible && _parentViewModel.IsDisplayingLoneFaces;
            // Clustered mode is the fallback when the parent shows neither lone nor
            // saved-for-later faces. If the parent sets both of those flags, the lone and
            // saved-for-later flags here are both true.
            IsDisplayingClusteredFaces = IsVisible && !_parentViewModel.IsDisplayingLoneFaces && !_parentViewModel.IsDisplayingSavedForLaterFaces;
            IsDisplayingSavedForLaterFaces = IsVisible && _parentViewModel.IsDisplayingSavedForLaterFaces;
            // The total, the displayed count and the first and last face numbers all come from the
            // parent, which owns the paging.
            TotalCount = _parentViewModel.GetDisplayedFaceCount();
            DisplayCount = _parentViewModel.GetDisplayedUnknownFacesCount();
            StartIndex = _parentViewModel.GetFirstFaceNumber();
            EndIndex = _parentViewModel.GetLastFaceNumber();
            RaisePropertyChanged("GlobalUnidentifiedFacesCount");
            return Task.CompletedTask;
        }

        private void EntityCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCount();
        }

        private void DisposeGlobalUnidentifiedFacesCollectionView()
        {
            if (globalUnidentifiedFacesCollectionView != null)
            {
                globalUnidentifiedFacesCollectionView.CollectionChanged -= GlobalUnidentifiedFacesCollectionView_CollectionChanged;
                globalUnidentifiedFacesCollectionView.Dispose();
                globalUnidentifiedFacesCollectionView = null;
            }
        }


        private void SubscribeToGlobalUnidentifiedFacesCollectionView()
        {
            // Drops any existing view first, so calling this again never leaves two subscriptions.
            DisposeGlobalUnidentifiedFacesCollectionView();

            // Wider than the displayed views: it has no cluster-size or saved-for-later test, so
            // it counts every unidentified face that is not deleted and has no suggestion.
            globalUnidentifiedFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => 
            {
                return f.IdentificationStatus == IdentificationStatus.Unidentified &&
                    f.SuggestionId == null &&
                    !f.Deleted;
            });

            globalUnidentifiedFacesCollectionView.CollectionChanged += GlobalUnidentifiedFacesCollectionView_CollectionChanged;
        }

        private void GlobalUnidentifiedFacesCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Reset can change the item count. Replace and Move keep it the
            // same, so they raise nothing.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    RaisePropertyChanged("GlobalUnidentifiedFacesCount");
                    RaisePropertyChanged("GlobalUnidentifiedFacesCountFormatted");
                    break;
                default:
                    break;
            }
        }
        
    }
}
