using System;
using Nordetia.Core.Resources;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Imaging;
using System.Collections.Generic;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;   
using Nordetia.Repository.Models; 
using Nordetia.Repository.Enums;
using LinqKit;
using Zejji.Entity;



namespace Nordetia.Core.Services.Jobs
{
    public class OnFolderScanCompletedEventArgs : EventArgs
    {
        public long LibraryId { get; set; }
        public int FolderId { get; private set; }
        public int ProcessedImageFileCount { get; private set; }

        public OnFolderScanCompletedEventArgs(long libraryId, int folderId, int processedImageFileCount)
        {
            LibraryId = libraryId;
            FolderId = folderId;
            ProcessedImageFileCount = processedImageFileCount;
        }
    }

	/// <summary>
	/// These are public mutable fields, updated in place while a scan runs.
	/// </summary>
	public class FolderScanJobProgressCounters
	{
        public int TaskId;
		public int TotalApplicableFiles = 0;
		public int ProcessedImageCount = 0;
	}

    /// <summary>
    /// Tracks the progress of a folder scan: its counters, the library-folder
    /// subtrees already enumerated (keyed by LibraryFolder.Id) and the images
    /// processed during the scan.
    /// </summary>
    public class FolderScanJobProgress
    {
        public FolderScanJobProgressCounters ProgressCounters { get; private set; }
        /// <summary>
        /// Each folder subtree is enumerated at most once per scan. Re-adding an existing Id has no
        /// effect.
        /// </summary>
        public HashSet<int> CompletedLibraryFolderIds { get; private set; }

        /// <summary>
        /// Every NordetiaImage Id that yielded a successful queued operation
        /// during this scan.
        /// </summary>
        public HashSet<long> ProcessedNordetiaImageIds { get; private set; }

        public FolderScanJobProgress()
        {
            ProgressCounters = new FolderScanJobProgressCounters();
            CompletedLibraryFolderIds = new HashSet<int>();
            ProcessedNordetiaImageIds = new HashSet<long>();
        }
    }
}
