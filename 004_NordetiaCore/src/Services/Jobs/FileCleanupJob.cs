/*
 * Low-priority job that runs the file processor's removal cleanup for one image. The image is held
 * from construction, and the work runs inside ExecuteWithReport so it appears in task reporting.
 */
using System.Threading;

using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.FileProcessing;



namespace Nordetia.Core.Services.Jobs
{
    public class FileCleanupJob : BaseJob, IJob
    {
        private NordetiaImage nordetiaImage;
        private INordetiaImageFileProcessor nordetiaImageFileProcessor;

        public JobPriority Priority
        {
            // Low is not one of the cooperatively pausable job types, so BackgroundJobManager
            // cancels this job whenever a higher-priority job is enqueued.
            get { return JobPriority.Low; }
        }

        public FileCleanupJob(NordetiaImage nordetiaImage)
        {
            this.nordetiaImage = nordetiaImage;
            nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
        }

        private static ILogger logger = LogManager.GetCurrentClassLogger();

        public async Task Execute(CancellationToken token)
        {
            logger.Debug("Execute() ImageName=>'{0}'", nordetiaImage.Name);
            await ExecuteWithReport(string.Format(Resources.Strings.Task_FileCleanupJob, nordetiaImage.Name),
                async () =>
                {
                    // The token is checked only once, before cleanup starts. A later cancel lets
                    // cleanup finish, and the manager then keeps the job queued and runs it again.
                    token.ThrowIfCancellationRequested();

                    await nordetiaImageFileProcessor.CleanupNordetiaImageOnRemoval(nordetiaImage);
                }, Resources.Strings.Task_Category_Other);
        }
    }
}
