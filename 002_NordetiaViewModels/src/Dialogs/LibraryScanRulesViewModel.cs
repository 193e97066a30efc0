/*
 * Drives a dialog where the scan rules of one library's folder tree are edited, with the edits
 * held back until the dialog closes. When the view appears, the library is deep-loaded on a
 * background task and wrapped in a tree rooted at its first non-removed folder. A messenger
 * subscription adds folders reported by the crawl job, which is queued unless one is already
 * executing. Editors report rule and folder changes through the Add methods into pending sets.
 * Closing with save writes those sets in a fixed order, and cancelling only empties them.
 * NamePatternRuleViewModel wraps one NamePatternRule and sends every edit, removal or reorder to
 * its tree item.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Zejji.Entity;

namespace Nordetia.ViewModels.Dialogs {
    /// <summary>
    /// Receives the Library in Prepare and closes with DialogResult.OK, OkScan or Cancel, depending
    /// on which command ran.
    /// </summary>
    public class LibraryScanRulesViewModel : MvxViewModel<Library, DialogResult> {

        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IMvxNavigationService navigationService;
        private readonly IMvxMessenger mvxMessenger;

        private readonly ILibraryService libraryService;
        private readonly ILibraryFolderService libraryFolderService;
        private readonly INamePatternRuleService namePatternRuleService;
        private readonly IFileTypeRuleService fileTypeRuleService;
        private readonly IDbContextScopeFactory dbContextScopeFactory;

        private readonly IJobQueue jobQueue;
        private readonly IDialogService dialogService;
        private readonly IBackgroundJobManagerService backgroundJobManagerService;
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Disposed and cleared in ViewDisappearing, which ends the folder-change subscription so
        /// no messages arrive once the view is gone.
        /// </summary>
        private MvxSubscriptionToken subscriptionToken;

        /// <summary>
        /// Caches the tree item that last received an added child, so a run of Added messages for
        /// the same parent skips the depth-first search.
        /// </summary>
        private LibraryFolderTreeItemViewModel lastKnownParentFolderItem = null;

        private LibraryFolderTreeItemViewModel selectedItem;
        /// <summary>
        /// Static, so the flag is shared by every instance of this dialog and stays set after a
        /// close until ClearDeferScanRequest runs. While it is set, CloseAndScan still saves and
        /// closes with OkScan but queues no scan.
        /// </summary>
        private static bool deferScanRequested = false;

        public bool ShowBusySpinner { get => showBusySpinner; set { showBusySpinner = value; RaisePropertyChanged(() => ShowBusySpinner); } }

        public LibraryScanRulesViewModel(IMvxNavigationService navigationService, IMvxMessenger mvxMessenger,
                                          ILibraryService libraryService, ILibraryFolderService libraryFolderService, INamePatternRuleService namePatternRuleService,
                                          IFileTypeRuleService fileTypeRuleService, IDbContextScopeFactory dbContextScopeFactory,
                                          IBackgroundJobManagerService backgroundJobManagerService, IJobQueue jobQueue, IDialogService dialogService,
                                          ISettingsService settingsService) {
            this.navigationService = navigationService;
            this.mvxMessenger = mvxMessenger;
            this.libraryService = libraryService;
            this.libraryFolderService = libraryFolderService;
            this.namePatternRuleService = namePatternRuleService;
            this.fileTypeRuleService = fileTypeRuleService;
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.jobQueue = jobQueue;
            this.backgroundJobManagerService = backgroundJobManagerService;
            this.dialogService = dialogService;
            this.settingsService = settingsService;

            CloseCommand = new MvxCommand(CloseWindow);
            CloseAndScanCommand = new MvxCommand(CloseAndScan);
            CancelCommand = new MvxCommand(CloseAndCancel);
        }

        public MvxCommand CloseCommand { get; }
        public MvxCommand CloseAndScanCommand { get; }
        public MvxCommand CancelCommand { get; }

        public bool CloseAndScanEnabled => true;

        public string Title => Strings.LibraryScanRules_Title;

        public Library Library { get; private set; }

        public ObservableCollection<LibraryFolderTreeItemViewModel> Folders { get; set; }

        /// <summary>
        /// Pending edits are kept in hash sets, so reporting the same rule or folder several times
        /// records it only once.
        /// </summary>
        private HashSet<LibraryFolder> modifiedFolders = new HashSet<LibraryFolder>();
        private HashSet<ScanRule> createdRules = new HashSet<ScanRule>();
        private HashSet<ScanRule> deletedRules = new HashSet<ScanRule>();
        private HashSet<ScanRule> modifiedRules = new HashSet<ScanRule>();

        /// <summary>
        /// The SelectedItem setter calls RaiseSelectionChanged on every entry here, so an item
        /// missing from this list does not refresh when the selection moves.
        /// </summary>
        public List<LibraryFolderTreeItemViewModel> AllFolders { get; } = new List<LibraryFolderTreeItemViewModel>();

        private bool showBusySpinner = false;

        public LibraryFolderTreeItemViewModel SelectedItem
        {
            // With nothing selected yet, the first root item counts as selected; the result is
            // null while Folders has not been built.
            get => selectedItem ?? Folders?.FirstOrDefault();
            set
            {
                selectedItem = value;
                RaisePropertyChanged(() => SelectedItem);
                // Every listed item is notified, not only the old and new selection, because the
                // previous selection is not tracked.
                AllFolders.ForEach(f => f.RaiseSelectionChanged());
            }
        }

        public override void Prepare(Library library) {
            Library = library;
        }

        public override void ViewAppearing() {
            logger.Trace("ViewAppearing()");
            ShowBusySpinner = true;
            // Subscribes before the background load and the crawl job below start, so folder-added
            // messages from that crawl are not missed; the handler runs on the main thread.
            subscriptionToken = mvxMessenger.SubscribeOnMainThread<LibraryFolderChangeMessage>(async (msg) => await OnLibraryFolderChangedMessageReceived(msg));
            // Not awaited, so ViewAppearing returns at once and the tree shows up once the load
            // finishes.
            Task.Run(() => {
                try {
                    // The return value is ignored; only Library.Folders is read afterwards.
                    libraryService.GetLibraryDeepLoad(Library);
                    var folders = Library.Folders.Where(folder => folder != null && !folder.Removed).ToList();
                    if (folders.Any()) {
                        // Only the first remaining folder gets a root item, built with
                        // includeChildren true, unlike the items built from change messages.
                        var rootFolder = folders.FirstOrDefault();
                        // Assigned on the background thread; the change notifications for Folders
                        // and SelectedItem are raised afterwards on the main thread.
                        Folders = new ObservableCollection<LibraryFolderTreeItemViewModel>
                        {
                            new LibraryFolderTreeItemViewModel(this, rootFolder, libraryFolderService, namePatternRuleService, fileTypeRuleService, includeChildren: true)
                        };
                        InvokeOnMainThread(async () => {
                            try {
                                await RaisePropertyChanged(nameof(Folders));
                                await RaisePropertyChanged(() => SelectedItem);
                            } catch (Exception ex) {
                                logger.Error(ex, "Unexpected error raising property changed events!");
                                dialogService.ExceptionDialog(ex, "Unexpected error creating folder rules dialog");
                            }
                        }, true);
                    } else {
                        logger.Warn("Library at " + Library.Path + " has no root folder, failed to resolve folders?");
                    }
                    // Only the executing job is checked, not jobs waiting in the queue. Example:
                    // if a thumbnail job is running, a new crawl job is still queued.
                    if (backgroundJobManagerService.CurrentlyExecutingJob == null || !(backgroundJobManagerService.CurrentlyExecutingJob is LibraryFolderCrawlJob)) {
                        jobQueue.EnqueueJob(new LibraryFolderCrawlJob(Library.Id));
                    }
                } catch (Exception ex) {
                    logger.Error(ex, "Unexpected error on ViewAppearing()");
                    InvokeOnMainThread(() => {
                        dialogService.ExceptionDialog(ex, "Unexpected error generating folder exclusion rules");
                    });
                } finally {
                    InvokeOnMainThread(() => ShowBusySpinner = false);
                }
            });
            logger.Trace("ViewAppearing() Completed");
            base.ViewAppearing();
        }

        public override void ViewDisappearing() {
            logger.Trace("ViewDisappearing()");
            // The token is disposed first, so no folder message can add tree items after the view
            // has started to go away.
            if(subscriptionToken != null) {
                subscriptionToken.Dispose();
                subscriptionToken = null;
            }

            base.ViewDisappearing();
            // Folders is still null if the background load has not finished, or if the library had
            // no folders and no Added message has arrived.
            if (Folders == null) {
                logger.Warn("LibraryScanRules::ViewDisappearing() - Folders variable was NULL");
                return;
            }

            // Forwarded only to the root items; null entries are logged and skipped.
            foreach (var folder in Folders) {
                if (folder != null) {
                    folder.ViewDisappearing();
                }
                else {
                    logger.Warn("LibraryScanRules::ViewDisappearing() a folder in the Folders collection was NULL");
                }
            }
        }

        private async Task OnLibraryFolderChangedMessageReceived(LibraryFolderChangeMessage msg) {
            logger.Debug("OnLibraryFolderChangedMessageReceived()");
            // Only Added messages are handled; every other change type is ignored.
            if(msg.ChangeType == LibraryFolderChangeType.Added) {
                // With no tree yet, the first added folder becomes the only root. If the
                // background load in ViewAppearing later finds folders, it replaces this
                // collection.
                if(Folders == null) {
                    Folders = new ObservableCollection<LibraryFolderTreeItemViewModel>
                    {
                        new LibraryFolderTreeItemViewModel(this, msg.LibraryFolder, libraryFolderService, namePatternRuleService, fileTypeRuleService, includeChildren: false)
                    };
                    await RaisePropertyChanged(nameof(Folders));
                    await RaisePropertyChanged(() => SelectedItem);
                } else {
                    // Example: children B and C of A arrive in turn. For B the search finds A and
                    // caches it; C's ParentId equals A.Id, so C goes straight to A. If no parent
                    // is found, the message is dropped.
                    if(lastKnownParentFolderItem == null || lastKnownParentFolderItem.Id != msg.LibraryFolder.ParentId) {
                        // The search starts only from the last root item.
                        var parent = FindParentFolder(Folders.LastOrDefault(), msg.LibraryFolder);
                        if(parent != null) {
                            lastKnownParentFolderItem = parent;
                            parent.Children.Add(new LibraryFolderTreeItemViewModel(this, msg.LibraryFolder, libraryFolderService, namePatternRuleService, fileTypeRuleService, includeChildren: false));
                        }
                    } else {
                        lastKnownParentFolderItem.Children.Add(new LibraryFolderTreeItemViewModel(this, msg.LibraryFolder, libraryFolderService, namePatternRuleService, fileTypeRuleService, includeChildren: false));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search for the item whose Id equals the child's ParentId, or, for folders
        /// not saved yet (first crawl), whose folder is the child's Parent; returns null when none
        /// matches.
        /// </summary>
        private LibraryFolderTreeItemViewModel FindParentFolder(LibraryFolderTreeItemViewModel current, LibraryFolder child) {
            // A match is by Id, or by reference to the child's Parent object; otherwise the search
            // recurses depth-first through Children.
            if(current.Id == child.ParentId || current.Folder == child.Parent) {
                return current;
            }
            foreach(var item in current.Children) {
                var result = FindParentFolder(item, child);
                if(result != null) {
                    return result;
                }
            }
            return null;
        }

        private void CloseWindow() {
            // The dialog closes only if saving succeeds; on failure it stays open and the changes
            // not yet written stay pending.
            if(SaveChanges()) {
                navigationService.Close(this, DialogResult.OK);
            }
        }

        internal static void RequestDeferScan() {
            deferScanRequested = true;
        }

        internal static void ClearDeferScanRequest() {
            deferScanRequested = false;
        }

        private void CloseAndScan() {
            if(SaveChanges()) {
                if (!deferScanRequested) {
                    // The stored default setting is cast to FaceScanMode.
                    var scanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                    // Rescans the whole library path at high priority, with forceRescanFolder
                    // true.
                    jobQueue.EnqueueFolderScan(Library.Id, Library.Path, forceRescanFolder: true, JobPriority.High, scanMode);
                }
                // Closes with OkScan even when the scan was deferred.
                navigationService.Close(this, DialogResult.OkScan);
            }
        }

        private void CloseAndCancel() {
            // Only the pending sets are cleared. Values the editors have already written onto rule
            // and folder objects are left as they are.
            CancelChanges();
            navigationService.Close(this, DialogResult.Cancel);
        }

        public void AddCreatedRule(ScanRule rule) {
            createdRules.Add(rule);
        }

        public void AddDeletedRule(ScanRule rule) {
            deletedRules.Add(rule);
        }

        public void AddModifiedRule(ScanRule rule) {
            modifiedRules.Add(rule);
        }

        public void AddModifiedFolder(LibraryFolder folder) {
            modifiedFolders.Add(folder);
        }

        /// <summary>
        /// Applies deletions, then creations, then modifications, then folder saves. Each rule goes
        /// to both services through an `as` cast, so the service whose rule type does not match
        /// receives null.
        /// </summary>
        private bool SaveChanges() {
            try {
                //Catch rules deleted before even saved to repository
                foreach (var rule in deletedRules) {
                    namePatternRuleService.Remove(rule as NamePatternRule);
                    fileTypeRuleService.Remove(rule as FileTypeRule);

                    if (createdRules.Contains(rule)) {
                        createdRules.Remove(rule);
                    }

                    if (modifiedRules.Contains(rule)) {
                        modifiedRules.Remove(rule);
                    }
                }

                deletedRules.Clear();

                foreach (var rule in createdRules) {
                    namePatternRuleService.Save(rule as NamePatternRule);
                    fileTypeRuleService.Save(rule as FileTypeRule);

                    // A new rule that was also edited is dropped from modifiedRules, so it is
                    // saved only once, in this loop.
                    if (modifiedRules.Contains(rule)) {
                        modifiedRules.Remove(rule);
                    }
                }

                createdRules.Clear();

                foreach (var rule in modifiedRules) {
                    namePatternRuleService.Save(rule as NamePatternRule);
                    fileTypeRuleService.Save(rule as FileTypeRule);
                }
                modifiedRules.Clear();

                foreach (var folder in modifiedFolders) {
                    libraryFolderService.Save(folder);
                }
                modifiedFolders.Clear();

                return true;
            } catch(Exception ex) {
                logger.Error(ex, "Error while saving changes..");
                dialogService.AlertDialog(Strings.LibraryScanRules_UnableToSave);
                return false;
            }
        }

        private void CancelChanges() {
            deletedRules.Clear();
            createdRules.Clear();
            modifiedRules.Clear();
            modifiedFolders.Clear();
        }
    }

    /// <summary>
    /// The static lists give the choices an editor can offer; Effect is limited to Exclude. Every
    /// get of ScanRuleEffects builds a new list.
    /// </summary>
    public class NamePatternRuleViewModel : MvxViewModel {

        public static IReadOnlyCollection<ScanRuleEffect> ScanRuleEffects => new List<ScanRuleEffect> { ScanRuleEffect.Exclude };
        public static IReadOnlyCollection<ScanRuleTargetType> ScanRuleTargetTypes => ScanRuleTargetType.All;
        public static IReadOnlyCollection<NamePatternPatternType> PatternTypes => NamePatternPatternType.All;
        public static IReadOnlyCollection<ScanRulePropagation> Propagations => ScanRulePropagation.All;

        private LibraryFolderTreeItemViewModel parent;
        public NamePatternRule Rule { get; set; }

        /// <summary>
        /// Each setter writes straight to Rule and reports the rule through parent.AddModifiedRule.
        /// No property change is raised, and equal values are reported too.
        /// </summary>
        public ScanRuleEffect Effect {
            get => Rule.Effect;
            set {
                Rule.Effect = value;
                parent.AddModifiedRule(Rule);
            }
        }

        public ScanRuleTargetType TargetType {
            get => Rule.TargetType;
            set {
                Rule.TargetType = value;
                parent.AddModifiedRule(Rule);
            }
        }

        public NamePatternPatternType PatternType {
            get => Rule.PatternType;
            set {
                Rule.PatternType = value;
                parent.AddModifiedRule(Rule);
            }
        }

        public string Pattern {
            get => Rule.Pattern;
            set {
                Rule.Pattern = value;
                parent.AddModifiedRule(Rule);
            }
        }

        public ScanRulePropagation Propagation {
            // Read and written through a cast to ScanRule.
            get => ((ScanRule)Rule).Propagation;
            set {
                ((ScanRule)Rule).Propagation = value;
                parent.AddModifiedRule(Rule);
            }
        }

        /// <summary>
        /// Compared by reference against the parent's NamePatternRules; when this is the only rule,
        /// IsFirst and IsLast are both true.
        /// </summary>
        public bool IsFirst => parent.NamePatternRules.FirstOrDefault() == this;
        public bool IsLast => parent.NamePatternRules.LastOrDefault() == this;

        public MvxCommand RemoveCommand { get; }
        public MvxCommand MoveUpCommand { get; }
        public MvxCommand MoveDownCommand { get; }

        public NamePatternRuleViewModel(LibraryFolderTreeItemViewModel parent, NamePatternRule rule) {
            this.parent = parent;
            Rule = rule;

            RemoveCommand = new MvxCommand(() => Remove());
            MoveUpCommand = new MvxCommand(() => MoveUp());
            MoveDownCommand = new MvxCommand(() => MoveDown());
        }

        private void Remove() {
            parent.RemoveNamePatternRule(this);
        }

        private void MoveUp() {
            parent.MoveNamePatternRuleUp(this);
        }

        private void MoveDown() {
            parent.MoveNamePatternRuleDown(this);
        }

        /// <summary>
        /// Raises the IsFirst and IsLast change notifications, which are not raised anywhere else
        /// in this class.
        /// </summary>
        public void RaiseOrderChanged() {
            RaisePropertyChanged(() => IsFirst);
            RaisePropertyChanged(() => IsLast);
        }
    }
}
