namespace Nordetia.ViewModels
{
    /// <summary>
    /// Holds the selected cluster and the state of a pending operation on it. Clear and
    /// ClearItemAssigned each reset only part of the fields, so pick the one matching what has to
    /// be forgotten.
    /// </summary>
    public class SelectedClusterInfo
    {
        // selected cluster index
        public int? Index;

        // the tracked item id associated with the cluster
        public long? TrackedItemId;
        public bool IsItemAssigned = false;
        public bool IsItemOperationRemove = false;
        public bool IsItemOperationReset = false;

        // the next cluster index from the same folder, if any
        public int? NextIndex;

        // the previous cluster index from the same folder, if any
        public int? PreviousIndex;

        public long? NextCluster;
        public long? PrevCluster;

        /// <summary>
        /// Clear the selection
        /// </summary>
        public void Clear()
        {
            // NextIndex, PreviousIndex and the operation flags survive this call; use
            // ClearItemAssigned to reset them.
            Index = null;
            TrackedItemId = null;
            IsItemAssigned = false;
            NextCluster = null;
            PrevCluster = null;
        }

        /// <summary>
        /// Clear the operation data
        /// </summary>
        public void ClearItemAssigned()
        {
            // Index, TrackedItemId and the neighbouring cluster ids are kept, so the selection
            // itself stays.
            PreviousIndex = null;
            NextIndex = null;
            IsItemAssigned = false;
            IsItemOperationRemove = false;
            IsItemOperationReset = false;
        }

        /// <summary>
        /// Change the selected item
        /// </summary>
        public void Update(int index, long trackedItemId, long? nextCluster = null, long? prevCluster = null)
        {
            // The operation flags and neighbour indexes are left as they were.
            Index = index;
            TrackedItemId = trackedItemId;
            NextCluster = nextCluster;
            PrevCluster = prevCluster;
        }
    }
}
