/*
 * Runs a Google Takeout import. It first verifies the library folder to learn how many photos will
 * be imported and uses that count as MaxProgress. It then subscribes to the service's per-image
 * event and, on a worker thread, adds the library, runs the import with the token and schedules a
 * library job. Each event advances Progress on the main thread and rebuilds the progress text. The
 * handler is removed in a finally block.
 */
using MvvmCross.Navigation;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Import
{
    /// <summary>
    /// Runs a Google Takeout import; the flow mirrors the Jalrolia runner with a different
    /// provider and progress text.
    /// </summary>
    public class GoogleTakeoutExecuteImportViewModel : ExecuteImportViewModel
    {
        private IImageImportService imageImportService;
        private ILibraryService libraryService;
        private IJobScheduler jobSchedulerService;
        private string currentProgressText;

        public string CurrentProgressText
        {
            get => currentProgressText;
            set => SetProperty(ref currentProgressText, value);
        }

        public GoogleTakeoutExecuteImportViewModel(IMvxNavigationService navigationService, IDialogService dialogService, IImageImportService imageImportService, ILibraryService libraryService, IJobScheduler jobSchedulerService) : base(navigationService, dialogService)
        {
            this.imageImportService = imageImportService;
            this.libraryService = libraryService;
            this.jobSchedulerService = jobSchedulerService;
        }

        protected override async Task ExecuteImportInternal(IImageImportProvider provider, CancellationToken cancellationToken)
        {
            // Verification runs on the calling thread before any worker starts. Only the success
            // count sets the maximum: 250 verified photos give "Importing 0 of 250 photos from
            // Google Takeout...".
            ImageImportResult verifyResult = imageImportService.VerifyImport(ImportParameters.LibraryFolder, provider);

            MaxProgress = verifyResult.CountSuccess;
            Progress = 0;
            CurrentProgressText = string.Format("Importing {0} of {1} photos from Google Takeout...", Progress, MaxProgress);

            // The handler is attached before the import starts so that no early event is missed.
            // Removing it afterwards keeps a later run from counting twice.
            imageImportService.ImageImported += ImageImportService_ImageImported;

            try
            {
                await Task.Run(async () =>
                {
                    Repository.Models.Library library = await libraryService.AddLibrary(ImportParameters.LibraryFolder);
                    await imageImportService.ExecuteImport(library, provider, cancellationToken);
                    // 1440 minutes puts the scheduled check 24 hours after the import ends.
                    jobSchedulerService.CheckScheduleLibraryJob(library, DateTime.Now.AddMinutes(1440));
                });
            }
            finally
            {
                imageImportService.ImageImported -= ImageImportService_ImageImported;
            }
        }

        private void ImageImportService_ImageImported(object? sender, EventArgs e)
        {
            // The event can fire on the worker thread, so updates are sent to the main thread.
            // Progress is not capped at MaxProgress.
            InvokeOnMainThread(() => 
            {
                Progress += 1;
                CurrentProgressText = string.Format("Importing {0} of {1} photos from Google Takeout...", Progress, MaxProgress);
            });
        }

        protected override IImageImportProvider GetImageImportProvider()
        {
            // Each call returns a new provider.
            return new GoogleTakeoutImportProvider();
        }
    }
}
