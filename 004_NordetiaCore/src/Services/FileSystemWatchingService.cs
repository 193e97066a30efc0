/*
 * Watches a library folder tree with a FileSystemWatcher and turns its raw notifications into
 * LibraryFileChangedEventArgs raised through LibraryFileChanged. Every Created, Changed, Deleted
 * and Renamed notification goes through OnNewEvent. OnNewEvent filters by extension, license type,
 * the locked-files list and directory age, then stores what passes in a dictionary keyed by file
 * name and queues a pool thread. That thread waits 500 ms, removes the entry and raises it, so
 * notifications for the same name in between are merged into it by ReconcileFileWatcherEvent. The
 * shared locker guards both the dictionary and the replacement of the watcher after a buffer
 * overflow; other watcher errors are passed on through MonitorError.
 */
using NLog;
using System;
using System.Linq; 
using System.Collections.Generic;
using System.IO;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Imaging;

namespace Nordetia.Core.Services
{
	/// <summary>
	/// Payload of LibraryFileChanged; the setters stay public because ReconcileFileWatcherEvent
	/// rewrites ChangeType, Path and OriginalPath of a queued instance before it is raised.
	/// </summary>
	public class LibraryFileChangedEventArgs : EventArgs
	{
        public long LibraryId{ get; set; }
        public FileSystemChangeType ChangeType { get; set; }
		public bool IsDirectory { get; set; }
		public string Path { get; set; }
		/// <summary>
		/// Set only for Renamed and Moved events, where it holds the path before the change; null
		/// otherwise.
		/// </summary>
		public string OriginalPath { get; set; }

		/// <summary>
		/// Used by BuildLibraryChangedEventArgs for every non-rename event, leaving OriginalPath
		/// null.
		/// </summary>
		public LibraryFileChangedEventArgs(
            long libraryId,
            FileSystemChangeType fileChangeType,
            string path,
            bool isDirectory
		) : this(
            libraryId,
            fileChangeType,
            path,
            isDirectory,
            null
		) { }

        public LibraryFileChangedEventArgs(
            long libraryId,
            FileSystemChangeType fileChangeType,
            string path,
            bool isDirectory,
            string originalPath
		)
		{
            this.LibraryId = libraryId;
			this.ChangeType = fileChangeType;
			this.Path = path;
			this.OriginalPath = originalPath;
			this.IsDirectory = isDirectory;
		}
	}

	/// <summary>
	/// Monitors a folder for file changes.  When files change, an event is raised.
	/// </summary>
	/// <remarks>
	/// Relevant discussion => http://stackoverflow.com/questions/6743609/file-watching-using-c-sharp-and-the-filesystemwatcher
	/// </remarks>
	internal class LibraryMonitor : IDisposable
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Deletions with these extensions are not forwarded, even though creates and changes of
		/// .xmp files are (see OnNewEvent).
		/// </summary>
		private static readonly string[] IGNORE_DELETE_FILE_EXTENSIONS = new string[] { ".nordetia-jpeg", ".xmp" };

		#region PrivateClass - FileSystemWatcherEvent

		private class FileSystemWatcherEvent
		{
			public string Path { get; set; }
			public WatcherChangeTypes ChangeType { get; set; }
		}

		#endregion
		#region Event - LibraryFileChanged
		public event EventHandler<LibraryFileChangedEventArgs> LibraryFileChanged;
		#endregion
		#region Event - MonitorError

		/// <summary>
		/// Raised when the FileSystemWatcher encounters fatal errors (access-denied or similar)
		/// and the monitor should be torn down and re-armed externally.
		/// </summary>
		public event EventHandler MonitorError;

		#endregion

		#region Property - LibraryId
		public long LibraryId { get; private set; }
		#endregion
		#region Property - Path-
		/// <summary>
		/// Root folder watched, subdirectories included; it must exist when the monitor is built or
		/// the watcher is recreated, because the FileSystemWatcher constructor rejects a missing
		/// directory.
		/// </summary>
		public string Path { get; private set; }
		#endregion

