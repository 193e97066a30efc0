/*
 * Presents a dialog for editing a library's scan rules as a folder tree. The dialog collects
 * pending rule and folder edits and writes them through the rule and folder services only when it
 * is closed. Prepare stores the library, and ViewAppearing loads it on a background task to build
 * the root tree item. While the view is shown, folder-added messages extend the tree. The close
 * commands persist the pending sets in a fixed order and close with OK or Yes, and Cancel discards
 * them. Closing with Yes also queues a folder scan.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Commands;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Extensions;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Platform.Wpf;
using Nordetia.Repository.Extensions;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Dialogs
{
    public class LibraryScanRulesViewModel : MvxViewModel<Library, DialogResult>
    {
        #region Private Properties

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IMvxNavigationService _navigationService;

        private readonly IMvxMessenger _mvxMessenger;

        private readonly ILibraryService _libraryService;

        private readonly ILibraryFolderService _libraryFolderService;

        private readonly INamePatternRuleService _namePatternRuleService;

        private readonly IFileTypeRuleService _fileTypeRuleService;

        private readonly EntityFrameworkCore.DbContextScope.IDbContextScopeFactory _dbContextScopeFactory;

        private readonly IJobQueue _jobQueue;

        private readonly IDialogService _dialogService;
        private readonly IBackgroundJobManagerService _backgroundJobManagerService;

        private MvxSubscriptionToken _libraryFolderChangedMessageToken;

        /// <summary>
        /// Holds the last parent that received a new folder from a change message, so that more
        /// folders under the same parent skip the tree search. It is separate from the SelectedItem
        /// backing field.
        /// </summary>
        private LibraryFolderTreeItemViewModel _selectedItem;

        /// <summary>
        /// These four sets are the pending edits that the public Add methods fill. They are written
        /// by SaveChanges and emptied by SaveChanges or CancelChanges. Because they are sets,
        /// recording the same rule or folder twice still saves it once.
        /// </summary>
        private HashSet<LibraryFolder> _modifiedFolders = new HashSet<LibraryFolder>();

        private HashSet<ScanRule> _createdRules = new HashSet<ScanRule>();

        private HashSet<ScanRule> _deletedRules = new HashSet<ScanRule>();

        private HashSet<ScanRule> _modifiedRules = new HashSet<ScanRule>();


        #endregion

        //=============================================================

        #region Public Properties

        private bool _showBusySpinner = false;
        /// <summary>
        /// The setter raises the change notification on every assignment, even when the value is
        /// unchanged. ViewAppearing turns it on before loading and off in its finally block.
        /// </summary>
        public bool ShowBusySpinner { get => _showBusySpinner; set { this._showBusySpinner = value; RaisePropertyChanged(() => ShowBusySpinner); } }

        public MvxCommand CloseCommand { get; }

        public MvxCommand CloseAndScanCommand { get; }

        public MvxCommand CancelCommand { get; }

        public bool CloseAndScanEnabled => true;

        public string Title => Strings.LibraryScanRules_Title;

        public Library Library { get; private set; }

        public ObservableCollection<LibraryFolderTreeItemViewModel> Folders { get; set; }

        public List<LibraryFolderTreeItemViewModel> AllFolders { get; } = new List<LibraryFolderTreeItemViewModel>();

        private LibraryFolderTreeItemViewModel _selectedTreeItem;

        public LibraryFolderTreeItemViewModel SelectedItem
        {
            // When nothing has been selected yet, this falls back to the first root item, or null
            // if Folders is unset or empty.
            get => _selectedTreeItem ?? Folders?.FirstOrDefault();
            set
            {
                _selectedTreeItem = value;
                RaisePropertyChanged(() => SelectedItem);

                // Every item in AllFolders is notified, not only the old and new selections, so
                // each item can re-evaluate whether it is the selected one.
                AllFolders.ForEach(folder => folder.RaiseSelectionChanged());
            }
        }


        #endregion

        //=============================================================

        #region Constructors

        public LibraryScanRulesViewModel(IMvxNavigationService navigationService,
            IMvxMessenger mvxMessenger, 
            ILibraryService libraryService,
            ILibraryFolderService libraryFolderService,
            INamePatternRuleService namePatternRuleService,
            IFileTypeRuleService fileTypeRuleService,
            EntityFrameworkCore.DbContextScope.IDbContextScopeFactory dbContextScopeFactory, 
            IBackgroundJobManagerService backgroundJobManagerService,
            IJobQueue jobQueue, 
            IDialogService dialogService)
        {
            _navigationService = navigationService;
            _mvxMessenger = mvxMessenger;
            _libraryService = libraryService;
            _libraryFolderService = libraryFolderService;
            _namePatternRuleService = namePatternRuleService;
            _fileTypeRuleService = fileTypeRuleService;
            _dbContextScopeFactory = dbContextScopeFactory;
            _jobQueue = jobQueue;
            _backgroundJobManagerService = backgroundJobManagerService;
            _dialogService = dialogService;

            CloseCommand = new MvxCommand(CloseCommandImpl);
            CloseAndScanCommand = new MvxCommand(CloseAndScanCommandImpl);
            CancelCommand = new MvxCommand(CancelCommandImpl);
        }


        #endregion

        //=============================================================

        #region Lifecycle methods

        public override void Prepare(Library library)
        {
            Library = library;
        }


        public override void ViewAppearing()
        {
            Logger.Trace("Start");

            ShowBusySpinner = true;

            // The subscription is made before the background load starts, so folders added while
            // loading still reach ChangedMessage on the main thread. The token is kept so
            // ViewDisappearing can dispose it.
            _libraryFolderChangedMessageToken = _mvxMessenger.SubscribeOnMainThread<LibraryFolderChangeMessage>(async msg => await ChangedMessage(msg));

            // Loading runs off the UI thread. Only the property notifications, dialogs and the
            // spinner reset are marshalled back with InvokeOnMainThread.
            Task.Run(() =>
            {
                try
                {
                    _libraryService.GetLibraryDeepLoad(Library);
                    // Null and removed folders are skipped. Only the first remaining folder
                    // becomes the single root item, created with the flag true, unlike the items
                    // built from messages.
                    var folders = Library.Folders.Where(lib => lib != null && !lib.Removed).ToList();
                    if (folders.Any())
                    {
                        var folder = folders.FirstOrDefault();
                        // Folders is assigned on the background thread, but the binding only
                        // learns of it through the notifications raised on the main thread below.
                        this.Folders = new ObservableCollection<LibraryFolderTreeItemViewModel>
                        {
                            new LibraryFolderTreeItemViewModel(this,
                                folder,
                                _libraryFolderService,
                                _namePatternRuleService,
                                _fileTypeRuleService,
                                true)
                        };
                        InvokeOnMainThread(async () =>
                        {
                            try
                            {
                                await RaisePropertyChanged(() => Folders);
                                // SelectedItem is raised as well because its getter falls back to
                                // the first root, which has just changed.
                                await RaisePropertyChanged(() => SelectedItem);
                            }
                            catch (System.Exception refreshException)
                            {
                                Logger.Error(refreshException, "Unable to refresh the folder tree.");
                                _dialogService.ExceptionDialog(refreshException, "Error Loading Library");
                            }
                        }, true);
                    }
                    else
                    {
                        Logger.Warn("Library " + Library.Path + " doesn't contain any folders.");
                    }

                    // A crawl is queued unless the currently executing job is already a
                    // LibraryFolderCrawlJob. Only the running job is checked, not jobs waiting in
                    // the queue. This step also runs when the library had no folders.
                    if (_backgroundJobManagerService.CurrentlyExecutingJob == null ||
                        !(_backgroundJobManagerService.CurrentlyExecutingJob is LibraryFolderCrawlJob))
                    {
                        _jobQueue.EnqueueJob(new LibraryFolderCrawlJob(Library.Id));
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, "Unable to load library's folder list.");
                    InvokeOnMainThread(() =>
                    {
                        _dialogService.ExceptionDialog(ex, "Error Loading Library");
                    }, true);
                }
                finally
                {
                    // The finally block clears the spinner whether the load succeeded, found no
                    // folders, or failed.
                    InvokeOnMainThread(() =>
                    {
                        this.ShowBusySpinner = false;
                    }, true);
                }
            });


            Logger.Trace("End");
            base.ViewAppearing();            
        }

        public override void ViewDisappearing()
        {
            Logger.Trace("Start");
            // The token is disposed first, so no more folder messages arrive while the tree items
            // are being torn down.
            if (_libraryFolderChangedMessageToken != null)
            {
                _libraryFolderChangedMessageToken.Dispose();
                _libraryFolderChangedMessageToken = null;
            }
            base.ViewDisappearing();

            if (this.Folders == null)
            {
                Logger.Warn("Folders was null.");
                return;
            }
            // Only the root items are told directly. Passing the call on to their children is left
            // to the tree items.
            foreach (var folder in this.Folders)
            {
                if (folder != null)
                {
                    folder.ViewDisappearing();
                }
                else
                {
                    Logger.Warn("Found null folder in the folders list.");
                }
            }
        }

        #endregion

        //=============================================================

        #region Message Handling

        private async Task ChangedMessage(LibraryFolderChangeMessage msg)
        {
            Logger.Debug("Start");
            // Only Added messages are handled; any other change type is ignored.
            if (msg.ChangeType == LibraryFolderChangeType.Added)
            {
                // If the initial load produced no tree, the first added folder becomes the root,
                // with the flag false.
                if (this.Folders == null)
                {
                    this.Folders = new ObservableCollection<LibraryFolderTreeItemViewModel>
                    {
                        new LibraryFolderTreeItemViewModel(this,
                            msg.LibraryFolder,
                            _libraryFolderService,
                            _namePatternRuleService,
                            _fileTypeRuleService,
                            false)
                    };
                    await RaisePropertyChanged(() => Folders);
                    await RaisePropertyChanged(() => SelectedItem);
                }
                else
                {
                    // Add the folder to the tree
                    if (_selectedItem == null || _selectedItem.Id != msg.LibraryFolder.ParentId)
                    {
                        // The search starts only from the last root. If no node there has an Id
                        // equal to the new folder's ParentId, the folder is not added to the tree.
                        // For example, with root A (Id 1) containing B (Id 2), a folder with
                        // ParentId 2 fails at A and is found at B. B is then cached, and the new
                        // item is added to B's children.
                        LibraryFolderTreeItemViewModel parent = FindParent(Folders.LastOrDefault(), msg.LibraryFolder);
                        if (parent != null)
                        {
                            _selectedItem = parent;
                            parent.Children.Add(new LibraryFolderTreeItemViewModel(this,
                                msg.LibraryFolder,
                                _libraryFolderService,
                                _namePatternRuleService,
                                _fileTypeRuleService,
                                false));
                        }
                    }
                    else
                    {
                        // The cached parent already matches ParentId, so the folder is appended
                        // without searching.
                        _selectedItem.Children.Add(new LibraryFolderTreeItemViewModel(this,
                            msg.LibraryFolder,
                            _libraryFolderService,
                            _namePatternRuleService,
                            _fileTypeRuleService,
                            false));
                    }
                }
            }
        }

        /// <summary>
        /// Performs a depth-first search that returns the first node, in child order, whose Id
        /// equals ParentId of the folder passed as parent. It returns null when no node in the
        /// subtree matches.
        /// </summary>
        private LibraryFolderTreeItemViewModel FindParent(LibraryFolderTreeItemViewModel libraryFolder, LibraryFolder parent)
        {
            if (libraryFolder.Id == parent.ParentId)
            {
                return libraryFolder;
            }
            else
            {
                foreach (var child in libraryFolder.Children)
                {
                    var found = FindParent(child, parent);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        #endregion

        //=============================================================

        #region Command Implementations

        private void CloseCommandImpl()
        {
            // The dialog closes only when every pending change was written. On failure,
            // SaveChanges has already shown an alert and the dialog stays open.
            if (SaveChanges())
            {
                _navigationService.Close(this, DialogResult.OK);
            }
        }

        private void CloseAndScanCommandImpl()
        {
            var success = SaveChanges();
            if (success)
            {
                // The scan is queued only after a successful save, so it runs against the
                // persisted rules. The dialog then closes with Yes rather than OK.
                _jobQueue.EnqueueFolderScan(Library.Id, Library.Path);
                _navigationService.Close(this, DialogResult.Yes);
            }
        }

        private void CancelCommandImpl()
        {
            // Pending edits are dropped, not reverted, so nothing recorded in this session reaches
            // the services.
            CancelChanges();
            _navigationService.Close(this, DialogResult.Cancel);
        }

        #endregion

        //=============================================================

        #region Create / Modify / Remove

        public void AddCreatedRule(ScanRule rule)
        {
            _createdRules.Add(rule);
        }

        public void AddDeletedRule(ScanRule rule)
        {
            _deletedRules.Add(rule);
        }

        public void AddModifiedRule(ScanRule rule)
        {
            _modifiedRules.Add(rule);
        }

        public void AddModifiedFolder(LibraryFolder folder)
        {
            _modifiedFolders.Add(folder);
        }


        #endregion

        //=============================================================

        #region Private Helpers

        private bool SaveChanges()
        {
            try
            {
                // Deletions run first. A rule that was both created and deleted is removed from
                // the other sets here, so the later loops do not save it again.
                foreach (var rule in _deletedRules)
                {
                    // Each rule goes to both services through as casts. The service whose rule
                    // type does not match receives null.
                    _namePatternRuleService.Remove(rule as NamePatternRule);
                    _fileTypeRuleService.Remove(rule as FileTypeRule);
                    // Just incase the rule was in one of the other lists, remove it! It has been deleted!
                    if (_createdRules.Contains(rule))
                    {
                        _createdRules.Remove(rule);
                    }
                    if (_modifiedRules.Contains(rule))
                    {
                        _modifiedRules.Remove(rule);
                    }
                }
                _deletedRules.Clear();

                // A created rule is saved in full here, so it is dropped from the modified set to
                // avoid a second save.
                foreach (var rule in _createdRules)
                {
                    _namePatternRuleService.Save(rule as NamePatternRule);
                    _fileTypeRuleService.Save(rule as FileTypeRule);
                    // Just incase the rule was in one of the other lists, remove it! It will be saved on creation.
                    if (_modifiedRules.Contains(rule))
                    {
                        _modifiedRules.Remove(rule);
                    }
                }
                _createdRules.Clear();

                foreach (var rule in _modifiedRules)
                {
                    _namePatternRuleService.Save(rule as NamePatternRule);
                    _fileTypeRuleService.Save(rule as FileTypeRule);
                }
                _modifiedRules.Clear();


                // Folders are saved last, after all rule changes have been applied.
                foreach (var folder in _modifiedFolders)
                {
                    _libraryFolderService.Save(folder);
                }
                _modifiedFolders.Clear();
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Unable to save rule changes.");
                _dialogService.AlertDialog(Strings.LibraryScanRules_UnableToSave);
                return false;
            }
        }

        private void CancelChanges()
        {
            _deletedRules.Clear();
            _createdRules.Clear();
            _modifiedRules.Clear();
            _modifiedFolders.Clear();
        }

        #endregion
    }
}
