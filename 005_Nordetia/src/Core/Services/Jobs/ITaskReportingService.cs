/*
 * Reports task progress: GetTaskId hands out an int id that the Report and TaskCompleted methods
 * take, and listeners get TaskReportEventArgs through TaskReportReceived or GetLastRecordedEvent.
 */
using System;

namespace Nordetia.Core.Services.Jobs
{
    public interface ITaskReportingService
    {
        event EventHandler<TaskReportEventArgs> TaskReportReceived;
        TaskReportEventArgs GetLastRecordedEvent();
        int GetTaskId();
        void TaskCompleted(int id);
        void ReportTextEvent(int id, string message, string category);
        void ReportOngoingEvent(int id, string message, int maxValue, int currentValue, string category);
        void ReportOngoingEvent(int id, string message, string category);
    }
}
