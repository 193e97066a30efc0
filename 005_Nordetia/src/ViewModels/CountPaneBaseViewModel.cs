/*
 * Base for panes that show counts: a visibility flag only this class or its subclasses can set, a
 * total and a displayed count, and plural flags derived from them for bindings. UpdateCount does
 * nothing by default and can be overridden.
 */
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public abstract class CountPaneBaseViewModel : NordetiaViewModel
    {
        bool isVisible;
        public bool IsVisible
        {
            get { return this.isVisible; }
            protected set { this.SetProperty(ref isVisible, value); }
        }

        long totalCount;
        public long TotalCount
        {
            get { return this.totalCount; }
            set { this.SetProperty(ref totalCount, value); }
        }

        protected long displayCount;
        public long DisplayCount
        {
            get { return this.displayCount; }
            set
            {
                // IsPlural and IsTotalPlural are computed properties, so their change
                // notifications are raised by hand after the count changes.
                this.SetProperty(ref displayCount, value);
                this.RaisePropertyChanged("IsPlural");
                this.RaisePropertyChanged("IsTotalPlural");
            }
        }

        /// <summary>
        /// Only exactly 1 is singular: a count of 0 or 2 gives true.
        /// </summary>
        public bool IsPlural => this.DisplayCount != 1;

        public bool IsTotalPlural => this.TotalCount != 1;

        public CountPaneBaseViewModel() : base() { }

        public virtual Task UpdateCount()
        {
            return Task.CompletedTask;
        }

        public virtual void MakeVisible()
        {
            this.IsVisible = true;
        }

        public virtual void MakeInvisible()
        {
            this.IsVisible = false;
        }
    }
}
