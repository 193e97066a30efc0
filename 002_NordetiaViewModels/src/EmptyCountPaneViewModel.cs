/*
 * Concrete count pane that keeps every base default, including the no-op UpdateCount.
 */
namespace Nordetia.ViewModels
{
    public class EmptyCountPaneViewModel : CountPaneBaseViewModel
    {
    }
}
