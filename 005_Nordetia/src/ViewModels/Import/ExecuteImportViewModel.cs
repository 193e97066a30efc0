/*
 * Runs an image import as a cancellable step of an MvvmCross navigation flow, with bindable
 * progress state. Navigation hands the chosen import parameters to Prepare. The start command then
 * asks the derived class for a provider and awaits its import, passing a token from a cancellation
 * source held in a field. The cancel command shares that field: it acts only while an import is
 * running, and after the user confirms it cancels the token and closes the view. Any exception
 * from the import is shown in a dialog instead of being rethrown.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Import
{
    public abstract class ExecuteImportViewModel : MvxViewModel<ImportSelectParametersResult>
    {
        /// <summary>
        /// Set by Prepare, which MvvmCross calls with the navigation parameter before the view
        /// appears; it is null until then.
        /// </summary>
        public ImportSelectParametersResult ImportParameters { get; private set; }

        public IDialogService DialogService { get; private set; }

        /// <summary>
        /// Nothing in this class writes MaxProgress, Progress, CanFinish or IsWorking. It only
        /// stores them and raises change notifications through SetProperty, so bound views update
        /// whenever they are assigned.
        /// </summary>
        public int MaxProgress
        {
            get { return _maxProgress; }
            set { SetProperty(ref _maxProgress, value, nameof(MaxProgress)); }
        }
        
        public int Progress
        {
            get { return _progress; }
            set { SetProperty(ref _progress, value, nameof(Progress)); }
        }
        
        public bool CanFinish
        {
            get { return _canFinish; }
            set { SetProperty(ref _canFinish, value, nameof(CanFinish)); }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            set { SetProperty(ref _isWorking, value, nameof(IsWorking)); }
        }

        #region Commands

        /// <summary>
        /// Created on first access and then cached, so every binding gets the same command
        /// instance.
        /// </summary>
        public IMvxCommand StartImportCommand
        {
            get
            {
                if (_startImportCommand == null)
                {
                    _startImportCommand = new MvxCommand(StartImport);
                }

                return _startImportCommand;
            }
        }

        public IMvxCommand CancelImportCommand
        {
            get
            {
                if (_cancelImportCommand == null)
                {
                    _cancelImportCommand = new MvxCommand(CancelImportHandler);
                }

                return _cancelImportCommand;
            }
        }


        #endregion
        
        private readonly IMvxNavigationService _navigationService;

        /// <summary>
        /// Non-null only while DoImport is running; CancelImport checks it to decide whether there
        /// is anything to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null;

        private int _maxProgress;
        private int _progress;
        private bool _canFinish;
        private bool _isWorking;

        private IMvxCommand _startImportCommand;
        private IMvxCommand _cancelImportCommand;

        public ExecuteImportViewModel(IMvxNavigationService navigationService, IDialogService dialogService)
        {
            _navigationService = navigationService;

            DialogService = dialogService;
        }

        public override void Prepare(ImportSelectParametersResult parameter)
        {
            ImportParameters = parameter;
        }

        #region Commands

        /// <summary>
        /// Launch the repository import.
        /// </summary>
        public async Task DoImport()
        {
            // If GetImageImportProvider throws, the source is never created, so the finally block
            // finds null and skips disposal.
            try
            {
                IImageImportProvider provider = GetImageImportProvider();

                _cancellationTokenSource = new CancellationTokenSource();

                // The token is the only link to CancelImport, so cancellation takes effect only
                // where the derived import checks it.
                await ExecuteImportInternal(provider, _cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Marshalled to the main thread because the code after the await may resume on
                // another thread. The exception message is inserted into the localized format
                // string.
                InvokeOnMainThread(() => DialogService.AlertDialog(string.Format(Resources.Strings.ImportData_Execute_UnexpectedError, e.Message)));
            }
            finally
            {
                // Disposed and cleared whether the import finished, failed or was cancelled, which
                // makes CancelImport a no-op until the next start.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();

                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Cancel.
        /// </summary>
        public async Task CancelImport()
        {
            if (_cancellationTokenSource != null)
            {
                // If the user answers no, the running import is left untouched.
                if (DialogService.ConfirmDialogYesNo(Resources.Strings.ImportData_Execute_ConfirmCancel) == DialogResult.Yes)
                {
                    _cancellationTokenSource.Cancel();

                    DialogService.AlertDialog(Resources.Strings.ImportData_Execute_Cancelled);

                    // The view closes right after cancellation is signalled. DoImport still
                    // disposes the source in its finally block once the import returns.
                    await _navigationService.Close(this);
                }
            }
        }

        /// <summary>
        /// MvxCommand takes a synchronous action, so these async void wrappers are what start the
        /// awaitable methods.
        /// </summary>
        private async void StartImport()
        {
            await DoImport();
        }

        private async void CancelImportHandler()
        {
            await CancelImport();
        }
        #endregion

        /// <summary>
        /// Performs the actual import. DoImport calls it once per run, passing the provider that
        /// GetImageImportProvider has just returned.
        /// </summary>
        protected abstract Task ExecuteImportInternal(IImageImportProvider provider, CancellationToken cancellationToken);

        protected abstract IImageImportProvider GetImageImportProvider();
    }
}
