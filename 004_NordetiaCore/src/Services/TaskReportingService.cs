/*
 * Models task progress reports. TaskReportProgress is an immutable snapshot: Advance returns a new
 * instance and never changes the one it is called on. Advance derives seconds per item from the
 * time since the previous snapshot. It keeps up to 250 per-item samples and gives a time estimate
 * once 50 samples exist. TaskReportEventArgs pairs a message and category with an optional
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Resources;

namespace Nordetia.Core.Services
{
    public class TaskReportProgress
    {
        private const int MinimumSamples = 50;
        private const int MaximumSamples = 250;
        private const double MaxSecondsPerImage = 30d;

        /// <summary>
        /// Holds one entry per counted item rather than one per report, so the average is weighted
        /// by how many items each report covered.
        /// </summary>
        private readonly Queue<double> samples = new Queue<double>();  // running avg of secs/image processed per reporting batch

        public DateTime Started { get; private set; } = DateTime.Now;
        public int Min { get; private set; }
        public int Max { get; private set; }
        public int Current { get; private set; }
        public int? EstimatedTimeRemainingSeconds { get; private set; }
        public double? MovingAverage { get; private set; }

        /// <summary>
        /// Divides Current by the span Max minus Min and rounds. For example, Min 0, Max 200 and
        /// Current 50 give 25. An empty span gives 0.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                if (Max - Min == 0)
                    return 0;
                return (int) (Math.Round(((double) Current/(double) (Max - Min))*100.0));
            }
        }


        internal TaskReportProgress(int min, int max, int current) : this(min, max, current, DateTime.Now) { }

        internal TaskReportProgress(int min, int max, int current, DateTime started)
        {
            this.Min = min;
            this.Max = max;
            this.Current = current;
            this.Started = started;
        }

        /// <summary>
        /// Keeps this snapshot's Min and changes only Max and Current.
        /// </summary>
        internal TaskReportProgress Advance(int max, int current, DateTime now)
        {
            return Advance(this.Min, max, current, now);
        }

        /// <summary>
        /// Started of the returned snapshot is now, so the next call measures time from this
        /// report. A report with no forward progress adds no sample but still moves the clock.
        /// </summary>
        internal TaskReportProgress Advance(int min, int max, int current, DateTime now)
        {
            // Work on a copy of the sample data so we don't change the queue the calling instance is exposing to subscribers
            Queue<double> samplesCopy = new Queue<double>(this.samples);
            double elapsed = (now - this.Started).TotalSeconds;
            int delta = current - this.Current;

            // New sample
            if (delta > 0 && elapsed >= 0.0)
            {
                // For example, 20 seconds since the last report with Current rising from 10 to 14
                // gives 5 seconds per item, added as 4 samples. A rate above 30 seconds per item
                // is dropped.
                double perImage = elapsed/delta;

                // Sanity check the sample, since we won't store it
                if (perImage <= MaxSecondsPerImage)
                    AddSamples(samplesCopy, perImage, delta);
            }

            double? movingAverage = samplesCopy.Count <= 0 ? (double?) null : samplesCopy.Average();

            int? estimatedTimeRemainingSeconds = null;
            int itemsRemaining = max - current;
            // The estimate needs at least 50 samples and items left. For example, a 5-second
            // average with 86 items remaining gives 430 seconds.
            if (samplesCopy.Count >= MinimumSamples && movingAverage != null && itemsRemaining > 0)
            {
                estimatedTimeRemainingSeconds = (int) (Math.Round(movingAverage.Value*(itemsRemaining)));
            }


            return new TaskReportProgress(min, max, current, now, samplesCopy, movingAverage, estimatedTimeRemainingSeconds);
        }

        /// <summary>
        /// A batch of 250 or more items replaces the whole queue with 250 copies of its rate.
        /// Smaller batches are appended, dropping the oldest entries beyond 250.
        /// </summary>
        private static void AddSamples(Queue<double> samples, double perImage, int count)
        {
            // Short-circuit if it is more samples than we need anyway
            if (count >= MaximumSamples)
            {
                samples.Clear();
                for (int i = 0; i < MaximumSamples; i++)
                    samples.Enqueue(perImage);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                samples.Enqueue(perImage);

                // No point keeping samples we will throw away once there are too many
                if (samples.Count > MaximumSamples)
                    samples.Dequeue();
            }
        }


        /// <summary>
        /// Returns the same progress values and a copy of the samples with a new start time, so the
        /// next Advance measures elapsed time from started.
        /// </summary>
        internal TaskReportProgress WithSampleClock(DateTime started)
        {
            return new TaskReportProgress(Min, Max, Current, started, new Queue<double>(samples), MovingAverage, EstimatedTimeRemainingSeconds);
        }

        private TaskReportProgress(int min, int max, int current, DateTime started, Queue<double> samples, double? movingAverage, int? estimatedTimeRemainingSeconds)
        {
            this.Min = min;
            this.Max = max;
            this.Current = current;
            this.Started = started;
            this.samples = samples ?? new Queue<double>();
            this.MovingAverage = movingAverage;
            this.EstimatedTimeRemainingSeconds = estimatedTimeRemainingSeconds;
        }

        internal TaskReportProgress(int max, int current) : this(0, max, current) { }
    }

    public class TaskReportEventArgs
    {
        public string Category { get; private set; }
        public string Message { get; private set; }
        public bool IsOngoing { get; private set; }
        public TaskReportProgress Progress { get; private set; }


        internal TaskReportEventArgs(string message, bool isOngoing, TaskReportProgress progress, string category)
        {
            Message = message;
            IsOngoing = isOngoing;
            Progress = progress;
            Category = category;
        }

        internal TaskReportEventArgs(string message, bool isOngoing, string category) : this(message, isOngoing, null, category)
        {
        }

        /// <summary>
        /// A report built this way is not ongoing and carries no progress.
        /// </summary>
        internal TaskReportEventArgs(string message, string category) : this(message, false, null, category)
        {
        }
    }
}
