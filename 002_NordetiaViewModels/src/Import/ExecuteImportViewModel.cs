/*
 * Base for the import runner screens. Prepare stores the chosen parameters. StartImportCommand
 * then asks the subclass for a provider, creates a cancellation source and awaits the subclass's
 * import with its token. Any exception becomes an alert on the main thread, and the source is
 * always disposed and cleared afterwards, so CancelImport acts only while an import is in
 * progress. Cancelling asks yes or no, signals the token, shows a notice and closes this view
 * model. The progress properties raise change notices; the subclasses set them.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Import
{
    public abstract class ExecuteImportViewModel : MvxViewModel<ImportSelectParametersResult>
    {
        private readonly IMvxNavigationService navigationService;

        /// <summary>
        /// Non-null only while DoImport is running. DoImport creates it and clears it in its
        /// finally block.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        private int maxProgress;
        private int progress;
        private bool canFinish;
        private bool isWorking;
        private IMvxCommand startImportCommand;
        private IMvxCommand cancelImportCommand;

        public ImportSelectParametersResult ImportParameters { get; private set; }

        public IDialogService DialogService { get; private set; }

        public int MaxProgress
        {
            get
            { return maxProgress; }
            set
            {
                SetProperty(ref maxProgress, value);
            }
        }

        public int Progress
        {
            get
            { return progress; }
            set
            {
                SetProperty(ref progress, value);
            }
        }
        public bool CanFinish
        {
            get
            {
                return canFinish;
            }
            set
            {
                SetProperty(ref canFinish, value);
            }
        }

        public bool IsWorking
        {
            get => isWorking;
            set => SetProperty(ref isWorking, value);
        }

        public ExecuteImportViewModel(IMvxNavigationService navigationService, IDialogService dialogService)
        {
            this.navigationService = navigationService;

            DialogService = dialogService;
        }

        public IMvxCommand StartImportCommand
        {
            get
            {
                // Created on first access and reused after that, so bindings always see the same
                // command instance.
                startImportCommand ??= new MvxCommand(async () => await DoImport());
                return startImportCommand;
            }
        }

        public IMvxCommand CancelImportCommand
        {
            get
            {
                cancelImportCommand ??= new MvxCommand(async () => await CancelImport());
                return cancelImportCommand;
            }
        }

        public override void Prepare(ImportSelectParametersResult parameter)
        {
            ImportParameters = parameter;
        }

        public async Task DoImport()
        {
            try
            {
                // The provider is obtained before the source exists, so if this call throws, the
                // finally block has nothing to dispose.
                IImageImportProvider provider = GetImageImportProvider();

                cancellationTokenSource = new CancellationTokenSource();
                await ExecuteImportInternal(provider, cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // The exception message fills the format placeholder of the resource string, and
                // the alert is sent to the main thread.
                InvokeOnMainThread(() => DialogService.AlertDialog(string.Format(Resources.Strings.ImportData_Execute_UnexpectedError, ex.Message)));
            }
            finally
            {
                // Runs on success, on failure and after cancellation alike, which returns
                // CancelImport to its do-nothing state.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }
        }

        public async Task CancelImport()
        {
            // With no import running, the call returns at once and shows no confirmation.
            if(cancellationTokenSource != null)
            {
                DialogResult result = DialogService.ConfirmDialogYesNo(Resources.Strings.ImportData_Execute_ConfirmCancel);
                if(result == DialogResult.Yes)
                {
                    // This only signals the token, so the subclass's import has to observe it to
                    // stop. The view closes after the notice without waiting for the import to
                    // finish.
                    cancellationTokenSource.Cancel();

                    DialogService.AlertDialog(Resources.Strings.ImportData_Execute_Cancelled);
                    await navigationService.Close(this);
                }
            }
        }

        protected abstract Task ExecuteImportInternal(IImageImportProvider provider, CancellationToken cancellationToken);

        protected abstract IImageImportProvider GetImageImportProvider();
    }
}
