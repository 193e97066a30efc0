using System;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Objects wishing to report task progress can request a task id and use
    /// this reportingservice, any objects wishing to consumer the reports
    /// can sign up to the TaskReportReceived event.
    /// </summary>
    public interface ITaskReportingService
    {
        /// <summary>
        /// Subscribers receive every report from every task id; filter by id when only one task
        /// matters.
        /// </summary>
        event EventHandler<TaskReportEventArgs> TaskReportReceived;

        /// <summary>
        /// Get the last recorded event held by the service;
        /// </summary>
        TaskReportEventArgs GetLastRecordedEvent();

        /// <summary>
        /// Generate or fetch a new unique task id to be used by reporters.
        /// </summary>
        int GetTaskId();

        /// <summary>
        /// Indicates the task with the given id has been completed.
        /// </summary>
        void TaskCompleted(int id);

        /// <summary>
        /// Report a textual log event
        /// </summary>
        void ReportTextEvent(int id, string message, string category);

        /// <summary>
        /// Report an ongoing progress event
        /// </summary>
        void ReportOngoingEvent(int id, string message, int maxValue, int currentValue, string category);

        /// <summary>
        /// Report an ongoing progress event with 0 for max and current values.
        /// This is useful for tasks to announce when they've started when the exact alloted tick marks are unknown.
        /// </summary>
        void ReportOngoingEvent(int id, string message, string category);

        /// <summary>
        /// Reset the per-task speed-sample clocks for every task currently being
        /// tracked, without marking them completed.
        /// </summary>
        void ResetProgressSampleClocks();
    }
}
