// Stand-in for MvvmCross: navigation event arguments (only passed through as null here).
namespace MvvmCross.Navigation.EventArguments
{
    public interface IMvxNavigateEventArgs
    {
    }
}
