/*
 * Builds job progress reports: TaskReportEventArgs pairs a message, category and ongoing flag with
 * an optional TaskReportProgress snapshot. Each snapshot stamps its creation time and, given the
 * previous item's start time and prior average, updates a per-item duration average in seconds
 * that can be passed as currentAvg to the next snapshot.
 */
using System;

namespace Nordetia.Core.Services.Jobs;

public partial class TaskReportProgress
{
    public int Min { get; private set; }
    public int Max { get; private set; }
    public int Current { get; private set; }
    public int? EstimatedTimeRemainingSeconds { get; private set; }
    public double? MovingAverage { get; private set; }
    public DateTime Started { get; private set; }
    /// <summary>
    /// A zero-width range yields 0 instead of dividing by zero; e.g. Min 0, Max 200, Current 50
    /// gives 25.
    /// </summary>
    public int PercentComplete => Max - Min == 0 ? 0 : (int)Math.Round((double)Current / (Max - Min) * 100);

    internal TaskReportProgress(int min, int max, int current, DateTime? lastItemStarted, double? currentAvg)
    {
        Started = DateTime.Now;

        Min = min;
        Max = max;
        Current = current;

        if (lastItemStarted != null && currentAvg != null)
        {
            double timeTaken = (Started - lastItemStarted).Value.TotalSeconds;
            // Rolling moving average based on a 50 records
            MovingAverage = (currentAvg + timeTaken / 50) - currentAvg / 50;

            // The estimate waits for 50 items; e.g. average 3s, Max 200, Current 50 gives 450
            // seconds.
            if(current >= 50)
                EstimatedTimeRemainingSeconds = (int)Math.Round((MovingAverage.Value * (max - current)));
        }
        else if (lastItemStarted != null)
        {
            double timeTaken = (Started - lastItemStarted).Value.TotalSeconds;
            // The first timed item seeds the average as if the prior average were zero.
            MovingAverage = timeTaken /50;
        }
    }

    internal TaskReportProgress(int max, int current) : this(0, max, current) { }

    internal TaskReportProgress(int max, int current, DateTime? lastItemStarted, double? currentAvg) : this(0, max, current, lastItemStarted, currentAvg) { }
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
    internal TaskReportEventArgs(string message, bool isOngoing, string category) : this(message, isOngoing, null, category) { }
    internal TaskReportEventArgs(string message, string category) : this(message, false, null, category) { }
}
