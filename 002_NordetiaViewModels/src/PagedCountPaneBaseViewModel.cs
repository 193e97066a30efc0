/*
 * Count pane that adds a page range, StartIndex to EndIndex, settable only by subclasses, and a
 * flag telling whether the total is above zero.
 */
namespace Nordetia.ViewModels
{
    public class PagedCountPaneBaseViewModel : CountPaneBaseViewModel
    {
        long startIndex;
        public long StartIndex
        {
            get { return startIndex; }
            protected set { SetProperty(ref startIndex, value); }
        }

        long endIndex;
        public long EndIndex
        {
            get { return endIndex; }
            protected set { SetProperty(ref endIndex, value); }
        }

        public bool TotalCountGreaterThanZero
        {
            get { return TotalCount > 0; }
        }
    }
}
