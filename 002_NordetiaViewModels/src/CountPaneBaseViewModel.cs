/*
 * Base for panes that show a count: holds visibility, a total and a displayed count, and derives
 * singular or plural wording flags from them, with overridable refresh and show or hide hooks.
 */
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public abstract class CountPaneBaseViewModel : NordetiaViewModel
    {
        bool isVisible;
        public bool IsVisible
        {
            get { return isVisible; }
            protected set { SetProperty(ref isVisible, value); }
        }

        long totalCount;
        public long TotalCount
        {
            get { return totalCount; }
            set { SetProperty(ref totalCount, value); }
        }

        protected long displayCount;
        public long DisplayCount
        {
            get { return displayCount; }
            set
            {
                // IsTotalPlural is announced here, not in TotalCount's setter, so set TotalCount
                // before DisplayCount for bindings to pick up both flags.
                SetProperty(ref displayCount, value);
                RaisePropertyChanged(() => IsPlural);
                RaisePropertyChanged(() => IsTotalPlural);
            }
        }

        public bool IsPlural
        {
            // Only exactly 1 is singular: 0 and 2 both read as plural.
            get { return DisplayCount != 1; }
        }

        public bool IsTotalPlural
        {
            get { return TotalCount != 1; }
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to refresh their counts.
        /// </summary>
        public virtual Task UpdateCount()
        {
            return Task.CompletedTask;
        }

        public virtual void MakeVisible()
        {
            IsVisible = true;
        }

        public virtual void MakeInvisible()
        {
            IsVisible = false;
        }
    }
}
