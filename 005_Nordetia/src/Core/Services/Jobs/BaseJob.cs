/*
 * Base for jobs that report progress: the constructor resolves ITaskReportingService from the
 * MvvmCross container, and ExecuteWithReport brackets a job's work with an ongoing-event report
 * and a completion report under one task id.
 */
using MvvmCross;
using System;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Jobs
{
    public abstract class BaseJob
    {
        private readonly ITaskReportingService _taskReportingService;

        protected ITaskReportingService TaskReportingService => _taskReportingService;

        public BaseJob()
        {
            _taskReportingService = Mvx.IoCProvider.Resolve<ITaskReportingService>();
        }

        /// <summary>
        /// TaskCompleted runs in finally, so the id is closed even when the work throws; the
        /// exception still reaches the caller.
        /// </summary>
        protected async Task ExecuteWithReport(string taskReportMessage, Func<Task> awaitableTask, string taskCategoryText)
        {
            var id = _taskReportingService.GetTaskId();

            try
            {
                _taskReportingService.ReportOngoingEvent(id, taskReportMessage, taskCategoryText);
                await awaitableTask();
            }
            finally
            {
                _taskReportingService.TaskCompleted(id);
            }
        }
    }
}
