/*
 * Wraps a repository Library as a list box entry holding its path and id; FromLibrary copies both
 * and starts each entry selected.
 */
using MvvmCross.ViewModels;
using System.Windows.Forms;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class LibraryListBoxItem
    {
        public string Path { get; set; }
        public long Id { get; set; }
        public bool IsSelected { get; set; }

        public static LibraryListBoxItem FromLibrary(Library library)
        {
            var item = new LibraryListBoxItem() { Path = library.Path, Id = library.Id, IsSelected = true };
            return item;
        }
    }
}