		// Declarations
		private IDirectoryEnumeratorService directoryEnumerator;
		private FileSystemWatcher fsw;
		/// <summary>
		/// Pending events keyed by bare file name, not full path; an entry lives from the first
		/// notification for that name until FlushEventQueue removes it about 500 ms later.
		/// </summary>
		private Dictionary<string, LibraryFileChangedEventArgs> eventDictionary;
		/// <summary>
		/// Guards eventDictionary and the fsw field, and is held while LibraryFileChanged handlers
		/// run.
		/// </summary>
		private object locker = new object();
		private ILockedFilesList lockedFilesList;

		// The default InternalBufferSize is 8 KB (8192 bytes), which overflows quickly
		// on bulk file operations. Increase to 64 KB (must be a multiple of 4 KB).
		private const int WatcherBufferSizeBytes = 65536;

		/// <summary>
		/// Resolved from the IoC container by the field initializer, before the constructor body
		/// runs; IsDesiredFileType reads it on every notification.
		/// </summary>
		private Nordetia.Core.Services.Licensing.ILicenseManagerService licenseManagerService = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Licensing.ILicenseManagerService>();
		#region Constructor

		/// <summary>
		/// Watching starts before the constructor returns, so an event flushed before anyone
		/// subscribes to LibraryFileChanged is removed and lost.
		/// </summary>
		public LibraryMonitor(IDirectoryEnumeratorService directoryEnumerator, long libraryId, string path)
		{
			this.directoryEnumerator = directoryEnumerator;
            this.LibraryId = libraryId;
            this.Path = path;

            this.eventDictionary = new Dictionary<string, LibraryFileChangedEventArgs>();
            this.lockedFilesList = MvvmCross.Mvx.IoCProvider.Resolve<ILockedFilesList>();

            // The watcher is created disabled and switched on only after every field its handlers
            // touch, including eventDictionary and lockedFilesList, has been set.
            this.fsw = CreateWatcher();
            this.fsw.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Builds a watcher with the enlarged buffer and all five handlers attached but leaves it
        /// disabled; both callers enable it themselves.
        /// </summary>
        private FileSystemWatcher CreateWatcher()
        {
            var watcher = new FileSystemWatcher(this.Path);
            watcher.IncludeSubdirectories = true;
            watcher.InternalBufferSize = WatcherBufferSizeBytes;
            // Changed fires only for the included attributes, so a rewrite that keeps the file
            // size unchanged raises no Changed notification.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;

            watcher.Changed += fileWatcher_Changed;
            watcher.Created += fileWatcher_Created;
            watcher.Deleted += fileWatcher_Deleted;
            watcher.Renamed += fileWatcher_Renamed;
            watcher.Error += fileWatcher_Error;

            return watcher;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Takes the lock so disposal cannot interleave with RecreateWatcherAfterOverflow swapping
        /// the watcher.
        /// </summary>
        public void Dispose()
        {
            lock (this.locker)
            {
                DisposeWatcher();
            }
        }

        /// <summary>
        /// Callers must hold locker. Notifications are switched off before the handlers are
        /// unhooked, and fsw is nulled so a second call, or a call after a failed recreation, does
        /// nothing.
        /// </summary>
        private void DisposeWatcher()
        {
            if (fsw != null)
            {
                fsw.EnableRaisingEvents = false;
                fsw.Changed -= fileWatcher_Changed;
                fsw.Created -= fileWatcher_Created;
                fsw.Deleted -= fileWatcher_Deleted;
                fsw.Renamed -= fileWatcher_Renamed;
                fsw.Error -= fileWatcher_Error;
                fsw.Dispose();
                fsw = null;
            }
        }

        #endregion

        #region Function - fileWatcher_Error

        /// <summary>
        /// Runs on a watcher thread. An overflow only means queued notifications were lost, so the
        /// watcher is rebuilt in place; any other exception goes out through MonitorError with the
        /// watcher left as it is, for the subscriber to tear down.
        /// </summary>
        private void fileWatcher_Error(object sender, ErrorEventArgs e)
        {
            var ex = e.GetException();

            if (ex is InternalBufferOverflowException)
            {
                logger.Warn(ex, "FileSystemWatcher buffer overflow for library {0} at '{1}'. Recreating watcher; some file events may have been missed.", this.LibraryId, this.Path);
                RecreateWatcherAfterOverflow();
                return;
            }

            logger.Error(ex, "FileSystemWatcher reported an error for library {0} at '{1}'. The monitor will be torn down and re-armed once the folder is available again.", this.LibraryId, this.Path);
            MonitorError?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Swaps the watcher under the lock and enables the new one after releasing it. If
        /// CreateWatcher throws, fsw stays null because the old watcher was already disposed; if
        /// enabling throws, fsw holds a disabled watcher. In both cases MonitorError is raised so
        /// the owner can rebuild the monitor.
        /// </summary>
        private void RecreateWatcherAfterOverflow()
        {
            FileSystemWatcher newFsw;

            lock (this.locker)
            {
                try
                {
                    DisposeWatcher();
                    newFsw = CreateWatcher();
                    fsw = newFsw;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to recreate FileSystemWatcher for library {0} at '{1}' after buffer overflow", this.LibraryId, this.Path);
                    MonitorError?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }

            try
            {
                newFsw.EnableRaisingEvents = true;
                logger.Info("Recreated FileSystemWatcher for library {0} at '{1}' after buffer overflow", this.LibraryId, this.Path);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to enable FileSystemWatcher for library {0} at '{1}' after buffer overflow", this.LibraryId, this.Path);
                MonitorError?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion
        #region Function - fileWatcher_Renamed
        private void fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (logger.IsTraceEnabled)
                logger.Trace($"Rename Detected. Type=>{e.ChangeType}; File=>'{System.IO.Path.GetFileName(e.FullPath)}'; IsDirectory=>{e.FullPath.PathIsDirectory()}; OldPath=>{e.OldFullPath}");

            this.OnNewEvent(e);
        }
        #endregion
        #region Function - fileWatcher_Deleted
        private void fileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (logger.IsTraceEnabled)
                logger.Trace($"DELETE Detected. Type=>{e.ChangeType}; File=>'{System.IO.Path.GetFileName(e.FullPath)}'; IsDirectory=>{e.FullPath.PathIsDirectory()}");

            this.OnNewEvent(e);
        }
        #endregion
        #region Function - fileWatcher_Created
        void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (logger.IsTraceEnabled)
                logger.Trace($"CREATE Detected. Type=>{e.ChangeType}; File=>'{System.IO.Path.GetFileName(e.FullPath)}'; IsDirectory=>{e.FullPath.PathIsDirectory()}");

            this.OnNewEvent(e);
        }

        /// <summary>
        /// Lite and Free licenses use the extension list without RAW formats; every other license
        /// type uses the full list. The extension is lower-cased first, so the match ignores case.
        /// </summary>
        bool IsDesiredFileType(string path)
        {
            if (licenseManagerService.GetLicenseType() == Nordetia.Core.Services.Licensing.LicenseType.Lite
                || licenseManagerService.GetLicenseType() == Nordetia.Core.Services.Licensing.LicenseType.Free)
            {
                return ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW
                    .Contains(System.IO.Path.GetExtension(path).ToLower());
            }

            return ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS
                .Contains(System.IO.Path.GetExtension(path).ToLower());
        }

        /// <summary>
        /// Runs concurrently on watcher threads. It decides whether a notification is forwarded,
        /// then either starts a new pending entry with its own 500 ms flush or merges into the
        /// pending entry with the same file name. Exceptions are logged and the notification
        /// dropped.
        /// </summary>
        private void OnNewEvent(FileSystemEventArgs args)
        {
            try
            {
                // Excluded extensions are dropped before any other check.
                string extension = System.IO.Path.GetExtension(args.FullPath);
                if (!string.IsNullOrEmpty(extension) &&
                    ImageUtils.EXCLUDED_EXT.Contains(extension.ToLowerInvariant()))
                {
                    return;
                }

                bool isDirectory = args.FullPath.PathIsDirectory();
                bool isDesiredFileType = this.IsDesiredFileType(args.FullPath);

                if (!isDirectory)
                {
                    // Files locked by another NORDETIA process are skipped, so this application's
                    // own writes do not feed back in as changes.
                    if (lockedFilesList.IsLocked(args.FullPath))
                    {
                        logger.Info("Skipping file {0} as it was locked by another NORDETIA process", args.FullPath);
                        return;
                    }
                }

                
                // Each branch recomputes isDesiredFileType for one change kind: a rename counts
                // when either the new or the old name has a wanted extension, so renaming a photo
                // to an unwanted extension is still reported.
                if (args is RenamedEventArgs)
                {
                    RenamedEventArgs re = (RenamedEventArgs)args;
                    isDesiredFileType = isDesiredFileType || IsDesiredFileType(re.OldFullPath);
                }
                else if (args.ChangeType == WatcherChangeTypes.Deleted)
                {
                    // Deletes ignore the license list: any deleted path, including a directory or
                    // a name without an extension, is forwarded unless its extension is in
                    // IGNORE_DELETE_FILE_EXTENSIONS or EXCLUDED_EXT.
                    var ext = System.IO.Path.GetExtension(args.FullPath).ToLower();
                    isDesiredFileType = !IGNORE_DELETE_FILE_EXTENSIONS.Contains(ext) && !ImageUtils.EXCLUDED_EXT.Contains(ext);
                }
                else if ((!isDirectory && args.ChangeType == WatcherChangeTypes.Changed) || args.ChangeType == WatcherChangeTypes.Created)
                {
                    // Sidecar .xmp files count for file changes and creates, but this comparison
                    // is case-sensitive, unlike IsDesiredFileType.
                    isDesiredFileType = isDesiredFileType || (System.IO.Path.GetExtension(args.FullPath) == ".xmp");
                }

                if (!isDesiredFileType)
                {
                    // A directory that fails the extension test is still forwarded, except on
                    // Created: then it is kept only if its creation time is more than 2 seconds
                    // old, which per the log marks an existing folder needing a full scan. For
                    // example, a folder created 5 s before the event passes, while one created 1 s
                    // before is dropped.
                    if (isDirectory)
                    {
                        if (args.ChangeType == WatcherChangeTypes.Created)
                        {
                            // Check to see if this directory was just created
                            if (Directory.Exists(args.FullPath))
                            {
                                DateTime createdOn = File.GetCreationTimeUtc(args.FullPath);
                                if (createdOn < DateTime.UtcNow.AddSeconds(-2))
                                {
                                    isDesiredFileType = true;
                                    logger.Debug("The folder '{0}' is not a new folder. A full scan should be queued.", args.FullPath);
                                }
                            }

                            if (!isDesiredFileType)
                                logger.Debug("The folder creation event will be ignored");
                        }
                        else
                            isDesiredFileType = isDirectory;
                    }
                }

                if (isDesiredFileType)
                {
                    // Keying by name alone lets a Deleted in one folder and a Created of the same
                    // name in another, within 500 ms, meet in one entry and become a Moved event.
                    string id = System.IO.Path.GetFileName(args.FullPath);

                    lock (this.locker)
                    {
                        // Only the first notification for a name queues a flush; later ones change
                        // that entry, so one event is raised per name per window.
                        if (eventDictionary.ContainsKey(id))
                        {
                            LibraryFileChangedEventArgs existingEvent = eventDictionary[id];
                            this.ReconcileFileWatcherEvent(existingEvent, args);
                        }
                        else
                        {
                            eventDictionary.Add(id, this.BuildLibraryChangedEventArgs(args, isDirectory));

                            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.FlushEventQueue), id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected Error in OnNewEvent()");
            }
        }

        /// <summary>
        /// Merges a later notification into a pending entry. Deleted always turns it into Removed;
        /// Created after Removed turns it into Moved from the earlier path to the new one; Changed,
        /// Renamed, and Created on an entry that is not Removed leave it unchanged. Example:
        /// Deleted A\x.jpg then Created B\x.jpg yields Moved with OriginalPath A\x.jpg and Path
        /// B\x.jpg.
        /// </summary>
        private void ReconcileFileWatcherEvent(LibraryFileChangedEventArgs existingEvent, FileSystemEventArgs newEvent)
        {
            switch (newEvent.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                    existingEvent.ChangeType = FileSystemChangeType.Removed;
                    break;
                case WatcherChangeTypes.Created:
                    if (existingEvent.ChangeType == FileSystemChangeType.Removed)
                    {
                        // This is a move operation;
                        existingEvent.ChangeType = FileSystemChangeType.Moved;
                        existingEvent.OriginalPath = existingEvent.Path;
                        existingEvent.Path = newEvent.FullPath;
                    }
                    break;
            }
        }
        #endregion
        #region Function - fileWatcher_Changed
        void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (logger.IsTraceEnabled)
                logger.Trace($"CHANGE Detected. Type=>{e.ChangeType}; File=>'{System.IO.Path.GetFileName(e.FullPath)}'; IsDirectory=>{e.FullPath.PathIsDirectory()}");

            this.OnNewEvent(e);
        }
        #endregion
        #region Function - FlushEventQueue
        /// <summary>
        /// Runs on a pool thread with the file name as state; the 500 ms sleep is the window in
        /// which further notifications merge into the entry. The entry is removed and
        /// LibraryFileChanged raised inside the lock, so subscribers run while locker is held and
        /// OnNewEvent calls on other threads wait until they return.
        /// </summary>
        private void FlushEventQueue(object state)
        {
            try
            {
                System.Threading.Thread.Sleep(500);

                LibraryFileChangedEventArgs args = null;
                lock (this.locker)
                {
                    string id = state.ToString();

                    args = eventDictionary[id];
                    if (args != null)
                    {
                        eventDictionary.Remove(id);
                    }

                    if (args != null)
                        LibraryFileChanged?.Invoke(this, args);
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Error flushing event queue!!");
            }
        }
        #endregion
        #region Function - BuildLibraryChangedEventArgs
        /// <summary>
        /// Builds the first pending entry for a name: Renamed carries the old path, Changed becomes
        /// Modified, Deleted becomes Removed, and anything else, which here is Created, becomes
        /// Created.
        /// </summary>
        private LibraryFileChangedEventArgs BuildLibraryChangedEventArgs(FileSystemEventArgs args, bool isDirectory)
        {
            
            if (args.ChangeType == WatcherChangeTypes.Renamed)
            {
                RenamedEventArgs re = (RenamedEventArgs)args;
                return new LibraryFileChangedEventArgs(this.LibraryId, FileSystemChangeType.Renamed, re.FullPath, isDirectory, re.OldFullPath);
            }
          
            FileSystemChangeType changeType = FileSystemChangeType.Created;
            switch (args.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    changeType = FileSystemChangeType.Modified;
                    break;
                case WatcherChangeTypes.Deleted:
                    changeType = FileSystemChangeType.Removed;
                    break;
                case WatcherChangeTypes.Renamed:
                    changeType = FileSystemChangeType.Renamed;
                    break;
            }

            return new LibraryFileChangedEventArgs(this.LibraryId, changeType, args.FullPath, isDirectory);
        }
        #endregion
    }
}
