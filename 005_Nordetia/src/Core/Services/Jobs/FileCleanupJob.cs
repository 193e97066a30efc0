/*
 * Low-priority job that cleans up the files of one NordetiaImage through
 * INordetiaImageFileProcessor. It runs inside ExecuteWithReport, so while it works the task
 * reporting service shows a localized message under the file scan category.
 */
using MvvmCross;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using App.Resources2;

namespace Nordetia.Core.Services.Jobs
{
    public class FileCleanupJob : BaseJob, IJob
    {
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        private NordetiaImage _nordetiaImage;
        private INordetiaImageFileProcessor _nordetiaImageFileProcessor;
        
        /// <summary>
        /// Any enqueued job with a higher priority makes the manager cancel this job's token.
        /// </summary>
        public JobPriority Priority => JobPriority.Low;

        public FileCleanupJob(NordetiaImage nordetiaImage)
        {
            _nordetiaImage = nordetiaImage;
            _nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
        }

        /// <summary>
        /// The token is not passed to the cleanup, so a cancellation takes effect only after the
        /// cleanup returns. The manager then sees the request and leaves this job queued.
        /// </summary>
        public async Task Execute(CancellationToken token)
        {
            _logger.Debug($"Executing FileCleanupJob for {_nordetiaImage.Name}");
            await ExecuteWithReport(string.Format(StringResources.Task_FileCleanupJob, _nordetiaImage.Name), FileCleanupJob_Execute, StringResources.Task_Category_File_Scan);
        }

        private async Task FileCleanupJob_Execute()
        {
            await _nordetiaImageFileProcessor.CleanupNordetiaImageOnRemoval(_nordetiaImage);
        }
    }
}
