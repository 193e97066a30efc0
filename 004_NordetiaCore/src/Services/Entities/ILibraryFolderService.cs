using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Folder tree and rule inheritance for libraries.
    /// </summary>
    public interface ILibraryFolderService : IEntityService<LibraryFolder>
    {
        void Save(LibraryFolder folder);
        LibraryFolder Create(string name, LibraryFolder folder, Library library, bool isIncluded);
        LibraryFolder GetFolderByAbsolutePath(IFolderContainer library, string path);
        /// <summary>
        /// When createIfDoesNotExist is true, missing folders along the path are created instead of
        /// null being returned.
        /// </summary>
        LibraryFolder GetFolderByRelativePath(IFolderContainer container, string path, bool createIfDoesNotExist);
        /// <summary>
        /// Adds or removes a folder in the library's tree by its path on disk.
        /// </summary>
        void AddFolderByPath(Library library, string folderPath);
        void RemoveFolderByPath(Library library, string oldFolderPath);

        /// <summary>
        /// Determines the inclusion and file type rules (if any) for this folder, by
        /// reading the rules for this folder and all its parents, and combining them.
        /// If no include/exclude rules are found for this folder or any parent, true
        /// will be used as the default. No file type rules (ie. a wildcard rule) will
        /// also be used as a default.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        ScanRuleSet GetScanRules(LibraryFolder folder);

        /// <summary>
        /// Recursively walks every descendant of the specified folder applying the active
        /// scan rules to each folder and its image files, marking IncludedByRule / ExcludedByRule
        /// as appropriate. Uses a single shared queue so the per-folder pattern compilation is
        /// amortized across the entire subtree for the library. Does NOT save.
        /// Returns true if any descendant folder contains at least one candidate image file.
        /// </summary>
        /// <param name="folder">Root folder whose descendants will be evaluated.</param>
        bool TestFolderRulesRecursive(LibraryFolder folder);
    }
}
