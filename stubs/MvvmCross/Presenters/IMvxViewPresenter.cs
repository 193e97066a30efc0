// Stand-in for MvvmCross: the platform presenter that shows and closes views for view models.
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters
{
    public interface IMvxViewPresenter
    {
        /// <summary>Shows the view of request.ViewModelType for request.ViewModelInstance.</summary>
        Task<bool> Show(MvxViewModelRequest request);

        /// <summary>Closes the view that shows the view model; false when none does.</summary>
        Task<bool> Close(IMvxViewModel viewModel);
    }
}
