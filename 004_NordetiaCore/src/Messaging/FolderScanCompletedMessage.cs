using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Published when a folder scan finishes, by either a user-started scan or the background file
    /// watcher.
    /// </summary>
    public class FolderScanCompletedMessage : MvxMessage
    {
        public long LibraryId { get; }
        public string Path { get; }

        /// <summary>
        /// Indicates  that there were issues inside the folder, or there was a problem scanning the folder itself.
        /// </summary>
        public bool HasIssues { get; }

        /// <summary>
        /// Number of images found during this scan whose metadata still has to be written back.
        /// </summary>
        public int NewDirtyMetadataImagesCount { get; }

        /// <summary>
        /// Manual user-initiated scan (StartScanCommand / ScanInitiatedActivator), not background file watcher.
        /// </summary>
        public bool IsUserInitiated { get; }

        /// <summary>
        /// isUserInitiated defaults to false, so callers that omit it are treated as background
        /// scans.
        /// </summary>
        public FolderScanCompletedMessage( object sender, long libraryId, string path, bool hasIssues, int newDirtyMetadataImagesCount, bool isUserInitiated = false) : base(sender)
        {
            LibraryId = libraryId;
            Path = path;
            HasIssues = hasIssues;
            NewDirtyMetadataImagesCount = newDirtyMetadataImagesCount;
            IsUserInitiated = isUserInitiated;
        }

    }
}
