/*
 * Count pane that adds start and end indexes for the current page, which only subclasses can set,
 * plus a flag showing whether the total is above zero.
 */
namespace Nordetia.ViewModels
{
    public class PagedCountPaneBaseViewModel : CountPaneBaseViewModel
    {
        long startIndex;
        public long StartIndex
        {
            get { return this.startIndex; }
            protected set { this.SetProperty(ref startIndex, value); }
        }

        long endIndex;
        public long EndIndex
        {
            get { return this.endIndex; }
            protected set { this.SetProperty(ref endIndex, value); }
        }

        /// <summary>
        /// Derived from TotalCount, which raises no change notification for this property.
        /// </summary>
        public bool TotalCountGreaterThanZero => this.TotalCount > 0;

        public PagedCountPaneBaseViewModel() : base() { }
    }
}
