/*
 * Exposes one library's settings as a list row that binds to a Library entity handed in through
 * Prepare, which must run before any property is read because every getter goes through Library.
 * Toggling live monitoring or scheduled scanning writes the flag to the entity, saves it inside a
 * database context scope and then marks the library dirty in the library service. Turning
 * monitoring on also registers the library with the monitor service and queues a folder scan,
 * while turning it off only unregisters it. Click commands update Selected and raise selection
 * events, and a double click opens the scan rules view.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Dialogs;

namespace Nordetia.ViewModels
{
    public class LibrarySettingsItemViewModel : NordetiaViewModel<Library>
    {
        private readonly ILibraryService _libraryService;
        private readonly ILibraryMonitorService _libraryMonitorService;
        private readonly IJobQueue _jobQueue;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raised only by a plain left click, before SelectionChanged, so a listener can tell a
        /// replacing selection from a toggled one.
        /// </summary>
        public event EventHandler SelectionReplacement;
        public event EventHandler SelectionChanged;
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                SetProperty(ref _selected, value);
                RaisePropertyChanged(nameof(Selected));
            }
        }

        public bool LiveFolderMonitoring
        {
            get
            {
                return Library.LiveFolderMonitoring;
            }
            set
            {
                // Save value to db
                using (var scope = DbContextScopeFactory.Create())
                {
                    // The entity is changed and UpdateAsync runs inside the scope, so SaveChanges
                    // persists the new value before the scope is disposed.
                    _logger.Debug($"LiveFolderMonitoring {value}");
                    Library.LiveFolderMonitoring = value;
                    // The update task completes before SaveChanges on the next line runs.
                    Task.Run(() => _libraryService.UpdateAsync(Library)).GetAwaiter().GetResult();
                    scope.SaveChanges();
                }
                // Runs after the scope has saved and closed, so the library is marked dirty only
                // once the new value is stored.
                _libraryService.SetDirty(Library.Id);

                // Set flag in monitoring service
                if (value)
                {
                    // Monitoring is registered first and a folder scan is then queued for the
                    // library path, covering changes made while it was not monitored.
                    _libraryMonitorService.StartMonitoringLibrary(Library);

                    // trigger rescan for monitored library
                    _jobQueue.EnqueueFolderScan(Library.Id, Library.Path, false, JobPriority.Normal);
                }
                else
                {
                    // Turning monitoring off only unregisters the library and queues no scan.
                    _libraryMonitorService.StopMonitoringLibrary(Library.Id);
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
                // Follows the same save order as LiveFolderMonitoring but touches neither the
                // monitor service nor the job queue.
                _logger.Debug($"EnableScheduledLibraryScan {value}");
                using (var scope = DbContextScopeFactory.Create())
                {
                    Library.EnableScheduledLibraryScan = value;
                    Task.Run(() => _libraryService.UpdateAsync(Library)).GetAwaiter().GetResult();
                    scope.SaveChanges();
                }
                _libraryService.SetDirty(Library.Id);
            }
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Library _library;
        public Library Library {
            get => _library;
            private set {
                _library = value; 
            }
        }
        /// <summary>
        /// Appends " (*)" when the library has rules; for example, a path C:\Music with HasRules
        /// true shows as "C:\Music (*)".
        /// </summary>
        public string DisplayText { get => Library.Path + (Library.HasRules ? " (*)" : string.Empty); }
        public LibrarySettingsItemViewModel(ILibraryService libraryService, ILibraryMonitorService libraryMonitorService, IJobQueue jobQueue)
        {
            _libraryService = libraryService;
            _libraryMonitorService = libraryMonitorService;
            _jobQueue = jobQueue;
        }

        private MvxCommand _leftClickCommand;
        /// <summary>
        /// Each command is created on first access and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public MvxCommand LeftClickCommand => _leftClickCommand ?? (_leftClickCommand = new MvxCommand(() =>
        {
            Selected = true;
            SelectionReplacement?.Invoke(this, new EventArgs());
            SelectionChanged?.Invoke(this, new EventArgs());
        }));

        private MvxCommand _ctrlLeftClickCommand;
        public MvxCommand CtrlLeftClickCommand => _ctrlLeftClickCommand ?? (_ctrlLeftClickCommand = new MvxCommand(() =>
        {
            // Toggles this row only and raises SelectionChanged without SelectionReplacement.
            Selected = !Selected; 
            SelectionChanged?.Invoke(this, new EventArgs());
        }));

        private MvxCommand _leftDoubleClickCommand;
        public MvxCommand LeftDoubleClickCommand => _leftDoubleClickCommand ?? (_leftDoubleClickCommand = new MvxCommand(async () =>
        {
            await ShowScanRulesAsync();
        }));

        /// <summary>
        /// Shows the scan rules view for this library.
        /// </summary>
        internal async Task ShowScanRulesAsync()
        {
            await NavigationService.Navigate(typeof(LibraryScanRulesViewModel), Library);
            // Raised after the scan rules view returns, so the label picks up any change to
            // HasRules made there.
            await RaisePropertyChanged(nameof(DisplayText));
        }

        public override void Prepare(Library parameter)
        {
            // Sets the entity that every getter and setter reads; before this call they would
            // dereference null.
            Library = parameter;
        }
    }
}
