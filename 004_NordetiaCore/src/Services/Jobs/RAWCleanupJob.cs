/*
 * Registers a reporting task, hands all work to the image service's removal of every RAW image,
 * and marks the task completed in a finally block. Because of that block, an exception from the
 * removal still completes the task before it reaches the caller.
 */
using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs;

public class RAWCleanupJob : BaseJob, IJob
{
    public static ILogger logger = LogManager.GetCurrentClassLogger();
    private INordetiaImageService nordetiaImageService;

    public RAWCleanupJob()
    {
        nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
    }

    public JobPriority Priority => JobPriority.VeryHigh;

    public async Task Execute(CancellationToken token)
    {
        logger.Debug("Execute() Begin");
        var taskId = TaskReportingService.GetTaskId();
        TaskReportingService.ReportOngoingEvent(taskId, Strings.Task_RAWFilesCleanup, Strings.Task_Category_Other);
        try
        {
            await nordetiaImageService.RemoveAllRAWImages();
        }
        finally
        {
            //Make sure we flag task as completed so it can be cleaned up.
            TaskReportingService.TaskCompleted(taskId);
        }
    }
}
