// Stand-in for MvvmCross: navigation between view models through the registered presenter.
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel;

        Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>;

        /// <summary>Completes with the result the view model is closed with.</summary>
        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Navigate<TParameter>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<TResult> Navigate<TParameter, TResult>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        /// <summary>Shows an existing view model, running its Prepare and Initialize again.</summary>
        Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default);

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewModelLoader _viewModelLoader;

        public MvxNavigationService(IMvxViewModelLoader viewModelLoader)
        {
            _viewModelLoader = viewModelLoader;
        }

        // Resolved per call: the platform registers its presenter after this service may be built.
        private static IMvxViewPresenter Presenter => Mvx.IoCProvider.Resolve<IMvxViewPresenter>();

        public Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel
        {
            var request = new MvxViewModelRequest(typeof(TViewModel));
            return Show(_viewModelLoader.LoadViewModel(request, null), request);
        }

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>
        {
            return Navigate(typeof(TViewModel), param, presentationBundle, cancellationToken);
        }

        public Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            return Navigate<TParameter, TResult>(typeof(TViewModel), param, presentationBundle, cancellationToken);
        }

        public Task<bool> Navigate<TParameter>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            var request = new MvxViewModelRequest(viewModelType);
            return Show(_viewModelLoader.LoadViewModel(request, param, null), request);
        }

        public async Task<TResult> Navigate<TParameter, TResult>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            var request = new MvxViewModelRequest(viewModelType);
            var viewModel = _viewModelLoader.LoadViewModel(request, param, null) as MvxViewModelResult<TResult>;
            if (viewModel == null)
            {
                throw new InvalidOperationException(viewModelType.FullName + " gives no result of type " + typeof(TResult).FullName);
            }

            var closed = new TaskCompletionSource<TResult>();
            viewModel.CloseCompletionSource = closed;
            using (cancellationToken.Register(() => closed.TrySetCanceled()))
            {
                if (!await Show(viewModel, request))
                {
                    closed.TrySetResult(default(TResult));
                }

                return await closed.Task;
            }
        }

        public Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            MvxViewModelLoader.Reload(viewModel);
            return Show(viewModel, new MvxViewModelRequest(viewModel.GetType()));
        }

        public Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default)
        {
            return OnMainThread(() => Presenter.Close(viewModel));
        }

        public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default)
        {
            // The awaiting caller gets the result before the view goes; the view's own
            // ViewDestroy then finds the result already set.
            (viewModel as MvxViewModelResult<TResult>)?.CloseCompletionSource?.TrySetResult(result);
            return OnMainThread(() => Presenter.Close(viewModel));
        }

        private static Task<bool> Show(IMvxViewModel viewModel, MvxViewModelRequest request)
        {
            request.ViewModelInstance = viewModel;
            return OnMainThread(() => Presenter.Show(request));
        }

        /// <summary>Runs the presenter on the UI thread, as views may only be touched there.</summary>
        private static async Task<bool> OnMainThread(Func<Task<bool>> present)
        {
            Task<bool> presented = null;
            await MvxMainThread.ExecuteAsync(() => presented = present(), false);
            return await presented;
        }
    }
}
