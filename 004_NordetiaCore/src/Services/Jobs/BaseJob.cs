/*
 * Gives reporting jobs a shared wrapper. The task reporting service is resolved from the MvvmCross
 * container at construction, and ExecuteWithReport brackets a job's work between an ongoing report
 * and a completion report under one task id.
 */
using System;


using System.Threading.Tasks;
using MvvmCross;
using NLog;


namespace Nordetia.Core.Services.Jobs
{
    public abstract class BaseJob
    {
        private readonly ITaskReportingService taskReportingService;

        protected ITaskReportingService TaskReportingService
        {
            get { return taskReportingService; }
        }

        public BaseJob()
        {
            taskReportingService = Mvx.IoCProvider.Resolve<ITaskReportingService>();
        }

        protected async Task ExecuteWithReport(string taskReportMessage, Func<Task> awaitableTask, string taskCategoryText)
        {
            int taskId = taskReportingService.GetTaskId();
            try
            {
                taskReportingService.ReportOngoingEvent(taskId, taskReportMessage, taskCategoryText);
                await awaitableTask();
            }
            finally
            {
                // In finally, so the task id is marked completed even when the work throws or is
                // cancelled, and no task is left showing as ongoing.
                taskReportingService.TaskCompleted(taskId);
            }
        }
    }
}
