/*
 * Collects an import source choice and an archive path in a dialog, then on finish turns them into
 * a stored library, an import job and a library watch before the dialog closes. The two per-source
 * child view models are built lazily on first read, and each holds the path the user picked in its
 * own panel. OnDialogFinish reads the path only from the child that matches SelectedSourceType.
 * The steps after that run in a fixed order, because the library object returned by AddLibrary is
 * what both the job factory and the monitor receive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Import;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Pairs the chosen source type with the folder path read from that source's child view model.
    /// </summary>
    public class ImportSelectParametersResult
    {
        public ImportSourceType ImportSourceType { get; set; }
        public string LibraryFolder { get; set; }
    }

    /// <summary>
    /// Dialog view model that registers the chosen archive as a library, schedules its import job
    /// and starts watching it, then closes.
    /// </summary>
    public class ImportSelectParametersViewModel : MvxViewModel
    {
        private readonly IMvxNavigationService navigationService;
        private readonly IDialogService dialogService;
        private readonly IScheduledJobService scheduledJobService;
        private readonly IJobScheduler jobScheduler;
        private readonly ILibraryService libraryService;
        private readonly ILibraryMonitorService libraryMonitorService;
        private IReadOnlyCollection<ImportSourceItem> importSources;
        /// <summary>
        /// Built on first read and then cached, so bindings get the same two items each time; the
        /// Google Takeout item starts marked selected, which matches the constructor's default for
        /// SelectedSourceType.
        /// </summary>
        public IReadOnlyCollection<ImportSourceItem> ImportSources
        {
            get
            {
                if (importSources == null)
                {
                    var importSourceItems = new List<ImportSourceItem>()
                    {
                        new ImportSourceItem(ImportSourceType.GoogleTakeout, Strings.ImportData_Screen1_ImportGoogleTakeout){
                            IsSelected = true
                        },
                        new ImportSourceItem(ImportSourceType.Jalrolia, Strings.ImportData_Screen1_ImportFB)
                    };

                    importSources = new ReadOnlyCollection<ImportSourceItem>(importSourceItems);
                }
                return importSources;
            }
        }

        private ImportSourceType selectedSourceType;
        /// <summary>
        /// SetProperty raises change notification only when the value differs; OnDialogFinish
        /// branches on this value to pick both the folder source and the job type.
        /// </summary>
        public ImportSourceType SelectedSourceType
        {
            get => selectedSourceType;
            set
            {
                SetProperty(ref selectedSourceType, value);
            }
        }

        private IMvxCommand finishCommand;
        /// <summary>
        /// Created on first access and reused; because the handler is an async lambda, the command
        /// returns before OnDialogFinish has finished.
        /// </summary>
        public IMvxCommand FinishCommand => finishCommand ?? (finishCommand = new MvxCommand(async () => await OnDialogFinish()));

        private JalroliaImportViewModel jalroliaImportViewModel;
        /// <summary>
        /// Created lazily with the shared dialog service; OnDialogFinish reads this same instance
        /// back, so the library the user selected in it is still there at finish.
        /// </summary>
        public JalroliaImportViewModel JalroliaImportViewModel
        {
            get
            {
                if (jalroliaImportViewModel == null)
                    jalroliaImportViewModel = new JalroliaImportViewModel(dialogService);

                return jalroliaImportViewModel;
            }
        }

        private GoogleTakeoutImportViewModel googleTakeoutImportViewModel;
        public GoogleTakeoutImportViewModel GoogleTakeoutImportViewModel
        {
            get
            {
                if (googleTakeoutImportViewModel == null)
                    googleTakeoutImportViewModel = new GoogleTakeoutImportViewModel(dialogService);

                return googleTakeoutImportViewModel;
            }
        }

        /// <summary>
        /// Sets the default source before the services are stored; nothing in the setter depends on
        /// them.
        /// </summary>
        public ImportSelectParametersViewModel(IMvxNavigationService navigationService, IDialogService dialogService, IJobScheduler jobScheduler, IScheduledJobService scheduledJobService, ILibraryService libraryService, ILibraryMonitorService libraryMonitorService)
        {
            SelectedSourceType = ImportSourceType.GoogleTakeout;
            this.navigationService = navigationService;
            this.dialogService = dialogService;
            this.jobScheduler = jobScheduler;
            this.scheduledJobService = scheduledJobService;
            this.libraryService = libraryService;
            this.libraryMonitorService = libraryMonitorService;
        }

        /// <summary>
        /// Later steps need the library object that AddLibrary returns, so the order is fixed: read
        /// the path, store the library, create and schedule the job, start monitoring, then close.
        /// </summary>
        private async Task OnDialogFinish()
        {
            //Create result object for the selected import source.
            var parametersResult = new ImportSelectParametersResult();
            parametersResult.ImportSourceType = SelectedSourceType;

            //Setup local vars for chosen library folders, depending on user choice.
            string libraryFolder = null;
        

            //Take the appropriate library folder from the FB / Google UI instance (depending on 
            //which one the user has selected).
            if (SelectedSourceType == ImportSourceType.Jalrolia)
            {
                libraryFolder = JalroliaImportViewModel.SelectedJalroliaLibrary;
            }
            else if (SelectedSourceType == ImportSourceType.GoogleTakeout)
            {
                libraryFolder = GoogleTakeoutImportViewModel.SelectedGoogleTakeoutArchive;
            }
          

            //Add the configured library.
            parametersResult.LibraryFolder = libraryFolder;

            //Add new library to the database; need to know what its ID is for when the user wants to reimport.
            var addedLibrary = await libraryService.AddLibrary(libraryFolder);

            //Conditionally add a scheduled job to import FB or Google data.
            if (SelectedSourceType == ImportSourceType.Jalrolia)
            {
                // ScheduleJobs is called only after the awaited creation call has completed, so
                // the new job has been created by the time scheduling runs.
                var jalroliaImportJob = await jobScheduler.CreateJalroliaImportJob(addedLibrary);
                jobScheduler.ScheduleJobs();
            }
            else if (SelectedSourceType == ImportSourceType.GoogleTakeout)
            {
                var googleTakeoutImportJob = await jobScheduler.CreateGoogleTakeoutImportJob(addedLibrary);
                jobScheduler.ScheduleJobs();
            }

            //When all's added, kick-off the library monitoring service.
            libraryMonitorService.StartMonitoringLibrary(addedLibrary);

            // Closing comes last, so the dialog stays open while the library, the job and the
            // monitor are being set up.
            await navigationService.Close(this);
        }
    }
}
