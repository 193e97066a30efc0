using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs;

/// <summary>
/// Removes images whose status is Removed, one at a time, reporting progress per image and
/// continuing past individual failures.
/// </summary>
public class LibraryCleanupJob : BaseJob, IJob
{
    public static ILogger logger = LogManager.GetCurrentClassLogger();
    private INordetiaImageFileProcessor nordetiaImageFileProcessor;
    private INordetiaImageService nordetiaImageService;

    public LibraryCleanupJob()
    {
        nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
        nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
    }

    public JobPriority Priority => JobPriority.Normal;

    public async Task Execute(CancellationToken token)
    {
        logger.Debug("Execute() Begin");
        var taskId = TaskReportingService.GetTaskId();
        TaskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_LibraryCleanup, Strings.Task_Category_Other);

        int failureCount = 0;
        try
        {
            // The list is fetched once up front, so images marked for removal while the job runs
            // wait for the next run.
            var imagesToCleanup = await nordetiaImageService.GetImagesWithStatus(NordetiaImageStatus.Removed);

            for (int i = 0; i < imagesToCleanup.Count; i++)
            {
                //cancellationToken passed in. We will stop if asked.
                token.ThrowIfCancellationRequested();

                NordetiaImage nordetiaImage = imagesToCleanup[i];
                // Progress counts are one-based: the third image of ten reports 3 of 10.
                TaskReportingService.ReportOngoingEvent(taskId, string.Format(Strings.Task_Report_LibraryCleanupFile, nordetiaImage.Name), imagesToCleanup.Count, i + 1, Strings.Task_Category_Other);

                // Per-image isolation: one failed cleanup must not stop the sweep.
                try
                {
                    await nordetiaImageFileProcessor.CleanupNordetiaImageOnRemoval(nordetiaImage);
                }
                catch (Exception ex)
                {
                    failureCount++;
                    logger.Error(ex, "Error while cleaning up file {0}. Continuing with remaining images.", nordetiaImage.Name);
                }
            }

            // Per-image failures are only logged here; the job still ends normally, so callers see
            // no exception.
            if (failureCount > 0)
            {
                logger.Warn("LibraryCleanupJob finished with {0} image cleanup failure(s).", failureCount);
            }
        }
        finally
        {
            //Make sure we flag task as completed so it can be cleaned up.
            TaskReportingService.TaskCompleted(taskId);
        }
    }
}
