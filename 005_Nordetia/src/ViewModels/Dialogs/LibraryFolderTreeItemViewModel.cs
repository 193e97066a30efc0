/*
 * Wraps one library folder as a node in a scan-rule folder tree and lets the user switch its
 * inclusion and edit its file-type and name-pattern rules. The constructor registers the node with
 * the parent `LibraryScanRulesViewModel` and can build the whole subtree recursively. Each edit
 * changes the folder entity directly and reports the change to the parent through
 * `AddModifiedFolder`, `AddCreatedRule`, `AddModifiedRule` or `AddDeletedRule`. Name-pattern rules
 * are kept sorted by `PrecedenceRank` in both the entity collection and the view-model list, and
 * ranks are swapped or renumbered from 1 as rules move or are removed.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Dialogs
{
    /// <summary>
    /// One node per library folder; the parent view model collects every change reported by its
    /// nodes.
    /// </summary>
    public class LibraryFolderTreeItemViewModel : MvxViewModel
    {
        private readonly LibraryFolder _thisLibFolder;
        private readonly LibraryScanRulesViewModel _parent;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICollection<FileTypeRuleViewModel> _fileTypeRules = new List<FileTypeRuleViewModel>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<NamePatternRuleViewModel> _namePatternRules = new List<NamePatternRuleViewModel>();
        
        private readonly ILibraryFolderService _libraryFolderService;
        private readonly INamePatternRuleService _namePatternRuleService;
        private readonly IFileTypeRuleService _fileTypeRuleService;

        private ObservableCollection<LibraryFolderTreeItemViewModel> _children;

        public long Id => _thisLibFolder.Id;

        public string InclusionText => IsIncluded
            ? Strings.Settings_Exclude
            : Strings.Settings_Include;

        /// <summary>
        /// A root folder, which has no parent, shows its library's path; any other folder shows
        /// only its own name.
        /// </summary>
        public string Text => _thisLibFolder.Parent == null
            ? _thisLibFolder.Library.Path
            : _thisLibFolder.Name;

        public string FullPath => _thisLibFolder.Path;

        public LibraryFolderTreeItemViewModel(
             LibraryScanRulesViewModel parent,
             LibraryFolder folder,
             ILibraryFolderService libraryFolderService,
             INamePatternRuleService namePatternRuleService,
             IFileTypeRuleService fileTypeRuleService,
            bool includeChildren)
        {
            _libraryFolderService = libraryFolderService;
            _namePatternRuleService = namePatternRuleService;
            _fileTypeRuleService = fileTypeRuleService;

            ToggleExcludeCommand = new MvxCommand(ToggleExclude);
            AddNameFilterRuleCommand = new MvxCommand(AddNameFilterRule);
            AddFileTypeRulesCommand = new MvxCommand(AddImgFilterRule);
            ClearFileTypeRulesCommand = new MvxCommand(ClearImgFilterRule);           
            
            _thisLibFolder = folder;
            _parent = parent;

            // Registration happens during construction, so every node built recursively below also
            // ends up in `AllFolders`.
            _parent.AllFolders.Add(this);

            // Rules are loaded in rank order, which `GetMaxNamePatternRulePrecedence` depends on
            // when it reads the last item.
            NamePatternRules.AddRange(folder.NamePatternRules.OrderBy(r => r.PrecedenceRank).Select(rule => new NamePatternRuleViewModel(this, rule)));

            FileTypeRules = folder.FileTypeRules.Select(r => new FileTypeRuleViewModel(r, this)).ToList();

            // Children receive the same `includeChildren` flag, so the whole subtree is built or
            // none of it is; null or `Removed` folders are skipped.
            Children = includeChildren
                ? new ObservableCollection<LibraryFolderTreeItemViewModel>(
                folder.Folders
                    .Where(f => f != null && !f.Removed)
                    .Select(f => new LibraryFolderTreeItemViewModel(_parent, f, _libraryFolderService, _namePatternRuleService, _fileTypeRuleService, includeChildren)))
                : new ObservableCollection<LibraryFolderTreeItemViewModel>();
        }

        public ICollection<FileTypeRuleViewModel> FileTypeRules
        {
            get => _fileTypeRules;
            private set => _fileTypeRules = value;
        }

        public List<NamePatternRuleViewModel> NamePatternRules
        {
            get => _namePatternRules;
            private set => _namePatternRules = value;
        }

        public bool HasNamePatternRules => NamePatternRules != null && NamePatternRules.Count > 0;

        /// <summary>
        /// Checks the entity's collection, not the `FileTypeRules` view-model list.
        /// </summary>
        public bool HasFileTypeRules => _thisLibFolder?.FileTypeRules != null && _thisLibFolder.FileTypeRules.Count > 0;

        public bool HasRules => HasFileTypeRules || HasNamePatternRules;

        public bool IsSelected { 
            get => false;
            set
            {
                
            }
        }

        public void RaiseSelectionChanged()
        {
            RaisePropertyChanged(nameof(IsSelected));
        }

        public MvxCommand ToggleExcludeCommand { get; }

        public MvxCommand AddNameFilterRuleCommand { get; }
        public MvxCommand AddFileTypeRulesCommand { get; }
        public MvxCommand ClearFileTypeRulesCommand { get; }

        /// <summary>
        /// The setter writes straight to the entity and also raises `Children`, because the
        /// `Children` getter depends on inclusion.
        /// </summary>
        public bool IsIncluded 
        {
            get => _thisLibFolder.IsIncluded;
            set
            {
                _thisLibFolder.IsIncluded = value;
                RaisePropertyChanged(nameof(IsIncluded));
                RaisePropertyChanged(nameof(InclusionText));
                RaisePropertyChanged(nameof(Children));
            }
            
        }
        
        /// <summary>
        /// The folder is reported as modified on every toggle, so toggling twice still leaves it in
        /// the parent's modified set.
        /// </summary>
        private void ToggleExclude()
        {            
            IsIncluded = !IsIncluded;
            _parent.AddModifiedFolder(_thisLibFolder);
        }

        /// <summary>
        /// Each existing rule is reported as deleted before the collection is cleared, then both
        /// the entity list and the view-model list are replaced with empty lists.
        /// </summary>
        private void ClearImgFilterRule()
        {
            foreach (var rule in _thisLibFolder.FileTypeRules)
            {
                _parent.AddDeletedRule(rule);
            }
            _thisLibFolder.FileTypeRules.Clear();
            _thisLibFolder.FileTypeRules = new List<FileTypeRule>();
            FileTypeRules = new List<FileTypeRuleViewModel>();
            RaisePropertyChanged(nameof(HasFileTypeRules));
            RaisePropertyChanged(nameof(FileTypeRules));
            RaisePropertyChanged(nameof(HasRules));
        }

        /// <summary>
        /// Default rules are created only when the folder has no file-type rules: JPEG, PNG, TIFF
        /// and HEIC, plus RAW when the licence supports `ScanRAWFiles`. If rules already exist,
        /// only the view models are rebuilt.
        /// </summary>
        private void AddImgFilterRule()
        {
            // The licence service is resolved from the IoC container on each call rather than
            // injected.
            var licManager = MvvmCross.Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            if (_thisLibFolder.FileTypeRules == null)
            {
                _thisLibFolder.FileTypeRules = new List<FileTypeRule>();
            }

            if(_thisLibFolder.FileTypeRules.Count == 0)
            {
                var jpgRule = _fileTypeRuleService.Create(_thisLibFolder, ImageFileType.Jpeg, true);
                _parent.AddCreatedRule(jpgRule);

                var pngRule = _fileTypeRuleService.Create(_thisLibFolder, ImageFileType.Png, true);
                _parent.AddCreatedRule(pngRule);

                var tifRule = _fileTypeRuleService.Create(_thisLibFolder, ImageFileType.Tiff, true);
                _parent.AddCreatedRule(tifRule);

                var heicRule = _fileTypeRuleService.Create(_thisLibFolder, ImageFileType.Heic, true);
                _parent.AddCreatedRule(heicRule);

                if (licManager.IsFeatureSupported(SupportedFeature.ScanRAWFiles))
                {
                    var rawRule = _fileTypeRuleService.Create(_thisLibFolder, ImageFileType.Raw, true);
                    _parent.AddCreatedRule(rawRule);
                }
            }
            
            // View models are rebuilt from the entity's collection, whatever it now holds.
            FileTypeRules = _thisLibFolder.FileTypeRules.Select(a => new FileTypeRuleViewModel(a, this)).ToList();
            RaisePropertyChanged(nameof(HasFileTypeRules));
            RaisePropertyChanged(nameof(FileTypeRules));
            RaisePropertyChanged(nameof(HasRules));
        }

        /// <summary>
        /// The last item has the highest rank only while the list is sorted; for an empty list this
        /// returns 0, so the first rule gets rank 1. For ranks 1, 2 and 3 it returns 3 and the new
        /// rule gets 4.
        /// </summary>
        private int GetMaxNamePatternRulePrecedence()
        {
            return NamePatternRules.LastOrDefault()?.Rule.PrecedenceRank ?? 0;
        }
        
        private void AddNameFilterRule()
        {
            // The service creates the rule with the next free rank.
            var newRule = _namePatternRuleService.Create(_thisLibFolder, GetMaxNamePatternRulePrecedence() + 1);
            NamePatternRules.Add(new NamePatternRuleViewModel(this, newRule));
            // The new rule is sorted into place before its creation is reported to the parent.
            SortNamePatternRulesByRulePrecedence();
            _parent.AddCreatedRule(newRule);
            RaisePropertyChanged(nameof(NamePatternRules));
            RaisePropertyChanged(nameof(HasRules));
        }

        /// <summary>
        /// The method does nothing unless the view model is in this node's list. After removal, the
        /// remaining rules are renumbered, so ranks 1, 2 and 3 with 2 removed become 1 and 2.
        /// </summary>
        public void RemoveNamePatternRule(NamePatternRuleViewModel namePatternRuleViewModel)
        {
            if (NamePatternRules.Contains(namePatternRuleViewModel))
            {
                if (_thisLibFolder.NamePatternRules.Contains(namePatternRuleViewModel.Rule))
                {
                    _thisLibFolder.NamePatternRules.Remove(namePatternRuleViewModel.Rule);
                }

                _parent.AddDeletedRule(namePatternRuleViewModel.Rule);
                NamePatternRules.Remove(namePatternRuleViewModel);
                ReassignNamePatternPrecedence();
                SortNamePatternRulesByRulePrecedence();
            }
        }

        /// <summary>
        /// Moving down is done by moving the rule ranked one higher up, which swaps the two ranks;
        /// the method does nothing if this rule is already last.
        /// </summary>
        public void MoveNamePatternRuleDown(NamePatternRuleViewModel ruleVM)
        {
            var existingRuleVM = NamePatternRules.FirstOrDefault(a => a.Rule.PrecedenceRank == ruleVM.Rule.PrecedenceRank + 1);
            if(existingRuleVM != null)
            {
                MoveNamePatternRuleUp(existingRuleVM);
            }
        }

        /// <summary>
        /// Rank 1 is the top, so only ranks above 1 can move. For ranks 3 and 2, the rule at 3
        /// drops to 2 and the one at 2 rises to 3. This expects contiguous ranks so that the rule
        /// ranked one lower is found.
        /// </summary>
        public void MoveNamePatternRuleUp(NamePatternRuleViewModel ruleVM)
        {
            if(ruleVM.Rule.PrecedenceRank > 1)
            {
                var existingRule = NamePatternRules.FirstOrDefault(a => a.Rule.PrecedenceRank == ruleVM.Rule.PrecedenceRank - 1);
               
                existingRule.Rule.PrecedenceRank++;
                ruleVM.Rule.PrecedenceRank--;

                // Both swapped rules are reported so the parent saves both new ranks.
                _parent.AddModifiedRule(ruleVM.Rule);
                _parent.AddModifiedRule(existingRule.Rule);
                SortNamePatternRulesByRulePrecedence();
            }            
        }

        /// <summary>
        /// Ranks are renumbered 1..n in the current list order, and every rule is reported as
        /// modified, even one whose rank did not change.
        /// </summary>
        private void ReassignNamePatternPrecedence()
        {
            int counter = 0;
            foreach (var rule in NamePatternRules)
            {
                rule.Rule.PrecedenceRank = ++counter;
                _parent.AddModifiedRule(rule.Rule);
            }
        }

        /// <summary>
        /// The entity collection and the view-model list are each replaced by newly sorted lists,
        /// so bindings are told through property change notifications.
        /// </summary>
        private void SortNamePatternRulesByRulePrecedence()
        {
            _thisLibFolder.NamePatternRules = _thisLibFolder.NamePatternRules
                .OrderBy(a => a.PrecedenceRank)
                .ToList();

            NamePatternRules = NamePatternRules.OrderBy(a => a.Rule.PrecedenceRank).ToList();
            RaisePropertyChanged(nameof(NamePatternRules));
            
            RaisePropertyChanged(nameof(HasNamePatternRules));
            // Each row is notified as well, so it re-reads its rank after a swap or renumbering.
            RaiseNamePatternRulesOrderChanged();
        }

        public void RaiseNamePatternRulesOrderChanged()
        {
            NamePatternRules.ForEach(a => a.RaisePropertyChanged(nameof(a.Rule)));
        }

        /// <summary>
        /// Lets a rule view model report a change to the parent through its node.
        /// </summary>
        public void AddModifiedRule(ScanRule rule)
        {
            _parent.AddModifiedRule(rule);
        }

        public ObservableCollection<LibraryFolderTreeItemViewModel> Children
        {
            // An excluded folder shows an empty collection; the stored children are kept and show
            // again once the folder is included.
            get => IsIncluded ? _children : new ObservableCollection<LibraryFolderTreeItemViewModel>();
            private set => _children = value;
        }
    }
}
