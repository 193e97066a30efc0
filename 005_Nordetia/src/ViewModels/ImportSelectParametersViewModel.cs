/*
 * Backs the import-parameters screen. It offers a fixed list of import sources with a bindable
 * selection. Its finish command registers the folder chosen in the Jalrolia sub-view-model as a
 * library, creates and schedules an import job for it, and then starts monitoring it. The services
 * arrive through the constructor and are used only when the command runs. The command and the
 * sub-view-model are each created on first access and reused afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Import;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class ImportSelectParametersViewModel : MvxViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly IScheduledJobService _scheduledJobService;
        private readonly IJobScheduler _jobScheduler;
        private readonly ILibraryService _libraryService;
        private readonly ILibraryMonitorService _libraryMonitorService;

        private IReadOnlyCollection<ImportSourceItem> _importSources;
        private ImportSourceType _selectedSourceType;
        private IMvxCommand _finishCommand;
        private JalroliaImportViewModel _jalroliaImportViewModel;

        public IReadOnlyCollection<ImportSourceItem> ImportSources
        {
            get
            {
                // Built once on first read; later reads return the same read-only list, Jalrolia
                // first, then Other.
                if (_importSources == null)
                {
                    var sources = new List<ImportSourceItem>
                    {
                        new ImportSourceItem(ImportSourceType.Jalrolia, Strings.ImportData_Screen1_ImportFB),
                        new ImportSourceItem(ImportSourceType.Other, Strings.ImportData_Screen1_ImportOther),
                    };

                    _importSources = new ReadOnlyCollection<ImportSourceItem>(sources);
                }

                return _importSources;
            }
        }

        public ImportSourceType SelectedSourceType
        {
            get => _selectedSourceType;
            // MvvmCross SetProperty stores the value and raises property-changed only when the new
            // value differs from the current one.
            set => SetProperty(ref _selectedSourceType, value);
        }

        /// <summary>
        /// Created on first read and cached. The lambda awaits FinishWork, so its steps run in
        /// order, but the command does not hand the task back to whoever executes it.
        /// </summary>
        public IMvxCommand FinishCommand => _finishCommand ?? (_finishCommand = new MvxCommand(async () => await FinishWork()));

        /// <summary>
        /// Created on first read with the injected dialog service and reused, so FinishWork reads
        /// the same instance the view was bound to.
        /// </summary>
        public JalroliaImportViewModel JalroliaImportViewModel =>
            _jalroliaImportViewModel ?? (_jalroliaImportViewModel = new JalroliaImportViewModel(_dialogService));

        public ImportSelectParametersViewModel(IDialogService dialogService, IJobScheduler jobScheduler, IScheduledJobService scheduledJobService,
            ILibraryService libraryService, ILibraryMonitorService libraryMonitorService)
        {
            // Defaults the selection to Jalrolia, the first entry in ImportSources.
            SelectedSourceType = ImportSourceType.Jalrolia;

            _dialogService = dialogService;
            _jobScheduler = jobScheduler;
            _scheduledJobService = scheduledJobService;
            _libraryService = libraryService;
            _libraryMonitorService = libraryMonitorService;
        }

        private async Task FinishWork()
        {
            var importResult = new ImportSelectParametersResult
            {
                ImportSourceType = ImportSourceType.Jalrolia,
                LibraryFolder =  JalroliaImportViewModel.SelectedJalroliaLibrary
            };

            // The library comes from the Jalrolia sub-view-model's selected library folder.
            var library = await _libraryService.AddLibrary(JalroliaImportViewModel.SelectedJalroliaLibrary);
            // The job is built from the library object that AddLibrary returned, so it can only be
            // created after that call completes.
            var newJalroliaJob = await _jobScheduler.CreateJalroliaImportJob(library);
            // Scheduling runs after the job is created, so the new job already exists when the
            // scheduler is told to schedule.
            _jobScheduler.ScheduleJobs();

            // Monitoring starts last, on the same library instance that AddLibrary returned.
            _libraryMonitorService.StartMonitoringLibrary(library);
        }
    }
}
