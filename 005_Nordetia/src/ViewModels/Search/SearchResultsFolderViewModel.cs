/*
 * Presents search results as a folder tree. UpdateSearchResults stores the sorted results through
 * the base class and resets the selection and tree. It then deep-loads each library, takes the
 * library's first folder as its root and builds a subtree from the results under that path.
 * Several matching libraries are wrapped under one labelled root, while a single one is used
 * directly. The final step selects the first top-level node, which switches ActiveSearchResults to
 * that node's items and notifies the parent. Failures are logged and shown in a dialog on the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Search
{
    public class SearchResultsFolderViewModel : SearchResultsBaseViewModel
    {
        #region Logger

        static ILogger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Services

        readonly ILibraryService _libraryService;
        readonly IDialogService _dialogService;
        #endregion

        #region Selected Folder

        FolderTreeItemViewModel selectedFolder;

        public FolderTreeItemViewModel SelectedFolder
        {
            get => selectedFolder;
            set
            {
                // ActiveSearchResults is derived from this field, so it is notified only after the
                // field changes. The parent is told on every set, including when the value is
                // null.
                SetProperty(ref selectedFolder, value, nameof(SelectedFolder));
                RaisePropertyChanged(nameof(ActiveSearchResults));
                Parent.ActiveSearchResultsChanged();
            }
        }

        /// <summary>
        /// Null when no folder is selected. The list is rebuilt and re-sorted on every read.
        /// </summary>
        public override ICollection<SearchResultItem> ActiveSearchResults => 
            SelectedFolder?.Items.OrderBy(a => a.FileName.ToLower()).ToList();

        #endregion

        #region Folder

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICollection<FolderTreeItemViewModel> folders;

        public ICollection<FolderTreeItemViewModel> Folders
        {
            get => folders;
            private set => SetProperty(ref folders, value, nameof(Folders));
        }

        #endregion

        public SearchResultsFolderViewModel(ILibraryService libraryService, IDialogService dialogService)
        {
            folders = new List<FolderTreeItemViewModel>();
            _libraryService = libraryService;
            _dialogService = dialogService;
        }

        public override Task UpdateSearchResults(ICollection<SearchResultItem> searchResults)
        {
            // The base call finishes synchronously, so AnySearchResults already reflects the new
            // results at the check below.
            base.UpdateSearchResults(searchResults);

            SelectedFolder = null;
            Folders.Clear();

            if (AnySearchResults)
            {
                // Keeps EmptySearchResult false while the tree is being built.
                IsExecutingSearch = true;

                var children = new List<FolderTreeItemViewModel>();

                try
                {
                    var libraries = _libraryService.GetLibraries();

                    for (var i = 0; i < libraries.Count; i++)
                    {
                        // fetch all folders from DB
                        _libraryService.GetLibraryDeepLoad(libraries[i]);

                        // search results are always part of the library root folder (try get via `FirstOrDefault`)
                        var libraryFolder = libraries[i].Folders.FirstOrDefault();
                        if (libraryFolder != null)
                        {
                            // get all search results for this library
                            var libraryResults = searchResults.Where(a => a.FilePath.IsSubPathOf(libraryFolder.Path)).ToList();

                            // skip libraries that have no search results
                            if (libraryResults.Any())
                            {
                                // Each library node receives only that library's results, and the
                                // node filters them further down its subfolders.
                                children.Add(new FolderTreeItemViewModel(this,
                                    libraryFolder,
                                    libraryResults));
                            }
                        }
                    }

                    // Example: hits in two libraries give two children, wrapped in a root whose
                    // Items are all searchResults. Hits in one library make that library's node
                    // the only top-level item.
                    if (children.Count > 1)
                    {
                        // create a branch node
                        var root = new FolderTreeItemViewModel(this, Strings.Search_MyPhotos, searchResults, children)
                        {
                            IsExpanded = true,
                            IsSelected = true
                        };
                        
                        Folders = new List<FolderTreeItemViewModel>() {root};
                    }
                    else
                    {
                        // expand and select first library tree item
                        // always set it as selected, so we can trigger re-selection without leaving the ViewModel

                        var treeItem = children.FirstOrDefault();
                        // Null when no library root matched any result, in which case Folders
                        // becomes an empty list.
                        if (treeItem != null)
                        {
                            treeItem.IsSelected = true;
                            treeItem.IsExpanded = true;
                        }

                        Folders = children;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, Strings.Error_SearchingImages);
                    // On failure Folders is not reassigned, so the tree stays as cleared above.
                    base.InvokeOnMainThread(() =>
                    {
                        _dialogService.ExceptionDialog(e, Strings.Error_SearchingImages);
                    }, true);
                }
                finally
                {
                    // Runs on success and failure, and raising the flag's notifications refreshes
                    // the empty-state bindings.
                    IsExecutingSearch = false;
                }
            }

            // Raised even when the selection stays null, so bindings see the reset made above.
            RaisePropertyChanged(nameof(SelectedFolder));
            
            // every time the explorer is out of sync enforce a selection
            if (Folders.Any())
                SelectedFolder = Folders.First();

            // All of the work happens synchronously on the calling thread before the completed
            // task is returned.
            return Task.CompletedTask;
        }
    }
}
