/*
 * Builds a list entry holding one library's path and id. Entries from FromLibrary start selected.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
	public class LibraryListBoxItem
	{
		public string Path { get; set; }
		public long Id { get; set; }
		public bool IsSelected { get; set; }
		/// <summary>
		/// Copies Path and Id from the repository Library and always sets IsSelected to true.
		/// </summary>
		public static LibraryListBoxItem FromLibrary(Library library)
		{
			return new LibraryListBoxItem() { Path = library.Path, Id = library.Id, IsSelected = true };
		}
	}
}
