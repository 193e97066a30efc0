/*
 * A library is a root path that holds its image files and its top-level folders, plus flags for
 * live folder monitoring and scheduled scans that a new instance switches on. HasRules asks each
 * root folder, and each folder checks its own sub-folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Repository.Models
{
    public class Library : IFolderContainer
    {
        public long Id { get; set; }
        public string Path { get; set; }
        public DateTime CreatedOn { get; set; }

        public bool LiveFolderMonitoring { get; set; }
        public bool EnableScheduledLibraryScan { get; set; }

        public ICollection<ImageFile> ImageFiles { get; set; }
        public ICollection<LibraryFolder> Folders { get; set; }

        /// <summary>
        /// False when the library has no folders; an Any call on a null Folders collection throws.
        /// </summary>
        public bool HasRules => Folders.Any(f => f.HasRules);

        public Library()
        {
            LiveFolderMonitoring = true;
            EnableScheduledLibraryScan = true;

            ImageFiles = new List<ImageFile>();
            Folders = new List<LibraryFolder>();
            ImageFiles = new HashSet<ImageFile>();
        }

        public void AddFolder(LibraryFolder folder)
        {
            // This only adds to the collection; it does not set the folder's Library or LibraryId.
            Folders.Add(folder);
        }
    }
}
