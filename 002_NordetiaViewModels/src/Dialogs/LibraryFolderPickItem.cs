/*
 * A node in a folder picking tree that holds display text, the full path and child nodes. The
 * children start empty, and IsExpanded raises no change notice.
 */
using System.Collections.ObjectModel;

namespace Nordetia.ViewModels.Dialogs
{
    public class LibraryFolderPickItem
    {
        public LibraryFolderPickItem(string text, string fullPath)
        {
            this.Text = text;
            this.FullPath = fullPath;
            Children = new ObservableCollection<LibraryFolderPickItem>();
        }

        public string Text { get; }

        public string FullPath { get; }

        public ObservableCollection<LibraryFolderPickItem> Children { get; }

        public bool IsExpanded { get; set; }
    }
}
