/*
 * Empty state type that the statistics view model is declared with.
 */
namespace Nordetia.ViewModels.Stats
{
    public class StatsViewModelState
    {
    }
}
