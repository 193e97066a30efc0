/*
 * Runs an import from a Jalrolia library folder while reporting progress. A dry-run verification
 * first sets the progress maximum. Then a handler is attached to the import service's per-image
 * event, and a background task adds the library, imports into it and schedules a library job one
 * day later. Each imported image raises the progress count and text on the main thread, and the
 * handler is detached afterwards even if the import throws.
 */
using MvvmCross.Navigation;
using System;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
using IDialogService = Nordetia.Core.Services.Platform.IDialogService;

namespace Nordetia.ViewModels.Import
{
    public class JalroliaExecuteImportViewModel : ExecuteImportViewModel
    {
        private readonly IImageImportService _imageImportService;
        private readonly ILibraryService _libraryService;
        private readonly IJobScheduler _jobSchedulerService;
        private string _currentProgressText;

        public string CurrentProgressText
        {
            get => _currentProgressText;
            set => SetProperty(ref _currentProgressText, value);
        }

        public JalroliaExecuteImportViewModel(
            IMvxNavigationService navigationService,
            IDialogService dialogService,
            IImageImportService imageImportService,
            ILibraryService libraryService,
            IJobScheduler jobSchedulerService)
            : base(navigationService, dialogService)
        {
            _imageImportService = imageImportService;
            _libraryService = libraryService;
            _jobSchedulerService = jobSchedulerService;
        }

        protected override async Task ExecuteImportInternal(IImageImportProvider provider, CancellationToken cancellationToken)
        {
            // The library must exist before images are imported into it, and the job is scheduled
            // only after the import finishes without throwing.
            async Task RunLibraryImport()
            {
                var library1 = await _libraryService.AddLibrary(ImportParameters.LibraryFolder);

                await _imageImportService.ExecuteImport(library1, provider, cancellationToken);
                _jobSchedulerService.CheckScheduleLibraryJob(library1, DateTime.Now.AddDays(1.0));
            }
            // The success count from the dry run becomes the maximum, e.g. 40 importable images
            // gives progress text built from 0 and 40.
            var dryRunResult = _imageImportService.VerifyImport(ImportParameters.LibraryFolder, provider);

            MaxProgress = dryRunResult.CountSuccess;
            Progress = 0;
            CurrentProgressText = string.Format(
                                                Strings.ImportData_JalroliaExecute_Progress,
                                                Progress,
                                                MaxProgress);

            _imageImportService.ImageImported += _imageImportService_ImageImported;
            try
            {
                // Running the sequence through Task.Run keeps the library creation and import off
                // the calling UI thread.
                await Task.Run(() => RunLibraryImport());
            }
            finally
            {
                // Detaching in finally stops later imports from updating this view model.
                _imageImportService.ImageImported -= _imageImportService_ImageImported;
            }
        }

        private void _imageImportService_ImageImported(object sender, EventArgs e)
        {
            // The event is raised from the background task, so the bound properties are changed on
            // the main thread instead.
            InvokeOnMainThread(() =>
            {
                Progress++;
                CurrentProgressText = string.Format(
                                                    Strings.ImportData_JalroliaExecute_Progress,
                                                    Progress,
                                                    MaxProgress);
            }, true);
        }

        protected override IImageImportProvider GetImageImportProvider()
        {
            return new JalroliaImportProvider();
        }
    }
}
