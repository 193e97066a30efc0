/*
 * A count pane that adds nothing: it starts invisible with zero counts.
 */
namespace Nordetia.ViewModels
{
    public class EmptyCountPaneViewModel : CountPaneBaseViewModel
    {
        public EmptyCountPaneViewModel() : base() { }
    }
}
