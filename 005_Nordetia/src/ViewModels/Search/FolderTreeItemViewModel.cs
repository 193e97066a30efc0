/*
 * Builds one node of a folder tree over search results. The folder constructor labels the node
 * with the library path (for a folder with no parent) or the folder name, followed by its result
 * count. It then recursively adds a child node for each included, non-removed subfolder that has
 * matching results, passing that child only its own results. The text constructor makes a branch
 * node with a caller-supplied label and children and no folder. Text and Children are fixed at
 * construction, while IsExpanded, IsSelected and Items raise change notifications.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MvvmCross;

namespace Nordetia.ViewModels.Search
{
    public class FolderTreeItemViewModel : MvxViewModel
    {
        #region Parent

        SearchResultsFolderViewModel _parent;

        #endregion

        #region Folder

        LibraryFolder _folder;

        #endregion

        #region Text property

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string text;

        public string Text
        {
            get => text;
            private set => text = value;
        }

        #endregion

        #region MaxResultRow

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        static readonly int maxResultRows = 50;

        public static int MaxResultRows => maxResultRows;

        #endregion

        #region IsExpanded

        bool isExpanded;

        public bool IsExpanded
        {
            get => isExpanded;
            set => SetProperty(ref isExpanded, value, nameof(IsExpanded));
        }

        #endregion

        #region IsSelected

        bool isSelected;

        public bool IsSelected
        {
            get => isSelected;

            set => SetProperty(ref isSelected, value, nameof(IsSelected));
        }

        #endregion

        #region Children

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICollection<FolderTreeItemViewModel> children;

        public ICollection<FolderTreeItemViewModel> Children
        {
            get => children;
            private set => children = value;
        }

        #endregion

        #region Results

        ICollection<SearchResultItem> items;

        public ICollection<SearchResultItem> Items
        {
            get => items;
            set => SetProperty(ref items, value, nameof(Items));
        }

        #endregion

        #region Command 'Open In File Explorer'

        MvxCommand openInFileExplorerCommand;

        /// <summary>
        /// Created on first access and reused on every later read.
        /// </summary>
        public MvxCommand OpenInFileExplorerCommand => openInFileExplorerCommand
                                                       ?? (openInFileExplorerCommand = new MvxCommand(
                                                               OpenInFileExplorer));

        void OpenInFileExplorer()
        {
            // Nodes made with the text constructor have no folder, so there is nothing to open.
            if (_folder == null)
                return;
            // Resolved from the IoC container on each invocation rather than held in a field.
            var service = Mvx.IoCProvider.Resolve<IPlatformServices>();
            service.LaunchFileExplorerWithFolder(_folder.Path);
        }

        #endregion

        /// <summary>
        /// folder must not be null, because its Parent, Library, Name and Folders are dereferenced.
        /// items must not be null whenever folder has subfolders, because it is filtered in the
        /// loop.
        /// </summary>
        public FolderTreeItemViewModel(SearchResultsFolderViewModel parent, LibraryFolder folder, ICollection<SearchResultItem> items)
        {
            _parent = parent;
            _folder = folder;                
            this.items = items;

            // set display path
            Text = $"{(folder.Parent == null ? folder.Library.Path : folder.Name)} ({Items?.Count})";

            Children = new List<FolderTreeItemViewModel>();
            // Example: results /lib/a/x.jpg and /lib/b/y.jpg. Subfolder /lib/a gets [x.jpg],
            // /lib/b gets [y.jpg], and an empty /lib/c produces no node. Results lying directly in
            // this folder stay in Items but reach no child.
            foreach (var subfolder in folder.Folders.Where(a => a != null && !a.Removed && a.IsIncluded))
            {
                var subfolderItems = items.Where(a => a.FilePath.IsSubPathOf(subfolder.Path)).ToList();
                var anySubfolderItems = subfolderItems.Any();

                if (anySubfolderItems)
                {
                    Children.Add(new FolderTreeItemViewModel(parent, subfolder, subfolderItems));
                }
            }
        }

        /// <summary>
        /// _folder stays null here, so OpenInFileExplorer returns without doing anything. The
        /// children list reference is stored as given, so later changes by the caller show up in
        /// Children.
        /// </summary>
        public FolderTreeItemViewModel(SearchResultsFolderViewModel parent, string text, ICollection<SearchResultItem> items, List<FolderTreeItemViewModel> children)
        {
            _parent = parent;
            IsExpanded = IsExpanded;
            IsSelected = IsSelected;
            this.items = items;
            Text = text;
            Children = children;
        }
    }
}
