/*
 * Contracts for keyed entities and for path-bearing containers of library folders.
 */
namespace Nordetia.Repository.Models;

public interface IKeyedEntity<T>
{
    T Key { get; }
}

public interface IFolderContainer
{
    string Path { get; }
    ICollection<LibraryFolder> Folders { get; }
    void AddFolder(LibraryFolder folder);
}
