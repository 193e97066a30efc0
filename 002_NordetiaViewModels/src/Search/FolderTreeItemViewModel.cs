/*
 * Builds one node of a folder tree over search results. The first constructor takes a library
 * folder and the results under it. It labels the node with the library path for a root folder, or
 * the folder name otherwise, followed by the result count. It then recursively creates child
 * nodes, but only for subfolders that are included, not removed and hold at least one result. The
 * second constructor wraps given children under a caller-supplied label with no folder. The
 * command opens the node's folder in the platform file explorer, and does nothing for folder-less
 * nodes.
 */
using System.Linq;
using System.Collections.Generic;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Services.Platform;
using MvvmCross;
using MvvmCross.Commands;
using Nordetia.Repository.Models;
using Nordetia.Core;

namespace Nordetia.ViewModels.Search;

public class FolderTreeItemViewModel : MvxViewModel
{
    private SearchResultsFolderViewModel parent;
    private LibraryFolder folder;
    private bool isExpanded;
    private bool isSelected;
    private ICollection<SearchResultItem> items;

    public string Text { get; private set; }
    public bool IsExpanded
    {
        get { return isExpanded; }
        set
        {
            SetProperty(ref isExpanded, value);
        }
    }
    public bool IsSelected
    {
        get { return isSelected; }
        set
        {
            SetProperty(ref isSelected, value);
        }
    }
    public ICollection<FolderTreeItemViewModel> Children { get; private set; }
    public ICollection<SearchResultItem> Items
    {
        get { return items; }
        set
        {
            SetProperty(ref items, value);
        }
    }

    public static int MaxResultRows { get; } = 50;

    public FolderTreeItemViewModel(SearchResultsFolderViewModel parent, LibraryFolder folder, ICollection<SearchResultItem> items)
    {
        this.parent = parent;
        this.folder = folder;
        this.items = items;

        // initial the node text and all the children nodes
        Text = $"{(folder!.Parent == null ? folder.Library.Path : folder.Name)} ({Items?.Count})";
        Children = [];

        // build the child list
        foreach (var childFolder in folder.Folders.Where(cf => (cf != null && !cf.Removed && cf.IsIncluded)))
        {
            // Matching is by path prefix, so a result in a grandchild folder also counts at this
            // child; each node's count covers all its descendants.
            var childFolderResults = items.Where(r => IOUtilities.IsSubPathOf(r.FilePath, childFolder.Path)).ToList();

            if (childFolderResults.Any())
                Children.Add(new FolderTreeItemViewModel(parent, childFolder, childFolderResults));
        }
    } 

    public FolderTreeItemViewModel(SearchResultsFolderViewModel parent, string text, ICollection<SearchResultItem> items, List<FolderTreeItemViewModel> children)
    {
        this.parent = parent;
        IsExpanded = isExpanded;
        IsSelected = isSelected;
        this.items = items;

        Text = text;
        Children = children;
    }

    private MvxCommand openInFileExplorerCommand;
    public MvxCommand OpenInFileExplorerCommand => openInFileExplorerCommand ??= new MvxCommand(() => OpenFolderInFileExplorer());

    private void OpenFolderInFileExplorer()
    {
        if (folder == null)
            return;

        // The platform service is resolved from the MvvmCross container on each click rather than
        // injected.
        var platformService = Mvx.IoCProvider.Resolve<IPlatformServices>();

        // launch Explorer like Windows Search results
        platformService.LaunchFileExplorerWithFolder(folder.Path);
    }
}
