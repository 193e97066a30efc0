/*
 * Shows paging counts for one person's face gallery. When the view first appears, it opens a live
 * filtered view of that person's non-deleted faces and recomputes the counts whenever that view
 * changes. When the view disappears, it unsubscribes from and disposes that view. The total comes
 * from the live face view, while the displayed count and page position come from the parent
 * gallery, so the parent's page state must be current before UpdateCount runs.
 */
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsFaceCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        #region Constructor

        public PeopleDetailsFaceCountPaneViewModel(TrackedPerson person, PeopleDetailsFaceGalleryViewModel parent)
        {
            this.person = person;
            this.parent = parent;
        }

        #endregion

        #region PageCountPaneBase

        public override void ViewAppearing()
        {
            logger.Trace("ViewAppearing");

            // The flag stops repeated appearances from creating a second filtered view and a
            // duplicate CollectionChanged subscription.
            if (!viewAppeared)
            {
                // Track face count
                faceCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, face => (face.PersonId == person.Id && !face.Deleted));
                faceCollectionView.CollectionChanged += OnViewCollectionChanged;

                // Set our initial count            
                UpdateCount();
                viewAppeared = true;
            }

            base.ViewAppearing();
        }

        public override void ViewDisappearing()
        {
            logger.Trace("ViewDisappearing");

            if (faceCollectionView != null)
            {
                // Unsubscribe
                faceCollectionView.CollectionChanged -= OnViewCollectionChanged;
                // Unsubscribing first keeps change events from reaching UpdateCount while the view
                // is torn down; nulling it makes a later UpdateCount leave TotalCount unchanged.
                faceCollectionView.Dispose();
                faceCollectionView = null;
            }

            viewAppeared = false;
            base.ViewDisappearing();
        }

        public override Task UpdateCount()
        {
            displayCount = parent.FaceGalleryItemViewModels.Count;

            if (faceCollectionView != null)
            {
                TotalCount = faceCollectionView.Count;
            }

            // Page numbers are zero-based and indices one-based: page 2 with 20 faces per page and
            // 15 shown gives StartIndex 41 and EndIndex 55.
            StartIndex = (parent.CurrentPageNumber * parent.MaxFaceDisplay) + 1;
            EndIndex = StartIndex + DisplayCount - 1;

            // Let all the commands know we need re-evaluating
            RaisePropertyChanged("CommandsContext");

            return Task.FromResult(0);
        }

        #endregion

        #region Events

        private void OnViewCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCount();
        }

        #endregion

        #region Private members

        private TrackedPerson person;
        private PeopleDetailsFaceGalleryViewModel parent;
        private EntityCollectionView<TrackedFace> faceCollectionView;

        private bool viewAppeared = false;

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
