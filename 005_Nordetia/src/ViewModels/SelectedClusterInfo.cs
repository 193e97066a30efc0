/*
 * Tracks the selected cluster position, its tracked item and the neighbouring clusters, plus
 * pending item-operation flags, with separate resets for selection and assignment state.
 */
namespace Nordetia.ViewModels
{
    public class SelectedClusterInfo
    {
        public int? Index;
        public long? TrackedItemId;
        public bool IsItemAssigned;
        public bool IsItemOperationRemove;
        public bool IsItemOperationReset;

        public int? NextIndex;
        public int? PreviousIndex;
        public long? NextCluster;
        public long? PrevCluster;

        public SelectedClusterInfo()
        {
            IsItemAssigned = false;
            IsItemOperationRemove = false;
            IsItemOperationReset = false;
        }

        /// <summary>
        /// Resets the selection and neighbour clusters but leaves the operation flags, NextIndex
        /// and PreviousIndex unchanged, which ClearItemAssigned resets instead.
        /// </summary>
        public void Clear()
        {
            Index = null;
            TrackedItemId = null;
            IsItemAssigned = false;

            NextCluster = null;
            PrevCluster = null;
        }

        public void ClearItemAssigned()
        {
            PreviousIndex = null;
            NextIndex = null;

            IsItemAssigned = false;
            IsItemOperationRemove = false;
            IsItemOperationReset = false;
        }

        /// <summary>
        /// Overwrites only the selection and the neighbours; the assignment flags, NextIndex and
        /// PreviousIndex keep their values.
        /// </summary>
        public void Update(int index, long trackedItemId, long? nextCluster, long? prevCluster)
        {
            Index = index;
            TrackedItemId = trackedItemId;

            NextCluster = nextCluster;
            PrevCluster = prevCluster;
        }
    }
}
