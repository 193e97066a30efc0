/*
 * Wraps one Library as a row in the library settings list and exposes its live-monitoring and
 * scheduled-scan flags as bindable properties that are saved straight to the database. Each flag
 * setter changes the entity inside a DbContext scope, saves it, and then calls SetDirty. Turning
 * live monitoring on also starts the folder monitor and queues a folder scan, and turning it off
 * stops the monitor. Click commands update Selected and raise the selection events for the owning
 * list, and the navigation methods open the scan rules or path migration dialogs and refresh
 * DisplayText. Prepare must supply the Library before any property is read.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Dialogs;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// This class represents a single item in the library settings UI.
    /// </summary>
    public class LibrarySettingsItemViewModel : NordetiaViewModel<Library>
    {
        private ILibraryService libraryService;
        private ILibraryMonitorService libraryMonitorService;
        private IJobQueue jobQueue;
        private IMvxNavigationService navigationService;
        private ISettingsService settingsService;

        private bool selected;

        private MvxCommand leftClickCommand;
        private MvxCommand ctrlLeftClickCommand;
        private MvxCommand leftDoubleClickCommand;

        /// <summary>
        /// Raised only by a plain left click, and before SelectionChanged, so a handler sees the
        /// replacement first.
        /// </summary>
        public event EventHandler SelectionReplacement;
        /// <summary>
        /// Raised by both plain and Ctrl clicks, after Selected has been updated.
        /// </summary>
        public event EventHandler SelectionChanged;


        /// <summary>
        /// Whether or not the item is selected.
        /// </summary>
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                SetProperty(ref selected, value);
                RaisePropertyChanged(nameof(Selected));
            }
        }

        public bool LiveFolderMonitoring
        {
            get
            {
                // Reads pass straight through to the entity that Prepare supplied.
                return Library.LiveFolderMonitoring;
            }

            set
            {
                // The flag change, UpdateAsync and SaveChanges share one scope, so the flag is
                // stored before monitoring is started or stopped.
                using (var dbScope = DbContextScopeFactory.Create())
                {
                    logger.Debug($"Set LiveFolderMonitoring: {value}");
                    Library.LiveFolderMonitoring = value;
                    // The returned task is waited for, so SaveChanges runs after UpdateAsync
                    // has finished.
                    libraryService.UpdateAsync(Library, false).GetAwaiter().GetResult();
                    dbScope.SaveChanges();
                }

                // Called after the scope is disposed, so it follows the save.
                libraryService.SetDirty(Library.Id);

                if (value)
                {
                    libraryMonitorService.StartMonitoringLibrary(Library);
                    // The default scan mode is stored in settings as a number and cast to
                    // FaceScanMode here.
                    FaceScanMode faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                    // Enabling monitoring also queues a normal-priority scan of the library path,
                    // using the default face-scan mode.
                    jobQueue.EnqueueFolderScan(Library.Id, Library.Path, false, JobPriority.Normal, faceScanMode, false);
                }
                else
                {
                    // Disabling stops the monitor by id; no scan is queued.
                    libraryMonitorService.StopMonitoringLibrary(Library.Id);
                }
            }
        }

        public bool EnableScheduledLibraryScan
        {
            get
            {
                return Library.EnableScheduledLibraryScan;
            }
            set
            {
                logger.Debug($"Set EnableScheduledLibraryScan: {value}");
                using (var dbScope = DbContextScopeFactory.Create())
                {
                    Library.EnableScheduledLibraryScan = value;
                    // The setter blocks until the update finishes, then saves within the same
                    // scope.
                    libraryService.UpdateAsync(Library, false).GetAwaiter().GetResult();
                    dbScope.SaveChanges();
                }

                // Called after the scope is disposed, as in LiveFolderMonitoring; unlike that
                // setter, no monitor or job is touched.
                libraryService.SetDirty(Library.Id);                
            }
        }

        public Library Library { get; private set; }
        /// <summary>
        /// An asterisk after the path marks a library with scan rules, e.g. a library at C:\Photos
        /// with rules shows as C:\Photos*.
        /// </summary>
        public string DisplayText => Library.Path + (Library.HasRules ? "*" : string.Empty);

        public LibrarySettingsItemViewModel(ILibraryService libraryService,
                                            ILibraryMonitorService libraryMonitorService,
                                            IJobQueue jobQueue,
                                            IMvxNavigationService navigationService,
                                            ISettingsService settingsService)
        {
            this.libraryService = libraryService;
            this.libraryMonitorService = libraryMonitorService;
            this.jobQueue = jobQueue;
            this.navigationService = navigationService;
            this.settingsService = settingsService;
        }

        private void LeftClickAction()
        {
            // A plain click always selects this item; deselecting the others is left to whoever
            // handles SelectionReplacement.
            Selected = true;
            SelectionReplacement?.Invoke(this, new EventArgs());
            SelectionChanged?.Invoke(this, new EventArgs());
        }

        private void CtrlLeftClickAction()
        {
            // A Ctrl click toggles only this item and raises no replacement, so other selections
            // stay as they are.
            Selected = !Selected;
            SelectionChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Prepare ViewModel through navigation
        /// </summary>
        /// <param name="parameter">Navigation parameter</param>
        public override void Prepare(Library parameter)
        {
            Library = parameter;
        }

        /// <summary>
        /// Navigate to the library rules dialog
        /// </summary>
        /// <returns>A task to be awaited</returns>
        internal async Task EditScanRules()
        {
            // Waits for the rules dialog to close, then refreshes DisplayText because HasRules may
            // have changed.
            await NavigationService.Navigate<LibraryScanRulesViewModel, Library>(Library);
            await RaisePropertyChanged(nameof(DisplayText));
        }

        /// <summary>
        /// Navigate to the library path change dialog
        /// </summary>
        /// <returns>A task to be awaited</returns>
        internal async Task ChangePath()
        {
            var result = await navigationService.Navigate<LibraryPathMigrationViewModel, Library, Core.Services.Platform.DialogResult>(Library);
            // DisplayText is refreshed only when the migration dialog returns OK.
            if (result == Core.Services.Platform.DialogResult.OK)
            {
                await RaisePropertyChanged(nameof(DisplayText));
            }
        }

        public MvxCommand LeftClickCommand
        {
            get
            {
                leftClickCommand = leftClickCommand ?? new MvxCommand(() => LeftClickAction());
                return leftClickCommand;
            }
        }

        public MvxCommand CtrlLeftClickCommand
        {
            get
            {
                ctrlLeftClickCommand = ctrlLeftClickCommand ?? new MvxCommand(() => CtrlLeftClickAction());
                return ctrlLeftClickCommand;
            }
        }

        public MvxCommand LeftDoubleClickCommand
        {
            get
            {
                // A double click opens the scan rules dialog, the same path as EditScanRules.
                leftDoubleClickCommand = leftDoubleClickCommand ?? new MvxCommand(async () => await EditScanRules());
                return leftDoubleClickCommand;
            }
        }

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
