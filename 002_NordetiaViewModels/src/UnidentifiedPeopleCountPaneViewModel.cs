/*
 * Keeps the count and paging pane of the unidentified workspace in step with the face library.
 * When the view appears, it builds filtered live views over NordetiaDataProvider.People and
 * NordetiaDataProvider.Faces. Changes to any of those views trigger UpdateCount, which copies
 * visibility, mode flags, totals and the paging range from the parent workspace. A fourth, wider
 * view of all unidentified faces feeds the global count shown on a button. The initialized flag
 * pairs ViewAppearing with ViewDisappearing: views are created once per appearance, then
 * unsubscribed and disposed, and rebuilt on the next appearance.
 */
using MvvmCross.Commands;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class UnidentifiedPeopleCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each view is null before the pane first appears and again after it disappears. Code
        /// reading them must allow for that, as GlobalUnidentifiedFacesCount does by falling back
        /// to 0.
        /// </summary>
        private EntityCollectionView<TrackedPerson>? unidentifiedPeopleView;
        private EntityCollectionView<TrackedFace>? unidentifiedLoneFacesView;
        private EntityCollectionView<TrackedFace>? unidentifiedSavedForLaterFacesView;
        private EntityCollectionView<TrackedFace>? allUnidentifiedFacesView;

        /// <summary>
        /// Source of every number UpdateCount publishes. This pane only mirrors the parent's state.
        /// </summary>
        UnidentifiedWorkspaceViewModel parent;

        private bool isDisplayingLoneFaces;
        public bool IsDisplayingLoneFaces
        {
            get => isDisplayingLoneFaces;
            private set => SetProperty(ref isDisplayingLoneFaces, value);
        }

        private bool isDisplayingClusteredFaces;
        public bool IsDisplayingClusteredFaces
        {
            get => isDisplayingClusteredFaces;
            private set => SetProperty(ref isDisplayingClusteredFaces, value);
        }

        private bool isDisplayingSavedForLaterFaces;
        public bool IsDisplayingSavedForLaterFaces
        {
            get => isDisplayingSavedForLaterFaces;
            private set => SetProperty(ref isDisplayingSavedForLaterFaces, value);
        }

        /// <summary>
        /// Whole library count, regardless of filtering.
        /// </summary>
        public int GlobalUnidentifiedFacesCount => allUnidentifiedFacesView?.Count ?? 0;

        /// <summary>
        /// Whole library count, regardless of filtering.
        /// </summary>
        public bool IsGlobalPlural => GlobalUnidentifiedFacesCount != 1;

        /// <summary>
        /// Guards against building and subscribing the views twice across repeated ViewAppearing
        /// calls without a ViewDisappearing in between.
        /// </summary>
        private bool initialized = false;

        public UnidentifiedPeopleCountPaneViewModel(UnidentifiedWorkspaceViewModel parent)
        {
            this.parent = parent;
        }

        public override void ViewAppearing()
        {
            logger.Trace($"ViewAppearing()");

            if (!initialized)
            {
                // Only unidentified clusters with more than one face count as people here. Single
                // faces are tracked by the face views below.
                unidentifiedPeopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p => p.IdentificationStatus == PersonIdentificationStatus.NotIdentified && p.FacesCount > 1);
                unidentifiedPeopleView.CollectionChanged += CollectionView_CollectionChanged;

                // Lone faces have a cluster of exactly one, no suggestion, are not deleted and are
                // not saved for later. The next view differs only by requiring SavedForLater, so a
                // face belongs to at most one of the two.
                unidentifiedLoneFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && f.NumFacesInCluster == 1 && f.SuggestionId is null && !f.Deleted && !f.SavedForLater);
                unidentifiedLoneFacesView.CollectionChanged += CollectionView_CollectionChanged;

                unidentifiedSavedForLaterFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && f.NumFacesInCluster == 1 && f.SuggestionId is null && !f.Deleted && f.SavedForLater);
                unidentifiedSavedForLaterFacesView.CollectionChanged += CollectionView_CollectionChanged;

                // A separate view of all UNIDENTIFIED faces so we can update the global unidentified faces count on the "Identified People" button
                InitializeAllUnidentifiedFacesView();

                // Run once right after the views are built, so the pane reflects the current
                // library before any change event arrives.
                UpdateCount();

                initialized = true;
            }

            // Always raise in case the library face count changed while this view was hidden
            this.RaisePropertyChanged(nameof(GlobalUnidentifiedFacesCount));
            this.RaisePropertyChanged(nameof(IsGlobalPlural));
        }

        public override void ViewDisappearing()
        {
            logger.Trace($"ViewDisappearing()");

            // The base teardown runs before the views are released.
            base.ViewDisappearing();

            // The null-forgiving operators rely on initialized being true only after ViewAppearing
            // has created all three views.
            if (initialized)
            {
                unidentifiedPeopleView!.CollectionChanged -= CollectionView_CollectionChanged;
                unidentifiedPeopleView!.Dispose();
                unidentifiedPeopleView = null;

                unidentifiedLoneFacesView!.CollectionChanged -= CollectionView_CollectionChanged;
                unidentifiedLoneFacesView!.Dispose();
                unidentifiedLoneFacesView = null;

                unidentifiedSavedForLaterFacesView!.CollectionChanged -= CollectionView_CollectionChanged;
                unidentifiedSavedForLaterFacesView!.Dispose();
                unidentifiedSavedForLaterFacesView = null;
                // Resetting the flag makes the next ViewAppearing rebuild the views against the
                // current library.
                initialized = false;

                // Dispose of the view of all unidentified faces as well
                ClearAllUnidentifiedFacesView();
            }
        }

        /// <summary>
        /// Updates counts and visibility based on collection states and control placement.
        /// </summary>
        public override Task UpdateCount()
        {
            // An empty tile list hides the pane and forces all three mode flags to false.
            // Otherwise exactly one flag is true, because clustered mode is whatever is neither
            // lone nor saved for later.
            IsVisible = parent.UnidentifiedFaceViewModels.Count > 0;

            IsDisplayingLoneFaces = IsVisible && parent.IsDisplayingLoneFaces;
            IsDisplayingClusteredFaces = IsVisible && !parent.IsDisplayingLoneFaces && !parent.IsDisplayingSavedForLaterFaces;
            IsDisplayingSavedForLaterFaces = IsVisible && parent.IsDisplayingSavedForLaterFaces;

            TotalCount = parent.GetContextualTotalFacesCount();
            DisplayCount = parent.GetDisplayedUnknownFacesCount();

            StartIndex = parent.GetContextualDisplayStartIndex();
            EndIndex = parent.GetContextualDisplayEndIndex();

            // Only the global count is notified here. IsGlobalPlural is notified in ViewAppearing
            // and in the all-faces change handler.
            this.RaisePropertyChanged(nameof(GlobalUnidentifiedFacesCount));

            return Task.CompletedTask;
        }

        private void CollectionView_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCount();
        }

        /// <summary>
        /// Can be called whether or not the view exists, which lets
        /// InitializeAllUnidentifiedFacesView call it unconditionally.
        /// </summary>
        private void ClearAllUnidentifiedFacesView()
        {
            // Clean up the count view if it was existing.
            if (allUnidentifiedFacesView is not null)
            {
                allUnidentifiedFacesView.CollectionChanged -= AllUnidentifiedFacesView_CollectionChanged;
                allUnidentifiedFacesView.Dispose();
                allUnidentifiedFacesView = null;
            }
        }

        private void InitializeAllUnidentifiedFacesView()
        {
            // Clean up any existing view first
            ClearAllUnidentifiedFacesView();

            // Wider than the lone and saved-for-later filters: cluster size and SavedForLater are
            // ignored. Clustered, lone and saved faces all count toward the global number, as long
            // as they have no suggestion and are not deleted.
            allUnidentifiedFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f =>
            f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && f.SuggestionId is null && !f.Deleted);

            allUnidentifiedFacesView.CollectionChanged += AllUnidentifiedFacesView_CollectionChanged;
        }

        private void AllUnidentifiedFacesView_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Raise property change so the global unidentified faces count button updates.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    this.RaisePropertyChanged(nameof(GlobalUnidentifiedFacesCount));
                    this.RaisePropertyChanged(nameof(IsGlobalPlural));
                    break;
                default:
                    // Replace/Move batch not relevant to this collection
                    break;
            }
        }
    }

}
