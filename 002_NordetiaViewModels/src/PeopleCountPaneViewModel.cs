/*
 * Keeps the paging summary for the people gallery: the total number of identified people, how many
 * items the current page shows, and the start and end positions of that page, plus a separate
 * count of identified faces that are not deleted. Two filtered live views over the data provider's
 * people and faces are built when the view first appears and torn down when it disappears. Their
 * change events trigger recounts. UpdateCount reads the page number, page size and gallery items
 * from the parent PeopleViewModel, so those must be current before it runs.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PeopleCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private EntityCollectionView<TrackedPerson> identifiedPeopleView;
        private EntityCollectionView<TrackedFace> taggedFacesView;
        private long totalTaggedFaces;
        private PeopleViewModel parent;

        public long TotalTaggedFaces
        {
            get { return totalTaggedFaces; }
            protected set { SetProperty(ref totalTaggedFaces, value); }
        }

        public PeopleCountPaneViewModel(PeopleViewModel parent)
        {
            this.parent = parent;
        }

        private bool initialized = false;
        public override void ViewAppearing()
        {
            logger.Trace("ViewAppearing()");
            //query must run on main, so even if managing the logic within the overall async start of viewmodels
            //better here
            if (!initialized)
            {
                // The initialized flag makes repeated ViewAppearing calls build the views and
                // attach handlers only once; ViewDisappearing clears it, so the next appearance
                // builds them again.
                identifiedPeopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p => p.IdentificationStatus == PersonIdentificationStatus.Identified);
                identifiedPeopleView.CollectionChanged += IdentifiedPeopleView_CollectionChanged;
                taggedFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, p => p.IdentificationStatus == PersonIdentificationStatus.Identified && !p.Deleted);
                taggedFacesView.CollectionChanged += TaggedFacesView_CollectionChanged;
                // Seeded here because the faces handler only fires on later Add or Remove changes.
                TotalTaggedFaces = taggedFacesView.Count;
                UpdateCount();
                initialized = true;
            }

            base.ViewAppearing();
        }

        public override void ViewDisappearing()
        {
            logger.Trace("ViewDisappearing()");
            base.ViewDisappearing();


            // Handlers are detached before Dispose and the fields set to null. After this,
            // UpdateCount reports a TotalCount of 0 through the null-conditional read.
            if (initialized)
            {
                identifiedPeopleView.CollectionChanged -= IdentifiedPeopleView_CollectionChanged;
                identifiedPeopleView.Dispose();
                identifiedPeopleView = null;
                taggedFacesView.CollectionChanged -= TaggedFacesView_CollectionChanged;
                taggedFacesView.Dispose();
                taggedFacesView = null;
                initialized = false;
            }
        }

        private void TaggedFacesView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    // Replace, Move and Reset on the faces view leave TotalTaggedFaces unchanged.
                    TotalTaggedFaces = taggedFacesView.Count;
                    break;
            }
        }

        public override Task UpdateCount()
        {
            IsVisible = !parent.IsNavigateToSettingsPromptDisplayed;
            TotalCount = identifiedPeopleView?.Count ?? 0;
            displayCount = parent.FaceGalleryItemViewModels.Count;
            // Worked example with CurrentPageNumber 2, MaxPeopleDisplay 50 and 12 gallery items:
            // StartIndex = 2*50+1 = 101 and EndIndex = 101+12-1 = 112. On an empty page EndIndex
            // comes out one below StartIndex.
            StartIndex = (parent.CurrentPageNumber * parent.MaxPeopleDisplay) + 1;
            EndIndex = (StartIndex + DisplayCount) - 1;
            // TotalCountGreaterThanZero is derived, so it is raised by name after TotalCount
            // changes.
            RaisePropertyChanged("TotalCountGreaterThanZero");
            // All the work is synchronous, and an already completed task is returned.
            return Task.FromResult(0);
        }

        private void IdentifiedPeopleView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                // A Replace leaves the number of identified people unchanged, so it skips the
                // recount. Every other action falls through to UpdateCount.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    return;
            }

            UpdateCount();
        }
    }
}
