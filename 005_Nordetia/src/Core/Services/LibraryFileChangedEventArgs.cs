/*
 * Describes one file system change in a library: the library, the kind of change, whether the path
 * is a directory, and the path before a rename or move.
 */
using System;

namespace Nordetia.Core.Services
{
    public class LibraryFileChangedEventArgs : EventArgs
    {
        public long LibraryId { get; set; }

        /// <summary>
        /// Settable so that a pending change can be rewritten before it is raised, for instance
        /// from Removed to Moved.
        /// </summary>
        public FileSystemChangeType ChangeType { get; set; }

        public bool IsDirectory { get; set; }

        public string Path { get; set; }

        public string OriginalPath { get; set; }

        /// <summary>
        /// Leaves OriginalPath null, for changes that have no previous path.
        /// </summary>
        public LibraryFileChangedEventArgs(long libraryId,
            FileSystemChangeType fileChangeType,
            string path,
            bool isDirectory)
            : this(libraryId, fileChangeType, path, isDirectory, null) { }

        public LibraryFileChangedEventArgs(long libraryId,
            FileSystemChangeType fileChangeType,
            string path,
            bool isDirectory,
            string originalPath)
        {
            LibraryId = libraryId;
            ChangeType = fileChangeType;
            Path = path;
            OriginalPath = originalPath;
            IsDirectory = isDirectory;
        }
    }
}
