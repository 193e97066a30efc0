/*
 * Holds the progress of a folder scan: its counters and the set of folder ids already completed.
 */
using System.Collections.Generic;

namespace Nordetia.Core.Services.Jobs
{
    public class FolderScanJobProgressCounters
    {
        public int TaskId;
        public int TotalApplicableFiles;
        public int ProcessedImageCount;
    }

    public class FolderScanJobProgress
    {
        public FolderScanJobProgressCounters ProgressCounters { get; private set; }
        /// <summary>
        /// A HashSet, so marking the same folder id twice keeps one entry.
        /// </summary>
        public HashSet<int> CompletedLibraryFolderIds { get; private set; }

        public FolderScanJobProgress()
        {
            ProgressCounters = new FolderScanJobProgressCounters();
            CompletedLibraryFolderIds = new HashSet<int>();
        }
    }
}
