/*
 * Shows the pane's counts of identified people and tagged faces, and the range of people on the
 * current page. On the first ViewAppearing it builds filtered live views over the data provider's
 * people and faces and subscribes to their change events. It then keeps TotalTaggedFaces and the
 * paging figures current as those views change. ViewDisappearing unsubscribes and disposes the
 * views, so the next appearance builds them again. Paging numbers come from the parent
 * PeopleViewModel's page number, page size and gallery items.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels {
    public class PeopleCountPaneViewModel : PagedCountPaneBaseViewModel {
        public PeopleCountPaneViewModel (PeopleViewModel parent)
            : base () {
            _isEntityCollectionViewsCreated = false;
            _parentViewModel = parent;
        }

        public long TotalTaggedFaces {
            get {
                return _totalTaggedFaces;
            }
            protected set {
                SetProperty (ref _totalTaggedFaces, value, "TotalTaggedFaces");
            }
        }
        private long _totalTaggedFaces;

        public override void ViewAppearing () {
            _logger.Trace ("PeopleCountPaneViewModel - ViewAppearing ()");
            // The flag makes sure views and handlers are created only once per appear/disappear
            // cycle, so handlers are not subscribed twice.
            if (!_isEntityCollectionViewsCreated) {

                // Only people whose status is Identified are counted, so TotalCount counts
                // identified people only.
                _people = new EntityCollectionView<TrackedPerson> (
                    NordetiaDataProvider.People, x => x.IdentificationStatus == PersonIdentificationStatus.Identified);
                _people.CollectionChanged += OnPeopleChanged;

                _trackedFaces = new EntityCollectionView<TrackedFace> (NordetiaDataProvider.Faces,
                    x => x.IdentificationStatus == PersonIdentificationStatus.Identified && x.Deleted == false);
                _trackedFaces.CollectionChanged += OnTotalTaggedFacesChanged;

                // The initial count is set here because the change handler only reacts to later
                // Add and Remove events.
                TotalTaggedFaces = _trackedFaces.Count;

                UpdateCount ();
                _isEntityCollectionViewsCreated = true;
            }
            base.ViewAppearing ();
        }

        public override void ViewDisappearing () {
            _logger.Trace ("PeopleCountPaneViewModel - ViewDisappearing ()");

            base.ViewDisappearing ();

            // After this the views are null; UpdateCount copes with that by treating a null people
            // view as a count of zero.
            if (_isEntityCollectionViewsCreated) {
                _people.CollectionChanged -= OnPeopleChanged;
                _people.Dispose ();
                _people = null;

                _trackedFaces.CollectionChanged -= OnTotalTaggedFacesChanged;
                _trackedFaces.Dispose ();
                _trackedFaces = null;

                _isEntityCollectionViewsCreated = false;
            }
        }

        private void OnTotalTaggedFacesChanged (object sender, NotifyCollectionChangedEventArgs e) {
            // Only Add and Remove refresh the count; Reset, Move and Replace events leave
            // TotalTaggedFaces unchanged.
            switch ((e.Action)) {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    TotalTaggedFaces = _trackedFaces.Count;
                    break;
            }
        }

        public override Task UpdateCount () {
            IsVisible = !_parentViewModel.IsNavigateToSettingsPromptDisplayed;
            TotalCount = _people?.Count ?? 0;
            displayCount = _parentViewModel.FaceGalleryItemViewModels.Count;
            // The page number is zero-based here: page 0 gives StartIndex 1, and page 2 with
            // MaxPeopleDisplay 20 gives StartIndex 41.
            StartIndex = (_parentViewModel.CurrentPageNumber * _parentViewModel.MaxPeopleDisplay) + 1;
            // For example, StartIndex 41 with DisplayCount 15 gives EndIndex 55.
            EndIndex = StartIndex + DisplayCount - 1;
            RaisePropertyChanged ("UpdateButtonStates");
            // All the work is synchronous, so an already completed task is returned.
            return Task.FromResult (0);
        }

        private void OnPeopleChanged (object sender, NotifyCollectionChangedEventArgs e) {
            switch (e.Action) {
                // A Replace swaps one item for another, so the number of people stays the same and
                // no recount is needed.
                case NotifyCollectionChangedAction.Replace:
                    break;
                default:
                    UpdateCount ();
                    break;
            }
        }

        private PeopleViewModel _parentViewModel;
        private EntityCollectionView<TrackedPerson> _people;
        private bool _isEntityCollectionViewsCreated;
        private EntityCollectionView<TrackedFace> _trackedFaces;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger ();
    }
}
