using System;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Aggregates byte progress across multiple uploads (per-file attachments, diagnostic archives)
    /// and converts it into a 0–100 percentage. The 100 ceiling stops a late trailing
    /// <c>Report</c> callback from pushing the bar past done.
    /// </summary>
    public sealed class UploadProgressTracker
    {
        /// <summary>
        /// Floor for an archive's planned size, 262144 bytes (256 KB), so a zero or tiny estimate
        /// still shows movement.
        /// </summary>
        public const long MinArchivePlanBytes = 262144L;

        private const double MaxPercent = 100.0;

        private readonly Action<double> onPercentChanged;
        private readonly long initialTotalBytes;

        private long totalBytes;
        private long completedBytes;
        private long activeItemBytes;
        private long activeItemSent;

        /// <param name="totalPlannedBytes">Estimated total bytes. Per-item actuals are reconciled
        /// in via <see cref="AdjustActiveItemTotal"/>.</param>
        /// <param name="onPercentChanged">Invoked synchronously after each update so the caller can
        /// push the value to the UI.</param>
        public UploadProgressTracker(long totalPlannedBytes, Action<double> onPercentChanged)
        {
            if (totalPlannedBytes < 0) throw new ArgumentOutOfRangeException(nameof(totalPlannedBytes));
            this.onPercentChanged = onPercentChanged;
            this.initialTotalBytes = totalPlannedBytes;
            totalBytes = totalPlannedBytes;
            Push();
        }

        public long TotalBytes => totalBytes;

        public long CompletedBytes => completedBytes;

        public double Percent { get; private set; }

        /// <summary>Identifies the next upload target with an estimated byte cost.</summary>
        public void BeginItem(long plannedBytes)
        {
            if (plannedBytes < 0) throw new ArgumentOutOfRangeException(nameof(plannedBytes));
            activeItemBytes = plannedBytes;
            activeItemSent = 0;
        }

        /// <summary>Substitutes the real per-item size once it is known (after archive write, etc.).</summary>
        public void AdjustActiveItemTotal(long actualBytes)
        {
            // Ignored when no item is active, for example after EndItem, so a late adjust cannot
            // shift the total.
            if (activeItemBytes <= 0 || actualBytes < 0) return;
            totalBytes += actualBytes - activeItemBytes;
            activeItemBytes = actualBytes;
            Push();
        }

        /// <summary>
        /// Updates cumulative byte count for the active item. Trailing callbacks are absorbed by
        /// clamping to <c>activeItemBytes</c>.
        /// </summary>
        public void Report(long bytesSent)
        {
            if (bytesSent < 0) bytesSent = 0;
            // Clamped to the active item's size so a trailing callback cannot count bytes past the
            // item. With no active item it clamps to zero.
            activeItemSent = Math.Min(bytesSent, activeItemBytes);
            Push();
        }

        /// <summary>Marks the active item finished.</summary>
        /// <param name="succeeded">When false, the cost is removed from the total so a failed item
        /// does not hold the bar short of 100%.</param>
        public void EndItem(bool succeeded)
        {
            // A failed item adds nothing to completed bytes and is removed from the total.
            // Example: total 300, first 100 fails, so the total becomes 200 and the other 200
            // alone reach 100%.
            if (succeeded)
                completedBytes += activeItemBytes;
            else
                totalBytes = Math.Max(0, totalBytes - activeItemBytes);

            activeItemBytes = 0;
            activeItemSent = 0;
            Push();
        }

        /// <summary>Forces the bar to 100%.</summary>
        public void ForceFull()
        {
            Percent = MaxPercent;
            onPercentChanged?.Invoke(Percent);
        }

        private void Push()
        {
            // Using the larger of total and completed keeps the ratio at or below 1 when completed
            // bytes overtake a shrunken total; a zero total reads 0% unless something completed.
            long denominator = Math.Max(totalBytes, completedBytes);
            if (denominator <= 0)
            {
                Percent = completedBytes > 0 ? MaxPercent : 0.0;
            }
            else
            {
                double current = MaxPercent * (completedBytes + activeItemSent) / denominator;
                Percent = Math.Min(MaxPercent, current);
            }
            onPercentChanged?.Invoke(Percent);
        }
    }
}
