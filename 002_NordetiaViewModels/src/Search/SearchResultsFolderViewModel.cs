/*
 * Shows results as a folder tree. Each new result set clears the selection and the tree. For every
 * library it deep-loads the folders and treats the first folder as the root, adding a node for it
 * if any result lies under its path. Several roots are wrapped under one expanded, selected node
 * labelled with a resource string and holding all results. Otherwise the single root, if any, is
 * expanded and selected. The first top-level node becomes SelectedFolder, whose items sorted by
 * name are the active results. Failures are logged and shown in a dialog on the main thread.
 */
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Collections.Generic;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Search
{
    public class SearchResultsFolderViewModel : SearchResultsBaseViewModel
    {
        private ILibraryService libraryService;
        private IDialogService dialogService;

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public SearchResultsFolderViewModel(ILibraryService libraryService, IDialogService dialogService) : base()
        {
            this.libraryService = libraryService;
            this.dialogService = dialogService;
        }

        public ICollection<FolderTreeItemViewModel> Folders { get; private set; } = new List<FolderTreeItemViewModel>();

        private FolderTreeItemViewModel selectedFolder;

        public FolderTreeItemViewModel SelectedFolder
        {
            get { return selectedFolder; }
            set
            {
                SetProperty(ref selectedFolder, value);
                RaisePropertyChanged(() => ActiveSearchResults);
                // The parent is notified on every assignment, including null.
                Parent.ActiveSearchResultsChanged();
            }
        }

        #region SearchResultsViewModel

        /// <summary>
        /// Null when no folder is selected; otherwise a fresh sorted copy is built on each read.
        /// </summary>
        public override ICollection<SearchResultItem> ActiveSearchResults => SelectedFolder?.Items.OrderBy(fn => fn.FileName.ToLower()).ToList();

        public override Task UpdateSearchResults(ICollection<SearchResultItem> searchResults)
        {
            // Must run first so SearchResults and AnySearchResults reflect the new set; its task
            // is already complete.
            base.UpdateSearchResults(searchResults);

            // Clearing the selection first also tells the parent that the active results are now
            // null.
            SelectedFolder = null;
            Folders.Clear();

            if (AnySearchResults)
            {
                // This blocks the empty-result message while the tree is being built; the finally
                // block sets it back to false.
                IsExecutingSearch = true;

                var folderTreeItems = new List<FolderTreeItemViewModel>();
                try
                {
                    var libraries = libraryService.GetLibraries();

                    for (int k = 0; k < libraries.Count; k++)
                    {
                        // force load the folders
                        libraryService.GetLibraryDeepLoad(libraries[k]);

                        var folder = libraries[k].Folders.FirstOrDefault();
                        if (folder != null)
                        {
                            var folderResults = searchResults.Where(r => IOUtilities.IsSubPathOf(r.FilePath, folder.Path)).ToList();
                            if (folderResults.Any())
                                folderTreeItems.Add(new FolderTreeItemViewModel(this, folder, folderResults));
                        }
                    }

                    // Example: two libraries with matches produce one wrapper node whose count is
                    // the whole result set.
                    if (folderTreeItems.Count > 1)
                    {
                        var libraryFoldersNode = new FolderTreeItemViewModel(this, Nordetia.ViewModels.Resources.Strings.Search_MyPhotos, searchResults, folderTreeItems)
                        {
                            IsExpanded = true,
                            IsSelected = true,
                        };

                        Folders = new List<FolderTreeItemViewModel>() { libraryFoldersNode };
                    }
                    else
                    {
                        var folderView = folderTreeItems.FirstOrDefault();
                        if (folderView != null)
                        {
                            folderView.IsSelected = true;
                            folderView.IsExpanded = true;
                        }
                        // Zero or one root node; an empty list leaves no selection below.
                        Folders = folderTreeItems;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unexpected error generating folder view search result list");
                    // The dialog is marshalled to the main thread. Folders stays the cleared list
                    // if the failure came before assignment.
                    InvokeOnMainThread(() =>
                    {
                        dialogService.ExceptionDialog(ex, "Unexpected error generating folder view search result list");
                    });
                }
                finally
                {
                    IsExecutingSearch = false;
                }
            }

            // Folders may have been replaced by a new list, so the binding is refreshed here.
            RaisePropertyChanged(() => Folders);

            // Selecting the top node also notifies the parent of the new active results.
            if (Folders.Any())
                SelectedFolder = Folders.First();

            return Task.CompletedTask;
        }

        #endregion
    }
}
