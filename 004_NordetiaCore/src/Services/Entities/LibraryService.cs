using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Repository.Models;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Messaging;
using MvvmCross.Plugin.Messenger;
using System.IO;
using System.Threading.Tasks;
using Nordetia.Core.Utility;
using Nordetia.Repository;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Keeps an in-memory cache of libraries keyed by id, filled by Initialize; the cache-based
    /// lookups fail until Initialize has completed.
    /// </summary>
    public class LibraryService : GenericEntityService<Library, NordetiaDataContext>, ILibraryService
    {
        private readonly ILibraryFolderService libraryFolderService;
        private readonly IMvxMessenger mvxMessenger;
        /// <summary>
        /// Null until Initialize runs, so AddLibrary, GetLibraries, GetLibrariesCount,
        /// FindLibraryFromPath and GetLibrary all depend on Initialize having completed first.
        /// </summary>
        private Dictionary<long, Library> libraryPaths;

        public event EventHandler LibraryAdded;
        public event EventHandler LibraryRemoved;

        public LibraryService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, ILibraryFolderService libraryFolderService, IMvxMessenger mvxMessenger)
            : base(dbContextScopeFactory, ambientDbContextLocator, "LibraryService")
        {
            this.libraryFolderService = libraryFolderService;
            this.mvxMessenger = mvxMessenger;
        }

        public Task Initialize()
        {
            return ExecuteInReadOnlyDbContextScopeAsync(async (NordetiaDataContext db) => {

                // retrieve all libraries from DB, this call needs to be done first to make sure MIGRATIONS are executed first at startup
                var allLibraries = await GetQueryable().AsNoTracking().ToListAsync();

                // Rebuilt from scratch on each call, so calling Initialize again drops any cached
                // entries not present in the database.
                libraryPaths = new Dictionary<long, Library>();
                // Dictionary.Add throws on a duplicate key; ids come from the database, so each
                // library appears once.
                allLibraries.ForEach(l => libraryPaths.Add(l.Id, l));
            });
        }

        /// <summary>
        /// Adds a library record to the DB.
        /// </summary>
        public async Task<Library> AddLibrary(string path)
        {
            var library = new Library
            {
                Path = path,
                LiveFolderMonitoring = true,
                EnableScheduledLibraryScan = true,
                CreatedOn = DateTime.Now
            };

            // The record is saved before caching so that library.Id holds the database-assigned
            // key; caching first would key it by the unsaved default id.
            await AddAsync(library, true);
            libraryPaths.Add(library.Id, library);
            LibraryAdded?.Invoke(this, new EventArgs());

            return library;
        }

        /// <summary>
        /// Refreshes one cached entry from the database; if the library no longer exists,
        /// the cached entry is removed.
        /// </summary>
        public async Task SetDirty(long libraryId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var library = await FindAsync(libraryId);
                if (library == null)
                {
                    libraryPaths.Remove(libraryId);
                    return;
                }
                // The indexer adds the id when it is not cached yet, so this also works for a
                // library missing from the cache.
                libraryPaths[libraryId] = library;
            }
        }

        /// <summary>
        /// Gets all the libraries.
        /// </summary>
        public List<Library> GetLibraries()
        {
            return libraryPaths.Values.ToList();
        }

        /// <summary>
        /// Gets the count of all the libraries.
        /// </summary>
        public int GetLibrariesCount()
        {
            // LINQ Count() on the dictionary; returns the cached count, not a database query.
            return libraryPaths.Count();
        }

        /// <summary>
        /// Gets a library from the database.  Data is returned with all the child folder and fule rule data fully populated.
        /// </summary>
        public Library GetLibraryDeepLoad(long id)
        {
            if (Logger.IsTraceEnabled) Logger.Trace("GetLibraryDeepLoad( {0} ) Begin", id);

            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Find runs inside the read-only scope opened above, and the overload below opens
                // its own nested read-only scope.
                var libraryToReturn = Find(id);

                if (libraryToReturn == null)
                {
                    Logger.Info("GetLibraryDeepLoad: no library found for id {0}", id);
                    return null;
                }

                GetLibraryDeepLoad(libraryToReturn);

                Logger.Trace($"GetLibraryDeepLoad() Completed");
                return libraryToReturn;
            }
        }

        /// <summary>
        /// Populates a library with all the child folder and file rule data from the database.
        /// </summary>
        /// <param name="library">The library to populate.</param>
        public void GetLibraryDeepLoad(Library library)
        {
            if (library == null)
                throw new ArgumentNullException(nameof(library));

            if (Logger.IsTraceEnabled) Logger.Trace("GetLibraryDeepLoad( '{0}' ) Begin", library.Path);

            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Only folders directly under the library carry LibraryId here; their descendants
                // are found through ParentId in DeepLoadChildFolders.
                library.Folders = libraryFolderService.GetQueryable()
                                                      .Where(f => f.LibraryId == library.Id)
                                                      .Include(f => f.NamePatternRules)      // pre-load the childen rules to build MetaInfo during 'GetFilesFromFolderStructureDeep()'
                                                      .Include(f => f.FileTypeRules)         // pre-load the childen rules to build MetaInfo during 'GetFilesFromFolderStructureDeep()'
                                                      .ToList();

                foreach (var topFolder in library.Folders)
                {
                    // Sets the back-reference by hand so that code walking up from a folder
                    // reaches this same library instance.
                    topFolder.Library = library;

                    var ambContext = GetAmbientDbContext();
                    DeepLoadChildFolders(ambContext, topFolder);
                }
            }

            Logger.Trace($"GetLibraryDeepLoad() Completed");
        }

        /// <summary>
        /// Recursively attaches every descendant of folder, with its rules, issuing one query per
        /// folder.
        /// </summary>
        private void DeepLoadChildFolders(NordetiaDataContext context, LibraryFolder folder)
        {

            foreach (var childFolder in context.LibraryFolders
                                                  .Where(f => f.ParentId == folder.Id)
                                                  .Include(f => f.NamePatternRules)      // pre-load the childen rules to build MetaInfo during 'GetFilesFromFolderStructureDeep()'
                                                  .Include(f => f.FileTypeRules)) // pre-load the childen rules to build MetaInfo during 'GetFilesFromFolderStructureDeep()'
            {
                childFolder.Parent = folder;
                // Guards against duplicates when the context has already fixed up the relationship
                // and placed the child in folder.Folders.
                if (!folder.Folders.Contains(childFolder))
                {
                    folder.Folders.Add(childFolder);
                }

                // Recursion depth equals the depth of the folder tree on disk.
                DeepLoadChildFolders(context, childFolder);
            }
        }

        public Task RemoveLibrary(long libraryId)
        {
            return ExecuteInDbContextScopeAsync(async (NordetiaDataContext db) => {

                // The cache entry is removed before the database delete, so the library disappears
                // from lookups even if the delete later fails.
                libraryPaths.Remove(libraryId);

                var library = await FindAsync(libraryId);
                // Passing false appears to leave committing to the surrounding scope.
                await DeleteAsync(library, false);
                LibraryRemoved?.Invoke(this, new EventArgs());
            });
        }

        /// <summary>
        /// Test if a path is a valid library path.
        /// </summary>
        /// <returns>True is the path is valid. False if the path is already within a library or overlaps another library path.</returns>
        public bool PathIsValidLibrary(string path)
        {
            //A library folder should not exist within another library
            if (FindLibraryFromPath(path) != null)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the first cached library whose path contains filePath, or null for a null, empty
        /// or whitespace path or when none matches.
        /// </summary>
        public Library FindLibraryFromPath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            // Normalize incoming file paths first. Without stripping the extended-path prefix,
            // a \\?\C:\Library\ep1.part01.mkv value does not sub-path match a library path like C:\Library
            // even though Core handled the file.
            var normalizedFilePath = PathAdapter.StripLongPathPrefix(filePath);

            // Libraries with a blank Path are skipped so they never match every file.
            return libraryPaths.Values.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.Path) && IOUtilities.IsSubPathOf(normalizedFilePath, l.Path));
        }

        /// <summary>
        /// Gets the cached library denoted by the id.
        /// </summary>
        public Library GetLibrary(long id)
        {
            // The dictionary indexer throws KeyNotFoundException when the id is not cached.
            return libraryPaths[id];
        }

        /// <summary>
        /// Performs a recursive update on a Library tree object to determine which folders should be monitored/added to the library.
        /// </summary>
        public void ResolveFolders(long libraryId, bool interactive)
        {
            if (Logger.IsTraceEnabled) Logger.Trace("ResolveFolders( {0} ) Begin", libraryId);
            
            using (var scope = DbContextScopeFactory.Create())
            {
                // Runs inside the writable scope opened above so the loaded entities are tracked
                // and saved by scope.SaveChanges.
                var library = GetLibraryDeepLoad(libraryId);
                if (library == null)
                {
                    Logger.Info("ResolveFolders: no library found for id {0}", libraryId);
                    return;
                }
                ResolveFolders(library, interactive);

                scope.SaveChanges();
            }

            Logger.Trace("ResolveFolders() End");
        }

        public void ResolveFolders(Library library, bool interactive)
        {
            if (library == null)
                throw new ArgumentNullException(nameof(library));

            if (Logger.IsTraceEnabled) Logger.Trace("ResolveFolders( '{0}' ) Begin", library.Path);
            
            using (var scope = DbContextScopeFactory.Create())
            {
                // Check if the library is empty, which means it was added manually.  Create a root folder if needed.
                if (library.Folders.Count(folder => !folder.Removed) == 0)
                {
                    // The empty name gives a root folder that stands for the library path itself.
                    var folder = libraryFolderService.Create(string.Empty, null, library, true);
                    library.AddFolder(folder);
                    folder.Library = library;
                    folder.LibraryId = library.Id;

                    if (interactive)
                        mvxMessenger.Publish(new LibraryFolderChangeMessage(this, folder, LibraryFolderChangeType.Added));
                }

                //First iterate over top level folders and recursively explore children
                foreach (var f in library.Folders.ToList())
                {
                    ResolveFolders(f, interactive);
                }

                Update(library);

                scope.SaveChanges();
            }

            Logger.Trace("ResolveFolders() End");
        }

        /// <summary>
        /// Syncs one folder's children with the disk: adds new subfolders, restores ones marked
        /// removed and marks missing ones removed, then recurses into the children still present.
        /// </summary>
        private void ResolveFolders(LibraryFolder folder, bool interactive)
        {
            var reconciledChildren = new List<LibraryFolder>();

            var folderPath = folder.Path;
            // A relative or empty path would resolve against the working directory, so such
            // folders are skipped along with their whole subtree.
            if (string.IsNullOrWhiteSpace(folderPath) || !Path.IsPathRooted(folderPath))
            {
                Logger.Warn("ResolveFolders skipping '{0}' because its catalog path is not absolute.", folder.Name);
                return;
            }

            DirectoryInfo info;
            DirectoryInfo[] subDirectories;
            try
            {
                info = new DirectoryInfo(folderPath);
                if (!info.Exists)
                {
                    Logger.Info(folderPath + " cannot be found, it may have been removed.");
                    return;
                }

                // This can throw an exception
                subDirectories = info.GetDirectories();
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Info("Access to " + folderPath + " is not authorized for the current user.");
                return;
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Info(folderPath + " cannot be found, it may have been removed.");
                return;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, folderPath + " was not accessible.");
                return;
            }

            // Iterate through the directory children
            foreach (var subdirectory in subDirectories)
            {
                // Names match without regard to case, so a folder renamed only by case is kept
                // rather than re-added.
                var existingChild = folder.Folders.FirstOrDefault(f => string.Equals(f.Name, subdirectory.Name, StringComparison.OrdinalIgnoreCase));

                //This subdir folder does not exist in existing child items so should be added
                if (existingChild == null)
                {
                    // Skip hidden subfolders (e.g. .thumbs, .recycle) — they should not appear in the library folder tree
                    if ((subdirectory.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        Logger.Trace($"Excluding hidden folder '{subdirectory}'");
                        continue;
                    }

                    var newFolder = libraryFolderService.Create(subdirectory.Name, folder, null, true);

                    Logger.Debug("ResolveFolders::A new folder has been added to a library: " + newFolder.Path);

                    if (interactive)
                        mvxMessenger.Publish(new LibraryFolderChangeMessage(this, newFolder, LibraryFolderChangeType.Added));

                    // New folders are added to reconciledChildren but not to folder.Folders here,
                    // so the loops below only see them if Create has already attached them to the
                    // parent.
                    reconciledChildren.Add(newFolder);
                }
                // The sub-directory we're iterating over exists in the child folder collection of the current item
                // This is normal state and should be reconciled
                else
                {
                    // Restoring clears the flag on the existing record instead of creating a
                    // duplicate row.
                    if (existingChild.Removed)
                    {
                        Logger.Debug("ResolveFolders::Previously removed library folder has been restored: " + existingChild.Path);
                        existingChild.Removed = false;

                        if (interactive)
                            mvxMessenger.Publish(new LibraryFolderChangeMessage(this, existingChild, LibraryFolderChangeType.Added));                        
                    }

                    reconciledChildren.Add(existingChild);
                }
            }

            // We iterated over all the returned sub-directory items and the parent has children that were not located.
            // Locate the children and remove them
            foreach (var childFolder in folder.Folders.Where(c => !reconciledChildren.Contains(c) && !c.Removed))
            {
                Logger.Debug("A library folder has been removed: " + childFolder.Path);
                childFolder.Removed = true;
                libraryFolderService.Update(childFolder);

                if (interactive)
                    mvxMessenger.Publish(new LibraryFolderChangeMessage(this, childFolder, LibraryFolderChangeType.Removed));                
            }

            // If the folder has changed the system will recurse into it, if the folder is only changed and another folder added
            // the function will be entered again although it will not have been changed
            foreach (var childFolder in folder.Folders.Where(c => !c.Removed))
            {
                ResolveFolders(childFolder, interactive);
            }
        }
    }
}
