/*
 * Removes all RAW images through the image service in a single call, wrapped in a task report
 * under the file-scan category.
 */
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Logging;

namespace Nordetia.Core.Services.Jobs
{
    public class RAWCleanupJob : BaseJob, IJob {
        public static ILogger logger = LogManager.GetCurrentClassLogger();
        public JobPriority Priority => JobPriority.VeryHigh;
        private INordetiaImageService _nordetiaImageService;

        public RAWCleanupJob() : base()
        {
            _nordetiaImageService = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageService>();
        }

        public async Task Execute(CancellationToken token) {
            logger.Debug(LogMessage.Job_Execution_Active);
            int taskId = TaskReportingService.GetTaskId();
            TaskReportingService.ReportOngoingEvent(taskId, StringResources.Task_RAWFilesCleanup, StringResources.Task_Category_File_Scan);
            try
            {
                // Exceptions reach the caller, but only after the finally block has marked the
                // task completed, so the report is closed on failure too.
                await _nordetiaImageService.RemoveAllRAWImages();
            }
            finally
            { 
                TaskReportingService.TaskCompleted(taskId);
            }
        }

    }

}
