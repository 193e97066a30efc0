/*
 * A path owning a collection of LibraryFolder items, extended through AddFolder.
 */
using System.Collections.Generic;

namespace Nordetia.Repository.Models
{
    public interface IFolderContainer
    {
        string Path { get; }
        ICollection<LibraryFolder> Folders { get; }
        void AddFolder(LibraryFolder folder);
    }
}
