using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using NLog;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using SysDrawImg = System.Drawing.Imaging;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Shows the range and total of a person's faces for the parent gallery's current page.
    /// </summary>
    public class PeopleDetailsFaceCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        private EntityCollectionView<TrackedFace> associatedFacesView;
        private bool initialized = false;

        private TrackedPerson person;

        PeopleDetailsFaceGalleryViewModel parent;

        public PeopleDetailsFaceCountPaneViewModel(TrackedPerson person, PeopleDetailsFaceGalleryViewModel parent)
        {
            this.person = person;
            this.parent = parent;
        }

        public override void ViewAppearing()
        {
            logger.Trace("ViewAppearing()");

            // The view is built once per appearance; ViewDisappearing disposes it and clears this
            // flag, so the next appearance rebuilds it.
            if (!initialized)
            {
                // This will retrieve all the faces associated with this person at once. We will need most of them on this page anyway and it lets us know
                // exactly how many faces are associated with this person.
                associatedFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => f.PersonId == person.Id && !f.Deleted);

                // If we reassign a face from this person to another, we'll get a CollectionChanged event from our collection view and update the number of faces.
                associatedFacesView.CollectionChanged += AssociatedFacesView_CollectionChanged;

                UpdateCount();

                initialized = true;
            }

            base.ViewAppearing();
        }

        public override void ViewDisappearing()
        {
            logger.Trace("ViewDisappearing()");

            if (associatedFacesView != null)
            {
                // The handler is removed before disposal so that a late change cannot update the
                // count on a discarded view.
                associatedFacesView.CollectionChanged -= AssociatedFacesView_CollectionChanged;
                associatedFacesView.Dispose();
                associatedFacesView = null;
            }

            initialized = false;

            base.ViewDisappearing();
        }

        /// <summary>
        /// The range is 1-based. With page 2 (0-based), 50 per page and 50 shown, StartIndex is 101
        /// and EndIndex is 150.
        /// </summary>
        public override Task UpdateCount()
        {
            displayCount = parent.FaceGalleryItemViewModels.Count;

            // TotalCount keeps its last value while the view is null, which is between
            // disappearing and reappearing.
            if (associatedFacesView != null)
                TotalCount = associatedFacesView.Count;

            StartIndex = (parent.CurrentPageNumber * parent.MaxFaceDisplay) + 1;
            // With no faces shown, EndIndex is StartIndex - 1, an empty range.
            EndIndex = StartIndex + DisplayCount - 1;

            RaisePropertyChanged(() => TotalCountGreaterThanZero);

            return Task.FromResult(0);
        }

        private void AssociatedFacesView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCount();
        }
    }
}
