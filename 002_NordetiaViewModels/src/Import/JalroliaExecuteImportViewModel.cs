/*
 * Uses the base import flow: the verified success count is the maximum, the handler is attached
 * around a worker task that adds the library, imports it and schedules a job, and the handler is
 * detached in finally. The progress text comes from a resource format string that receives the
 * current count and the maximum.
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
    /// Runs a Jalrolia import and counts progress from the service's per-image event.
    /// </summary>
    public class JalroliaExecuteImportViewModel : ExecuteImportViewModel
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

        public JalroliaExecuteImportViewModel(IMvxNavigationService navigationService, IDialogService dialogService, IImageImportService imageImportService, ILibraryService libraryService, IJobScheduler jobSchedulerService) : base(navigationService, dialogService)
        {
            this.imageImportService = imageImportService;
            this.libraryService = libraryService;
            this.jobSchedulerService = jobSchedulerService;
        }

        protected override async Task ExecuteImportInternal(IImageImportProvider provider, CancellationToken cancellationToken)
        {
            // Runs on the calling thread before the worker starts. Only successes count toward the
            // maximum, so for example 80 successes and 5 failures give a maximum of 80.
            ImageImportResult verifyResult = imageImportService.VerifyImport(ImportParameters.LibraryFolder, provider);

            MaxProgress = verifyResult.CountSuccess;
            Progress = 0;
            CurrentProgressText = string.Format(Resources.Strings.ImportData_JalroliaExecute_Progress, Progress, MaxProgress);

            // Attaching before the import starts catches every event, and the finally block
            // detaches it so a repeat run does not count twice.
            imageImportService.ImageImported += ImageImportService_ImageImported;

            try
            {
                await Task.Run(async () =>
                {
                    Repository.Models.Library library = await libraryService.AddLibrary(ImportParameters.LibraryFolder);
                    await imageImportService.ExecuteImport(library, provider, cancellationToken);
                    // The job is checked for a time 1440 minutes, or one day, after the import
                    // ends.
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
            // The event may come from the worker thread, so the count and text change on the main
            // thread. Progress is not limited to MaxProgress.
            InvokeOnMainThread(() => 
            {
                Progress += 1;
                CurrentProgressText = string.Format(Resources.Strings.ImportData_JalroliaExecute_Progress, Progress, MaxProgress);
            });
        }

        protected override IImageImportProvider GetImageImportProvider()
        {
            return new JalroliaImportProvider();
        }
    }
}
