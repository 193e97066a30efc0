/*
 * Watches one library folder tree and turns file and directory changes into library change events.
 * Events are filtered by extension, lock state and license type. Each of the four
 * FileSystemWatcher callbacks logs and then hands off to one shared filter method. Events that
 * pass are cached by file name in a lock-guarded dictionary. The first event for a name queues a
 * thread pool worker, later events for that name are merged into the cached entry, and after 500
 * ms the worker removes the entry and raises FileChanged on its own thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MvvmCross;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;

namespace LibraryWatching;

internal class LibraryFileWatcher : IDisposable
{
    private static readonly NLog.ILogger logger;
    /// <summary>
    /// Extensions whose deletions are not reported. Set once by the static constructor.
    /// </summary>
    private static readonly string[] ignoredExtensions;

    private readonly IDirectoryEnumeratorService directoryEnumeratorService;
    private FileSystemWatcher fileSystemWatcher;
    /// <summary>
    /// Guards cachedEvents, which is read and written both by watcher callbacks and by thread pool
    /// workers.
    /// </summary>
    private readonly object lockDictionary;
    /// <summary>
    /// Pending events keyed by file name alone, without the folder, so equal names in different
    /// folders share one entry until it is raised.
    /// </summary>
    private readonly Dictionary<string, LibraryFileChangedEventArgs> cachedEvents;
    private readonly ILockedFilesList lockedFilesList;
    private readonly ILicenseManagerService licenseManagerService;

    public event EventHandler<LibraryFileChangedEventArgs> FileChanged;

    /// <summary>
    /// Handlers added here are invoked on a thread pool worker thread, not on the thread that
    /// subscribed.
    /// </summary>
    public void AddFileChanged(EventHandler<LibraryFileChangedEventArgs> handler) => FileChanged += handler;

    public void RemoveFileChanged(EventHandler<LibraryFileChangedEventArgs> handler) => FileChanged -= handler;

    public long LibraryId { get; private set; }

    public string Path { get; private set; }

    static LibraryFileWatcher()
    {
        logger = LogManager.GetCurrentClassLogger();
        // One entry comes from the string table and the other is a literal. Both are compared
        // against lowercased extensions in the delete check.
        ignoredExtensions = new[] { StringTable.StringTable.GetResourceString(99558), ".!qb" };
    }

    public LibraryFileWatcher(IDirectoryEnumeratorService directoryEnumeratorService, long libraryId, string path)
    {
        this.lockDictionary = new object();
        this.licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

        this.directoryEnumeratorService = directoryEnumeratorService;
        this.LibraryId = libraryId;
        this.Path = path;
        this.cachedEvents = new Dictionary<string, LibraryFileChangedEventArgs>();
        this.lockedFilesList = Mvx.IoCProvider.Resolve<ILockedFilesList>();

        this.fileSystemWatcher = new FileSystemWatcher(path);
        this.fileSystemWatcher.IncludeSubdirectories = true;
        // Only name and size changes are watched, so a write that leaves the file size unchanged
        // raises no Changed event.
        this.fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
        this.fileSystemWatcher.Changed += FileSystemWatcher_Changed;
        this.fileSystemWatcher.Created += FileSystemWatcher_Created;
        this.fileSystemWatcher.Deleted += FileSystemWatcher_Deleted;
        this.fileSystemWatcher.Renamed += FileSystemWatcher_Renamed;

        // Enabled last, so all four handlers are attached before the first event can arrive.
        this.fileSystemWatcher.EnableRaisingEvents = true;
    }

    public void Dispose()
    {
        // The null check makes repeated Dispose calls do nothing.
        if (this.fileSystemWatcher != null)
        {
            // Raising is stopped before the handlers are detached and the watcher is disposed.
            this.fileSystemWatcher.EnableRaisingEvents = false;

            this.fileSystemWatcher.Changed -= FileSystemWatcher_Changed;
            this.fileSystemWatcher.Created -= FileSystemWatcher_Created;
            this.fileSystemWatcher.Deleted -= FileSystemWatcher_Deleted;
            this.fileSystemWatcher.Renamed -= FileSystemWatcher_Renamed;
            this.fileSystemWatcher.Dispose();

            this.fileSystemWatcher = null;
        }
    }

    /// <summary>
    /// Compares the lowercased extension with the supported image list. Lite and Free licenses get
    /// the list without RAW formats. The license is read on every call, so a change of license
    /// applies to the next event.
    /// </summary>
    private bool IsFileExtensionSupported(string filename) => (this.licenseManagerService.GetLicenseType() is LicenseType.Lite or LicenseType.Free ? ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW : ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS).Contains(System.IO.Path.GetExtension(filename).ToLower());

    /// <summary>
    /// Shared filter for all four callbacks: it decides whether an event is relevant and then
    /// caches or merges it. Any exception is logged and swallowed, so none reaches the watcher's
    /// callback thread.
    /// </summary>
    private void FileSystemWatcher_Changed_Or_Created_Or_Renamed_Or_Deleted(FileSystemEventArgs e)
    {
        try
        {
            bool isDirectory = e.FullPath.PathIsDirectory();
            bool extensionIsSupported = IsFileExtensionSupported(e.FullPath);

            // Only files are checked against the lock list; directory events are never skipped
            // here.
            if (!isDirectory && this.lockedFilesList.IsLocked(e.FullPath))
            {
                logger.Info("File is locked, skipping event for path {0}", e.FullPath);
                return;
            }

            // A rename passes if the old or the new name is supported, so x.jpg renamed to x.tmp
            // still passes. A delete passes for any extension outside ignoredExtensions. A created
            // entry or a changed file also passes when its extension is exactly .!qb, compared
            // without lowercasing.
            if (e is RenamedEventArgs renamedEvent)
                //becoming unsupported extension is as delete
                extensionIsSupported |= IsFileExtensionSupported(renamedEvent.OldFullPath);
            else if (e.ChangeType == WatcherChangeTypes.Deleted)
                extensionIsSupported = !ignoredExtensions.Contains(System.IO.Path.GetExtension(e.FullPath).ToLower());
            else if ((!isDirectory
                      && e.ChangeType == WatcherChangeTypes.Changed)
                     || e.ChangeType == WatcherChangeTypes.Created) extensionIsSupported |= System.IO.Path.GetExtension(e.FullPath) == ".!qb";

            // Directories rarely have a supported extension, so they are reconsidered here. A
            // created directory passes only if it still exists and is older than two seconds, and
            // every other directory change passes.
            if (!extensionIsSupported)
            {
                if (isDirectory)
                {
                    if (e.ChangeType == WatcherChangeTypes.Created)
                    {
                        if (Directory.Exists(e.FullPath))
                        {
                            var creationTime = File.GetCreationTimeUtc(e.FullPath);
                            // A directory created more than 2 seconds ago is taken as one to process
                            if (creationTime < DateTime.UtcNow.AddSeconds(-2))
                            {
                                extensionIsSupported = true;
                                logger.Debug("Detected new directory: {0}", e.FullPath);
                            }
                        }

                        if (!extensionIsSupported)
                        {
                            logger.Debug("Not a new directory");
                        }
                    }
                    else
                    {
                        // isDirectory is true on this path, so directory changes other than
                        // Created always pass.
                        extensionIsSupported = isDirectory;
                    }
                }
            }

            if (extensionIsSupported)
            {
                // Use only filename as the key since it should be unique enough
                var key = System.IO.Path.GetFileName(e.FullPath);

                // The check and the add happen under one lock, so only one worker is queued per
                // pending key. An event arriving after the worker has removed the entry starts a
                // new entry and a new worker.
                lock (this.lockDictionary)
                {
                    if (this.cachedEvents.ContainsKey(key))
                    {
                        var cachedEvent = this.cachedEvents[key];

                        // Combine this change with the previous one
                        CombineEvents(cachedEvent, e);
                    }
                    else
                    {
                        this.cachedEvents.Add(key, CreateLibraryFileChangedArgs(e, isDirectory));
                        // The key is passed as the work item state, and the worker uses it to look
                        // up and remove the entry.
                        ThreadPool.QueueUserWorkItem(ProcessQueuedEvents, key);
                    }
                }
            }
        }
        catch (Exception e1)
        {
            logger.Error(e1, "File system event cannot be recognized.");
        }
    }

    private void FileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
    {
        // The trace message is built only when tracing is on, because formatting it calls
        // PathIsDirectory.
        if (logger.IsTraceEnabled)
            logger.Trace(
                $"Action: {e.ChangeType} File name: {System.IO.Path.GetFileName(e.FullPath)} IsDir: {e.FullPath.PathIsDirectory()} OldFile: {e.OldFullPath}"
            );

        FileSystemWatcher_Changed_Or_Created_Or_Renamed_Or_Deleted(e);
    }

    private void FileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
    {
        if (logger.IsTraceEnabled)
            logger.Trace($"Action: {e.ChangeType} File name: {System.IO.Path.GetFileName(e.FullPath)} IsDir: {e.FullPath.PathIsDirectory()}");

        FileSystemWatcher_Changed_Or_Created_Or_Renamed_Or_Deleted(e);
    }

    private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
    {
        if (logger.IsTraceEnabled)
            logger.Trace($"Action: {e.ChangeType} File name: {System.IO.Path.GetFileName(e.FullPath)} IsDir: {e.FullPath.PathIsDirectory()}");

        FileSystemWatcher_Changed_Or_Created_Or_Renamed_Or_Deleted(e);
    }

    private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
    {
        if (logger.IsTraceEnabled)
            logger.Trace($"Action: {e.ChangeType} File name: {System.IO.Path.GetFileName(e.FullPath)} IsDir: {e.FullPath.PathIsDirectory()}");

        FileSystemWatcher_Changed_Or_Created_Or_Renamed_Or_Deleted(e);
    }

    /// <summary>
    /// Combine new file system event with existing one to provide more accurate behavior.
    /// A removal followed by a creation of the same file name is reported as a move.
    /// </summary>
    /// <param name="existingEvent">The existing file system event</param>
    /// <param name="newEvent">The new file system event</param>
    private void CombineEvents(LibraryFileChangedEventArgs existingEvent, FileSystemEventArgs newEvent)
    {
        switch (newEvent.ChangeType)
        {
            // A later delete overrides whatever was pending, so Created then Deleted within the
            // window is raised as Removed.
            case WatcherChangeTypes.Deleted:
                existingEvent.ChangeType = FileSystemChangeType.Removed;
                break;
            // Changes and renames leave the pending entry untouched, keeping its earlier type and
            // paths.
            case WatcherChangeTypes.Changed:
            case WatcherChangeTypes.Renamed:
                break;
            case WatcherChangeTypes.Created:
                // A delete followed by a create of the same name becomes a move. Deleting a\x.jpg
                // and then creating b\x.jpg yields Moved with OriginalPath a\x.jpg and Path
                // b\x.jpg. A create after any other pending type is ignored.
                if (existingEvent.ChangeType == FileSystemChangeType.Removed)
                {
                    existingEvent.ChangeType = FileSystemChangeType.Moved;
                    existingEvent.OriginalPath = existingEvent.Path;
                    existingEvent.Path = newEvent.FullPath;
                }

                break;
        }
    }

    private void ProcessQueuedEvents(object fileNameKeyObject)
    {
        try
        {
            // Debounce window: events for this key that arrive in the meantime are merged into the
            // cached entry by CombineEvents.
            Thread.Sleep(500);

            LibraryFileChangedEventArgs libraryFileArgsData = null;
            // The entry is taken and removed under the lock, so a later event for the same name
            // gets a fresh entry and worker.
            lock (this.lockDictionary)
            {
                var fileNameKey = fileNameKeyObject.ToString();
                libraryFileArgsData = this.cachedEvents[fileNameKey];
                if (libraryFileArgsData != null) this.cachedEvents.Remove(fileNameKey);
            }

            // Raised outside the lock on the worker thread, so slow handlers do not hold up
            // watcher callbacks that need the lock.
            if (libraryFileArgsData != null) this.FileChanged?.Invoke(this, libraryFileArgsData);
        }
        catch (Exception e)
        {
            // A failure here is logged, and the event for this key is not raised.
            logger.Error(e, "Cannot process raised queue notification gathering cache freshly built.");
        }
    }

    private LibraryFileChangedEventArgs CreateLibraryFileChangedArgs(FileSystemEventArgs e, bool isDirectory)
    {
        LibraryFileChangedEventArgs libraryFileArgsData;

        // Renames keep the old path as OriginalPath.
        if (e.ChangeType == WatcherChangeTypes.Renamed)
        {
            var renamedArgs = (RenamedEventArgs)e;
            libraryFileArgsData = new LibraryFileChangedEventArgs(LibraryId, FileSystemChangeType.Renamed, renamedArgs.FullPath, isDirectory,
                renamedArgs.OldFullPath);
        }
        else
        {
            // Non-rename types map Changed to Modified and Deleted to Removed. Created, and any
            // type not listed, stays Created.
            var processFileSystemOperationType = FileSystemChangeType.Created;
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    processFileSystemOperationType = FileSystemChangeType.Modified;
                    break;
                case WatcherChangeTypes.Deleted:
                    processFileSystemOperationType = FileSystemChangeType.Removed;
                    break;
                case WatcherChangeTypes.Renamed:
                    processFileSystemOperationType = FileSystemChangeType.Renamed;
                    break;
            }

            libraryFileArgsData = new LibraryFileChangedEventArgs(LibraryId, processFileSystemOperationType, e.FullPath, isDirectory);
        }

        return libraryFileArgsData;
    }
}
