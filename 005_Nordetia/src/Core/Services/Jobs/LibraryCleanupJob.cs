/*
 * Deletes the stored data of each image whose status is Removed, and reports per-image progress to
 * the task reporting service under the folder-scan category. The constructor resolves the image
 * service and the file processor from the MvvmCross IoC container. Execute fetches the Removed
 * images once, then passes each one to the file processor in list order.
 */
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public class LibraryCleanupJob : BaseJob, IJob {
        public static ILogger logger = LogManager.GetCurrentClassLogger();
        public JobPriority Priority => JobPriority.Normal;

        private INordetiaImageFileProcessor _nordetiaImageFileProcessor;
        private INordetiaImageService _nordetiaImageService;

        public LibraryCleanupJob() : base()
        {
            _nordetiaImageFileProcessor = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            _nordetiaImageService = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageService>();
        }

        public async Task Execute(CancellationToken token) {
            logger.Debug(Nordetia.Logging.LogMessage.Job_Execution_Active);
            // One task id links the opening event, each progress update and the final completion.
            int taskId = TaskReportingService.GetTaskId();
            TaskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_LibraryCleanup, StringResources.Task_Category_Folder_Scan);
            try
            {
                var images = await _nordetiaImageService.GetImagesWithStatus(NordetiaImageStatus.Removed);
                for (int i = 0; i < images.Count; i++)
                {
                    NordetiaImage image = images[i];
                    // Progress counts from 1, so with 5 images the third pass reports step 3 of 5.
                    TaskReportingService.ReportOngoingEvent(taskId, string.Format(StringResources.Task_Report_LibraryCleanupFile, image.Name), images.Count, i+1, 
                        StringResources.Task_Category_Folder_Scan);

                    try
                    {
                        await _nordetiaImageFileProcessor.CleanupNordetiaImageOnRemoval(image);
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(ex, Nordetia.Logging.LogMessage.Job_Execution_Failed, image.Name);
                        // Rethrowing ends the loop, so images after the failing one are left
                        // unprocessed in this run; the finally block still marks the task
                        // completed.
                        throw;
                    }
                }

            }
            finally
            { 
                TaskReportingService.TaskCompleted(taskId);
            }

        }

    }

}
