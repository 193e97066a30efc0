using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Tracks libraries on disk and raises events when one is added or removed.
    /// </summary>
    public interface ILibraryService : IEntityService<Library>
    {
        event EventHandler LibraryAdded;
        event EventHandler LibraryRemoved;

        Task Initialize();

        /// <summary>
        /// Create a library entity for the specified library path on disk. The path must be
        /// a valid and accessible folder with a valid NordetiaDataStore sub-folder.
        /// </summary>
        /// <param name="path">Absolute file path to the root of a Library on disk</param>
        /// <returns></returns>
        Task<Library> AddLibrary(string path);

        /// <summary>
        /// Remove the specified Library (and all its images?) from the
        /// list of tracked libraries
        /// </summary>
        /// <returns></returns>
        Task RemoveLibrary(long libraryId);

        /// <summary>
        /// Flag the specified Library as dirty, so that it will be rescanned the next time
        /// the file scanning service runs
        /// </summary>
        /// <param name="libraryId"></param>
        /// <returns></returns>
        Task SetDirty(long libraryId);

        /// <summary>
        /// Return the list of all tracked Libraries
        /// </summary>
        /// <returns></returns>
        List<Library> GetLibraries();

        /// <summary>
        /// Number of tracked libraries, which spares loading the full list.
        /// </summary>
        int GetLibrariesCount();

        Library GetLibrary(long id);

        /// <summary>
        /// Tests whether the specified path refers to a valid SolteNia library root.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>True if the path contains a valid library; False otherwise</returns>
        bool PathIsValidLibrary(string path);

        /// <summary>
        /// Given a path to an image or folder, determines if that path is within
        /// one of the tracked libraries.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>The corresponding Library or null if not found</returns>
        Library FindLibraryFromPath(string filePath);

        /// <summary>
        /// For the specified Library, resolves its folder structure and the
        /// folder rules properly.
        /// </summary>
        /// <param name="libraryId"></param>
        void ResolveFolders(long libraryId, bool interactive = false);
        /// <summary>
        /// Same as the id overload for a library already loaded.
        /// </summary>
        void ResolveFolders(Library library, bool interactive = false);

        /// <summary>
        /// Loads a library along with its related data; the void overload fills in an instance
        /// already in hand.
        /// </summary>
        Library GetLibraryDeepLoad(long id);
        void GetLibraryDeepLoad(Library library);
    }
}
