/*
 * Carries the library, the folder and its processed image count when a folder scan completes.
 */
using System;

namespace Nordetia.Core.Services.Jobs
{
    public class OnFolderScanCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the other properties, LibraryId can still be changed after construction.
        /// </summary>
        public long LibraryId { get; set; }
        public int FolderId { get; private set; }
        public int ProcessedImageFileCount { get; private set; }

        public OnFolderScanCompletedEventArgs(
            long libraryId,
            int folderId,
            int processedImageFileCount)
        {
            LibraryId = libraryId;
            FolderId = folderId;

            ProcessedImageFileCount = processedImageFileCount;
        }
    }
}
