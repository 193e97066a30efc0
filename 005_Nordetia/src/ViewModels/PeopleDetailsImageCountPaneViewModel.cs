/*
 * Keeps a paging summary (range shown and total) for a person's image gallery in step with its
 * parent gallery view model. Initialize computes it only on first call; after that UpdateCount
 * must be called again to recompute from the parent's current page, page size, item list and total
 * image count.
 */
using Nordetia.Core.Services.Entities;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using NLog;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsImageCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private PeopleDetailsImageGalleryViewModel _parent;
        private bool _initialized;

        public PeopleDetailsImageCountPaneViewModel(PeopleDetailsImageGalleryViewModel parent)
        {
            _initialized = false;

            _parent = parent;
        }

        public override Task Initialize()
        {
            _logger.Trace("Pre base.Initialize()");

            if (!_initialized)
            {
                UpdateCount();
                _initialized = true;
            }

            return Task.FromResult(0);
        }

        public override Task UpdateCount()
        {
            displayCount = _parent.ImageGalleryItemViewModels.Count;
            TotalCount = _parent.AssociatedImagesCount;
            // Page numbers are zero-based: page 2 with MaxFaceDisplay 20 gives StartIndex 41, and
            // 20 displayed items then give EndIndex 60.
            StartIndex = _parent.CurrentPageNumber * _parent.MaxFaceDisplay + 1;
            EndIndex = StartIndex + DisplayCount - 1;
            RaisePropertyChanged("PagingString");

            return Task.FromResult(0);
        }
    }
}
