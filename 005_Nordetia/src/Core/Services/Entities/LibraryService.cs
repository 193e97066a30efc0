/*
 * Keeps an in-memory cache of libraries and syncs each library's folder tree with the directories
 * on disk. Initialize loads every library without change tracking into a dictionary. GetLibraries,
 * GetLibrary, GetLibrariesCount and FindLibraryFromPath read that dictionary, and AddLibrary,
 * SetDirty and RemoveLibrary keep it in step with the database while raising events.
 * GetLibraryDeepLoad builds the folder tree with its rules from the database. ResolveFolders then
 * walks that tree against the file system, creating, reviving or flagging folders as removed,
 * optionally publishing change messages, and saving through a DbContextScope. Initialize must run
 * before any method that touches the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Messaging;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities;

public class LibraryService
    : GenericEntityService<Library, NordetiaDataContext>,
        ILibraryService
{
    private readonly ILibraryFolderService _libraryFolderService;
    private readonly IMvxMessenger _messenger;

    /// <summary>
    /// Cache keyed by library Id. It stays null until Initialize runs, so the cache methods throw
    /// NullReferenceException before then.
    /// </summary>
    private Dictionary<long, Library> _libraries;

    public event EventHandler LibraryAdded;
    public event EventHandler LibraryRemoved;

    public async Task Initialize()
    {
        // Replaces the whole cache with a fresh dictionary. Because the rows come from
        // AsNoTracking, the cached entities are detached from any context.
        await this.ExecuteInReadOnlyDbContextScopeAsync(async (db) =>
        {
            var libraries = await GetQueryable().AsNoTracking().ToListAsync();
            _libraries = new Dictionary<long, Library>();
            // Dictionary.Add throws on a duplicate key, so two rows with the same Id would abort
            // initialization.
            libraries.ForEach(x => _libraries.Add(x.Id, x));
        });
    }

    public async Task<Library> AddLibrary(string path)
    {
        // New libraries start with live monitoring and scheduled scans switched on, stamped with
        // local time.
        var library = new Library
        {
            Path = path,
            LiveFolderMonitoring = true,
            EnableScheduledLibraryScan = true,
            CreatedOn = DateTime.Now
        };

        await AddAsync(library);
        // The cache key is read from library.Id after AddAsync returns.
        _libraries.Add(library.Id, library);
        LibraryAdded?.Invoke(this, new EventArgs());

        return library;
    }

    /// <summary>
    /// Refreshes one cached entry from the database. The indexer setter adds the entry when the id
    /// isn't cached yet, rather than throwing.
    /// </summary>
    public async Task SetDirty(long libraryId)
    {
        using (this.DbContextScopeFactory.CreateReadOnly())
        {
            var lib = await this.FindAsync(libraryId);
            _libraries[libraryId] = lib;
        }
    }

    public List<Library> GetLibraries()
    {
        return _libraries.Values.ToList();
    }

    public int GetLibrariesCount()
    {
        return _libraries.Count();
    }

    /// <summary>
    /// Loads the library inside a read-only scope, then hands it to the overload that attaches its
    /// full folder tree.
    /// </summary>
    public Library GetLibraryDeepLoad(long id)
    {
        if (Logger.IsTraceEnabled)
        {
            Logger.Trace("LibraryService:GetLibraryDeepLoad, retrieving library {Id}", id);
        }

        using (DbContextScopeFactory.CreateReadOnly())
        {
            var library = this.Find(id);
            GetLibraryDeepLoad(library);
            Logger.Trace("LibraryService:GetLibraryDeepLoad: Time={Time}ms");

            return library;
        }
    }

    public void GetLibraryDeepLoad(Library library)
    {
        if (Logger.IsTraceEnabled)
        {
            Logger.Trace("LibraryService:GetLibraryDeepLoad, retrieving Folders of library {path}", library.Path);
        }

        using (DbContextScopeFactory.CreateReadOnly())
        {
                // Fetches this library's folders by LibraryId, eagerly including their
                // name-pattern and file-type rules. The assignment replaces any folders already on
                // the entity.
                library.Folders = this._libraryFolderService.GetQueryable().Where(lf => lf.LibraryId == library.Id).Include(x => x.NamePatternRules).Include(x => x.FileTypeRules).ToList();
                foreach (var folder in library.Folders)
                {
                    // Sets each folder's back-reference to this instance before recursing.
                    // LoadLibrarySubFolders uses the ambient context of the surrounding scope.
                    folder.Library = library;
                    LoadLibrarySubFolders(GetAmbientDbContext(), folder);
                }
            }
            Logger.Trace("LibraryService:GetLibraryDeepLoad: Time={Time}ms");
        }

        /// <summary>
        /// Depth-first: queries children by ParentId with the same rule includes, then recurses
        /// into every child returned.
        /// </summary>
        private void LoadLibrarySubFolders(NordetiaDataContext dbContext, LibraryFolder parent)
        {
            var subFolders = dbContext.LibraryFolders.Where(lfsub => lfsub.ParentId == parent.Id).Include(x => x.NamePatternRules).Include(x => x.FileTypeRules).ToList();
            foreach (var folder in subFolders)
            {
                // The Contains check keeps a child from being added twice when it is already in
                // the parent's collection.
                if (!parent.Folders.Contains(folder))
                {
                    parent.Folders.Add(folder);

                }

                LoadLibrarySubFolders(dbContext, folder);
            }
        }

        public async Task RemoveLibrary(long libraryId)
        {
            await this.ExecuteInDbContextScopeAsync(async (db) =>
            {
                // Drops the cache entry first, then loads and deletes the row inside a writable
                // scope, and raises LibraryRemoved last.
                _libraries.Remove(libraryId);
                var library = await this.FindAsync(libraryId);
                await this.DeleteAsync(library);
                LibraryRemoved?.Invoke(this, new EventArgs());
            });
        }

        /// <summary>
        /// True only when FindLibraryFromPath matches no library, so a path covered by an existing
        /// library is rejected.
        /// </summary>
        public bool PathIsValidLibrary(string path)
        {
            return FindLibraryFromPath(path) == null;
        }

        public Library FindLibraryFromPath(string filePath)
        {
            // Returns the first cached library whose Path the IOUtilities.IsSubPathOf check
            // accepts for filePath, or null when none does.
            return _libraries.Values.FirstOrDefault(x => IOUtilities.IsSubPathOf(filePath, x.Path));
        }

        public Library GetLibrary(long id)
        {
            // The dictionary indexer throws KeyNotFoundException for an id that isn't cached.
            var library = _libraries[id];
            return library;
        }

        public void ResolveFolders(long libraryId, bool interactive)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("LibraryService:ResolveFolders, library Id={Id}", libraryId);
            }

            // Outer writable scope: deep-loads the library, resolves it against disk, then saves
            // once at the end.
            using (var scope = this.DbContextScopeFactory.Create())
            {
                var library = this.GetLibraryDeepLoad(libraryId);
                this.ResolveFolders(library, interactive);
                scope.SaveChanges();
            }

            Logger.Trace("LibraryService:ResolveFolders: Time={Time}ms");
        }

        public void ResolveFolders(Library library, bool interactive)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("LibraryService:ResolveFolders, library={Library}", library.Path);
            }

            using (var scope = this.DbContextScopeFactory.Create())
            {
                // A library whose folders are all flagged removed, or that has none, gets a fresh
                // root folder with an empty name bound to the library. The walk below then always
                // has a starting point.
                if (library.Folders.Count(x => !x.Removed) == 0)
                {
                    var lFolder = this._libraryFolderService.Create(string.Empty, null, library);
                    library.AddFolder(lFolder);
                    lFolder.Library = library;
                    lFolder.LibraryId = library.Id;
                    if (interactive)
                    {
                        this._messenger.Publish(new LibraryFolderChangeMessage(this, lFolder, LibraryFolderChangeType.Added));
                    }
                }

                // ToList takes a snapshot, so changes to library.Folders during the walk don't
                // invalidate this enumeration.
                foreach (var libraryFolder in library.Folders.ToList())
                {
                    ResolveFolders(libraryFolder, interactive);
                }

                this.Update(library);
                scope.SaveChanges();
            }

            Logger.Trace("LibraryService:ResolveFolders: Time={Time}ms");
        }

        /// <summary>
        /// Recursively resolves all child folders
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="publishAdd"></param>
        private void ResolveFolders(LibraryFolder parent, bool publishAdd)
        {
            // Collects the existing or new folders found on disk in this pass. Any non-removed
            // child missing from this list is treated as vanished.
            List<LibraryFolder> child_folders = new List<LibraryFolder>();
            DirectoryInfo[] childDirectories;
            try
            {
                var rootDirectory = new DirectoryInfo(parent.Path);
                childDirectories = rootDirectory.GetDirectories();
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Info("LibraryService:ResolveFolders, path {Path}, Access denied", parent.Path);
                // An unreadable or missing directory is treated as empty, so the loop below flags
                // all of its non-removed children as removed.
                childDirectories = new DirectoryInfo[0];
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Info("LibraryService:ResolveFolders, path {Path} does not exist any more", parent.Path);
                childDirectories = new DirectoryInfo[0];
            }
            catch (Exception e)
            {
                Logger.Warn(e, "LibraryService:ResolveFolders, path {Path}, Failed due to exception", parent.Path);
                childDirectories = new DirectoryInfo[0];
            }

            foreach (DirectoryInfo directoryInfo in childDirectories)
            {
                // Matches by exact Name equality, which is case-sensitive, so a directory
                // differing only in case counts as new.
                var existing = parent.Folders.FirstOrDefault(x => x.Name == directoryInfo.Name);
                if (existing == null)
                {
                    // The hidden check applies only to directories not yet known. An existing
                    // folder whose directory is now hidden is still kept.
                    if ((directoryInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        var libraryFolder = _libraryFolderService.Create(directoryInfo.Name, parent, null);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("LibraryService:ResolveFolders, added new folder " + libraryFolder.Path);
                        }
                       
                        if (publishAdd)
                        {
                            this._messenger.Publish(new LibraryFolderChangeMessage(this, libraryFolder, LibraryFolderChangeType.Added));
                        }

                        child_folders.Add(libraryFolder);
                    }
                    else
                    {
                        Logger.Trace("LibraryService:ResolveFolders, folder {DirectoryInfo} is hidden and will be ignored", directoryInfo);
                    }
                }
                else
                {
                    // A folder earlier flagged removed whose directory has reappeared is revived
                    // and announced as Added.
                    if (existing.Removed)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("LibraryService:ResolveFolders existing folder was flagged as removed, but it exists again: {Folder}", existing.Path);
                        }

                        existing.Removed = false;
                        if (publishAdd)
                        {
                            this._messenger.Publish(new LibraryFolderChangeMessage(this, existing, LibraryFolderChangeType.Added));
                        }
                    }

                    child_folders.Add(existing);
                }
            }

            // Example: the known children are A and B, and disk shows B and C. C is created, B is
            // kept, and A is flagged Removed and published when publishAdd is set.
            foreach (LibraryFolder libraryFolder in parent.Folders.Where(x => child_folders.Contains(x) == false && x.Removed == false))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("LibraryService:ResolveFolders: Topmost folder no longer exists: " + libraryFolder.Path);
                }

                libraryFolder.Removed = true;
                this._libraryFolderService.Update(libraryFolder);
                if (publishAdd)
                {
                    this._messenger.Publish(new LibraryFolderChangeMessage(this, libraryFolder, LibraryFolderChangeType.Removed));
                }
            }

            // Recurses only into children not flagged removed, so subtrees of vanished folders
            // keep their current flags.
            foreach (var child_folder in parent.Folders.Where(x => x.Removed == false))
            {
                ResolveFolders(child_folder, publishAdd);
            }
        }
    }
