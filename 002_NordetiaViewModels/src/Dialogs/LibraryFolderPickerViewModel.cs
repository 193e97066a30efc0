/*
 * Builds a selectable folder tree from one or more libraries and reports the chosen folder's full
 * path through an event. The constructor loads everything at once. Each non-null library adds its
 * top-level folders (not removed, no parent) as root items, sorted by name. Each root item
 * recursively holds its non-removed children. After loading, the first root item is expanded and
 * selected, which enables ContinueCommand. Continue raises FolderSelected with the selected item's
 * path, and Cancel raises Cancelled.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Dialogs;

public class LibraryFolderPickerViewModel : MvxViewModel
{
    /// <summary>
    /// Culture-aware and case-insensitive, so "beta" and "Alpha" sort as Alpha, beta rather than by
    /// character case.
    /// </summary>
    private static readonly StringComparer FolderNameComparer = StringComparer.CurrentCultureIgnoreCase;

    #region Properties

    public string Title { get; }

    public string Instruction { get; }

    public ObservableCollection<LibraryFolderPickItem> Folders { get; }

    // The item that will be used as the search folder
    private LibraryFolderPickItem? selectedItem;
    public LibraryFolderPickItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // SetProperty returns true only when the value actually changes, and only then is
            // Continue asked to re-query its CanExecute. The cast is needed because the property
            // is exposed as ICommand.
            if(SetProperty(ref selectedItem, value)) (ContinueCommand as MvxCommand)?.RaiseCanExecuteChanged();
        }
    }

    #endregion

    #region Constructor/Destructor

    /// <summary>
    /// A null library is passed on as a null sequence, which LoadFolders treats as nothing to load.
    /// Folders then stays empty, SelectedItem stays null and Continue stays disabled.
    /// </summary>
    public LibraryFolderPickerViewModel(Library library, string title, ILibraryService libraryService) : this(library == null ? null : new[] { library }, title, libraryService) { }

    public LibraryFolderPickerViewModel(IEnumerable<Library> libraries, string title, ILibraryService libraryService)
    {
        Title = title;
        Instruction = Strings.Settings_LibraryFolderPicker_Instruction;
        Folders = new ObservableCollection<LibraryFolderPickItem>();

        // The commands must exist before LoadFolders runs, because it sets SelectedItem and that
        // setter notifies ContinueCommand.
        ContinueCommand = new MvxCommand(OnContinue, () => SelectedItem != null);
        CancelCommand = new MvxCommand(OnCancel);

        LoadFolders(libraries, libraryService);
    }

    #endregion

    #region Methods

    private void LoadFolders(IEnumerable<Library> libraries, ILibraryService libraryService)
    {
        if(libraries == null) return;

        foreach(Library library in libraries.Where(l => l != null))
        {
            LoadLibrary(library, libraryService);
        }

        // Only the first root item across all libraries is expanded and preselected.
        LibraryFolderPickItem? selectedLibrary = Folders.FirstOrDefault();
        if(selectedLibrary != null)
        {
            selectedLibrary.IsExpanded = true;
            SelectedItem = selectedLibrary;
        }
    }

    private void LoadLibrary(Library library, ILibraryService libraryService)
    {
        // Default to the root folders as search folders
        libraryService.GetLibraryDeepLoad(library);
        // Top-level folders are those with no ParentId that are not marked Removed. A null Folders
        // collection gives an empty list.
        List<LibraryFolder>? folders = library.Folders?.Where(f => f != null && !f.Removed && !f.ParentId.HasValue).ToList() ?? new List<LibraryFolder>();
        // If there are no top-level folders, the first non-removed folder in collection order is
        // used as the single root instead.
        if(!folders.Any() && library.Folders != null) folders = library.Folders.Where(f => f != null && !f.Removed).Take(1).ToList();
        if(!folders.Any())
        {
            // If no usable folder exists, one placeholder item uses the library path as both label
            // and path. It is expanded only when it is the first item in the whole list.
            Folders.Add(new LibraryFolderPickItem(library.Path, library.Path) { IsExpanded = Folders.Count == 0 });
        }
        else
        {
            foreach(LibraryFolder folder in folders.OrderBy(f => f.Name, FolderNameComparer))
            {
                Folders.Add(BuildItem(folder, true));
            }
        }
    }

    // Build an item recursively
    private static LibraryFolderPickItem BuildItem(LibraryFolder folder, bool isRoot)
    {
        // A root item is labelled with its library's path and any other item with the folder name.
        // The stored path is always folder.Path.
        string text = isRoot && folder.Library != null ? folder.Library.Path : folder.Name;
        LibraryFolderPickItem item = new(text, folder.Path)
        {
            IsExpanded = isRoot
        };

        // The recursion follows the folder nesting, so a removed child and its whole subtree are
        // left out. Siblings are sorted with the same comparer as the roots.
        foreach(LibraryFolder child in folder.Folders.Where(cf => cf != null && !cf.Removed).OrderBy(cf => cf.Name, FolderNameComparer))
        {
            item.Children.Add(BuildItem(child, false));
        }
        return item;
    }

    #endregion

    #region Events

    public event EventHandler<string>? FolderSelected;
    public event EventHandler? Cancelled;

    #endregion

    #region Commands

    #region ContinueCommand

    public ICommand ContinueCommand { get; }
    private void OnContinue()
    {
        if(SelectedItem != null) FolderSelected?.Invoke(this, SelectedItem.FullPath);
    }

    #endregion

    #region CancelCommand

    public ICommand CancelCommand { get; }
    private void OnCancel()
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #endregion
}
