/*
 * Wraps one LibraryFolder as a node in a scan-rules tree. It exposes inclusion toggling, file-type
 * rules and ordered name-pattern rules. Changes are not persisted here; each one is reported to
 * the owning LibraryScanRulesViewModel as a created, modified or deleted rule, or as a modified
 * folder. Construction registers the node in the parent's AllFolders list. When includeChildren is
 * set, it recursively builds nodes for non-removed child folders, so building the root registers
 * the whole subtree. Name-pattern rules are kept in both the folder's model list and this node's
 * view-model list. Both are sorted by PrecedenceRank, which runs 1, 2, 3 and so on. Moves swap
 * ranks with a neighbour, and removals renumber the rest.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Collections.ObjectModel;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Dialogs;

public class LibraryFolderTreeItemViewModel : MvxViewModel
{
    private readonly LibraryFolder folder;
    private readonly LibraryScanRulesViewModel parent;
    private ILibraryFolderService libraryFolderService;
    private INamePatternRuleService namePatternRuleService;
    private IFileTypeRuleService fileTypeRuleService;
    /// <summary>
    /// Child nodes are built once in the constructor. Children exposes them only while the folder
    /// is included.
    /// </summary>
    private ObservableCollection<LibraryFolderTreeItemViewModel> children;

    public long Id
    {
        get => folder.Id;
    }

    internal LibraryFolder Folder => folder;

    public string InclusionText => IsIncluded ? Strings.Settings_Exclude : Strings.Settings_Include;

    /// <summary>
    /// A folder with no Parent is a root and shows the library path instead of its own name.
    /// </summary>
    public string Text => folder.Parent == null ? folder.Library.Path : folder.Name;

    public string FullPath
    {
        get => folder.Path;
    }

    public bool HasFileTypeRules => folder?.FileTypeRules != null && folder.FileTypeRules.Count > 0;
    public bool HasNamePatternRules => NamePatternRules != null && NamePatternRules.Count > 0;
    /// <summary>
    /// NamePatternRules is kept sorted by rank, so the last entry has the highest rank. An empty
    /// list gives 0, so the first new rule gets rank 1.
    /// </summary>
    private int LastNamePatternRuleRank => NamePatternRules.LastOrDefault()?.Rule.PrecedenceRank ?? 0;
    public bool HasRules => HasFileTypeRules || HasNamePatternRules;

    /// <summary>
    /// Always reads false and discards writes. RaiseSelectionChanged only prompts the view to read
    /// it again.
    /// </summary>
    public bool IsSelected
    {
        get => false;
        set { }
    }

    public void RaiseSelectionChanged()
    {
        RaisePropertyChanged(nameof(IsSelected));
    }

    #region Commands

    public MvxCommand ToggleExcludeCommand { get; }
    public MvxCommand AddNameFilterRuleCommand { get; }
    public MvxCommand AddFileTypeRulesCommand { get; }
    public MvxCommand ClearFileTypeRulesCommand { get; }

    #endregion

    public bool IsIncluded
    {
        get => folder.IsIncluded;
        set
        {
            folder.IsIncluded = value;
            RaisePropertyChanged();
            // Children depends on IsIncluded, so bound views must re-read it whenever inclusion
            // flips.
            RaisePropertyChanged(nameof(Children));
            RaisePropertyChanged(nameof(InclusionText));
        }
    }

    public ICollection<FileTypeRuleViewModel> FileTypeRules { get; private set; } = new List<FileTypeRuleViewModel>();

    #region FileNameRules

    public List<NamePatternRuleViewModel> NamePatternRules { get; private set; } = new List<NamePatternRuleViewModel>();

    #endregion

    public ObservableCollection<LibraryFolderTreeItemViewModel> Children
    {
        // While the folder is excluded, each read returns a new empty collection. The real child
        // nodes stay in the field and reappear once the folder is included again.
        get => IsIncluded ? children : new ObservableCollection<LibraryFolderTreeItemViewModel>();
    }

    public LibraryFolderTreeItemViewModel(LibraryScanRulesViewModel parent, LibraryFolder folder, ILibraryFolderService libraryFolderService, INamePatternRuleService namePatternRuleService, IFileTypeRuleService fileTypeRuleService, bool includeChildren)
    {
        this.libraryFolderService = libraryFolderService;
        this.namePatternRuleService = namePatternRuleService;
        this.fileTypeRuleService = fileTypeRuleService;

        ToggleExcludeCommand = new MvxCommand(ToggleExclude);
        AddNameFilterRuleCommand = new MvxCommand(AddNamePatternRule);
        AddFileTypeRulesCommand = new MvxCommand(AddFileTypeRules);
        ClearFileTypeRulesCommand = new MvxCommand(ClearFileTypeRules);

        this.folder = folder;
        this.parent = parent;

        // The node registers itself before its children are built. AllFolders therefore lists each
        // node ahead of its descendants, in depth-first order.
        parent.AllFolders.Add(this);

        // Build Rules ViewModels
        NamePatternRules.AddRange(folder.NamePatternRules.OrderBy(npr => npr.PrecedenceRank).Select(npr => new NamePatternRuleViewModel(this, npr)));
        // One FileTypeRuleViewModel is created for each model rule. Later edits replace this list
        // rather than changing it in place.
        FileTypeRules = folder.FileTypeRules.Select(ftr => new FileTypeRuleViewModel(ftr, this)).ToList();

        // Build Children ViewModels
        if(includeChildren) children = new ObservableCollection<LibraryFolderTreeItemViewModel>(folder.Folders.Where(cf => cf != null && !cf.Removed).Select(cf => new LibraryFolderTreeItemViewModel(parent, cf, libraryFolderService, namePatternRuleService, fileTypeRuleService, includeChildren)));
        else children = new ObservableCollection<LibraryFolderTreeItemViewModel>();
    }

    #region Methods

    private void ToggleExclude()
    {
        // The flip goes through the IsIncluded setter so its notifications fire. The folder is
        // then queued as modified.
        IsIncluded = !IsIncluded;
        parent.AddModifiedFolder(folder);
    }

    private void ClearFileTypeRules()
    {
        // Every existing rule is queued for deletion before the model list is emptied. Both lists
        // are then replaced with new instances so bound views pick up the change.
        foreach(FileTypeRule fileTypeRule in folder.FileTypeRules)
        {
            parent.AddDeletedRule(fileTypeRule);
        }
        folder.FileTypeRules.Clear();
        folder.FileTypeRules = new List<FileTypeRule>();
        FileTypeRules = new List<FileTypeRuleViewModel>();

        RaisePropertyChanged(nameof(FileTypeRules));
        RaisePropertyChanged(nameof(HasRules));
        RaisePropertyChanged(nameof(HasFileTypeRules));
    }

    private void AddFileTypeRules()
    {
        // The licence manager is resolved from the IoC container each time the command runs.
        ILicenseManagerService licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

        if(folder.FileTypeRules == null)
        {
            folder.FileTypeRules = new List<FileTypeRule>();
        }
        // Defaults are added only when the folder has no file-type rules yet. An empty folder gets
        // BMP, Gif, Jpeg and Png, plus Webp when that feature is licensed, so 4 or 5 rules. Each
        // one is queued as created.
        if(folder.FileTypeRules.Count == 0)
        {
            ScanRule newRule = fileTypeRuleService.Create(folder, ImageFileType.BMP, true);
            parent.AddCreatedRule(newRule);

            newRule = fileTypeRuleService.Create(folder, ImageFileType.Gif, true);
            parent.AddCreatedRule(newRule);

            newRule = fileTypeRuleService.Create(folder, ImageFileType.Jpeg, true);
            parent.AddCreatedRule(newRule);

            newRule = fileTypeRuleService.Create(folder, ImageFileType.Png, true);
            parent.AddCreatedRule(newRule);

            if(licenseManager.IsFeatureSupported(SupportedFeature.WebpImage))
            {
                newRule = fileTypeRuleService.Create(folder, ImageFileType.Webp, true);
                parent.AddCreatedRule(newRule);
            }
        }
        // The view-models are rebuilt from the folder's current model list whether or not defaults
        // were just created.
        FileTypeRules = folder.FileTypeRules.Select(ftr => new FileTypeRuleViewModel(ftr, this)).ToList();

        RaisePropertyChanged(nameof(FileTypeRules));
        RaisePropertyChanged(nameof(HasRules));
        RaisePropertyChanged(nameof(HasFileTypeRules));
    }

    private void AddNamePatternRule()
    {
        // The new rule is ranked one past the current last. For example, ranks 1, 2 and 3 give the
        // new rule rank 4.
        NamePatternRule npr = namePatternRuleService.Create(folder, LastNamePatternRuleRank + 1);
        NamePatternRules.Add(new NamePatternRuleViewModel(this, npr));
        // Re-sorting after the add keeps both the model list and the view-model list in rank
        // order.
        SortNamePatternRulesByRank();
        parent.AddCreatedRule(npr);

        RaisePropertyChanged(nameof(HasRules));
        RaisePropertyChanged(nameof(HasFileTypeRules));
    }

    public void RemoveNamePatternRule(NamePatternRuleViewModel namePatternRuleViewModel)
    {
        // A rule view-model that is not in this node's list is ignored.
        if(NamePatternRules.Contains(namePatternRuleViewModel))
        {
            if(folder.NamePatternRules.Contains(namePatternRuleViewModel.Rule))
                folder.NamePatternRules.Remove(namePatternRuleViewModel.Rule);
            parent.AddDeletedRule(namePatternRuleViewModel.Rule);
            NamePatternRules.Remove(namePatternRuleViewModel);
            // After a removal the remaining ranks are closed up. Removing rank 2 from 1, 2, 3
            // leaves 1 and 2, and every remaining rule is queued as modified.
            RankNamePatternRulesByOrder();
            SortNamePatternRulesByRank();
        }
    }

    public void MoveNamePatternRuleDown(NamePatternRuleViewModel ruleVM)
    {
        // Moving a rule down means moving the rule ranked just below it up. A rule at 2 with a
        // neighbour at 3 ends at 3, and the neighbour ends at 2. Nothing happens when no rule
        // holds rank + 1, which is the case for the last rule.
        NamePatternRuleViewModel? existingRule = NamePatternRules.FirstOrDefault(nprvm => nprvm.Rule.PrecedenceRank == ruleVM.Rule.PrecedenceRank + 1);
        if(existingRule != null)
        {
            MoveNamePatternRuleUp(existingRule);
        }
    }

    public void MoveNamePatternRuleUp(NamePatternRuleViewModel ruleVM)
    {
        // Rank 1 is the top, so a rule there cannot move up. Otherwise the two rules swap ranks: a
        // rule at 3 becomes 2 and its neighbour at 2 becomes 3.
        if(ruleVM.Rule.PrecedenceRank > 1)
        {
            NamePatternRuleViewModel existingRule = NamePatternRules.FirstOrDefault(nprvm => nprvm.Rule.PrecedenceRank == ruleVM.Rule.PrecedenceRank - 1);
            existingRule.Rule.PrecedenceRank++;
            ruleVM.Rule.PrecedenceRank--;

            // Both the moved rule and the neighbour whose rank also changed are recorded.
            parent.AddModifiedRule(ruleVM.Rule);
            parent.AddModifiedRule(existingRule.Rule);
            SortNamePatternRulesByRank();
        }
    }

    private void RankNamePatternRulesByOrder()
    {
        int rank = 0;
        foreach(NamePatternRuleViewModel vm in NamePatternRules)
        {
            // The pre-increment makes ranks start at 1 and follow the current list order.
            vm.Rule.PrecedenceRank = ++rank;
            parent.AddModifiedRule(vm.Rule);
        }
    }

    #region HasFileNameRules

    private void SortNamePatternRulesByRank()
    {
        // Both lists are replaced with new sorted instances, so the NamePatternRules change
        // notification carries a new sequence.
        folder.NamePatternRules = folder.NamePatternRules.OrderBy(npr => npr.PrecedenceRank).ToList();
        NamePatternRules = NamePatternRules.OrderBy(nprvm => nprvm.Rule.PrecedenceRank).ToList();
        RaisePropertyChanged(nameof(NamePatternRules));
        RaiseNamePatternRulesOrderChanged();
    }

    public void RaiseNamePatternRulesOrderChanged()
    {
        // After a reorder, each rule view-model is asked to raise a change notification so per-row
        // bindings refresh.
        NamePatternRules.ForEach(nprvm => nprvm.RaisePropertyChanged(nameof(RaiseNamePatternRulesOrderChanged)));
    }
    #endregion

    /// <summary>
    /// Lets child rule view-models report their edits to the owning scan-rules view model through
    /// this node.
    /// </summary>
    public void AddModifiedRule(ScanRule rule)
    {
        parent.AddModifiedRule(rule);
    }
    #endregion
}
