/*
 * Writes metadata into images that are flagged as needing it, as a background job that handles
 * either every such image or a given set of ids. Execute first checks the licensed feature and the
 * export setting, then registers a task with TaskReportingService and reports progress for each
 * image. The images are collected first, from GetMetadataDirtyImages or by looking up each id
 * inside a read-only scope, and are then written one at a time through
 * ConditionallyWriteImageMetadata. Before each image the loop checks the setting and the
 * cancellation token again, and the finally block reports the task as completed however the loop
 * ends.
 */
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public class UpdateDirtyImagesMetadataJob : BaseJob, IJob
    {
        #region Properties

        public static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly INordetiaImageService _nordetiaImageService;
        private readonly INordetiaImageMetadataWriter _nordetiaImageMetadataWriter;
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly ILicenseManagerService _licenseManager;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Null selects the all-dirty-images path in Execute. A non-null array, even an empty one,
        /// takes the id path, and an empty array yields no items.
        /// </summary>
        private readonly long[] _nordetiaImageIds;
        /// <summary>
        /// Starts as Low, but both constructors overwrite it with their jobPriority argument.
        /// </summary>
        private JobPriority _priority = JobPriority.Low;

        public JobPriority Priority
        {
            get { return _priority; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Leaves _nordetiaImageIds null, so Execute processes every image returned by
        /// GetMetadataDirtyImages.
        /// </summary>
        public UpdateDirtyImagesMetadataJob(JobPriority jobPriority = JobPriority.Low)
        {
            _nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            _nordetiaImageMetadataWriter = Mvx.IoCProvider.Resolve<INordetiaImageMetadataWriter>();
            _dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            logger.Debug($"UpdateDirtyImagesMetadataJob created - _priority = {jobPriority}");
            _priority = jobPriority;
        }

        public UpdateDirtyImagesMetadataJob(long[] nordetiaImageIds, JobPriority jobPriority = JobPriority.Low)
        {
            _nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            _nordetiaImageMetadataWriter = Mvx.IoCProvider.Resolve<INordetiaImageMetadataWriter>();
            _dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            // The ids are joined into a string only when debug logging is on. A null or empty
            // array skips this log entirely.
            if (nordetiaImageIds != null &&
                nordetiaImageIds.Any() &&
                logger.IsDebugEnabled)
            {
                logger.Debug($"UpdateDirtyImagesMetadataJob created for NordetiaImageIds - {string.Join(",", nordetiaImageIds)}, _priority = {jobPriority}");
            }

            _nordetiaImageIds = nordetiaImageIds;
            _priority = jobPriority;
        }

        #endregion

        #region BaseJob Overrides

        /// <summary>
        /// Implement this to execute the job
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task Execute(CancellationToken token)
        {
            // Do we even need to do this
            if (!_licenseManager.IsFeatureSupported(SupportedFeature.ExportMetadata) || !_settingsService.GetSettings().ExportImageMetadata)
            {
                logger.Info("UpdateDirtyImagesMetadataJob user stopped updating metadata - ImageMetadata not available for services plan or setting has been disabled");
                return;
            }

            // The same taskId links the first report, each per-image report and the final
            // TaskCompleted call.
            var taskId = TaskReportingService.GetTaskId();
            TaskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_DirtyImageUpdate, StringResources.Task_Category_Writing_Metadata);

            try
            {
                IList<NordetiaImage> items;

                if (_nordetiaImageIds == null)
                {
                    // Get all images that are dirty
                    logger.Debug("UpdateDirtyImagesMetadataJob started for all dirty images");
                    items = await _nordetiaImageService.GetMetadataDirtyImages();

                    logger.Info("UpdateDirtyImagesMetadataJob started for all dirty images, count = {alldirtycount}", items?.Count);
                }
                else
                {
                    logger.Info("UpdateDirtyImagesMetadataJob started for defined image set, count = {defsetcount}", _nordetiaImageIds?.Length);

                    items = new List<NordetiaImage>();

                    // Every FindAsync lookup runs inside this one read-only scope, and the scope
                    // is disposed before any metadata is written.
                    using (var dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                    {
                        foreach (var nordetiaImageId in _nordetiaImageIds)
                        {
                            var image = await _nordetiaImageService.FindAsync(nordetiaImageId);
                            // A null result from FindAsync for an unknown id is skipped, so the
                            // remaining images are still written.
                            if (image != null && image.RequiresMetadataUpdate())
                            {
                                items.Add(image);
                            }
                        }
                    }
                }

                // The progress report passes items.Count as the total and i as a zero-based index.
                // With 3 items the reports show indexes 0, 1 and 2, and the report for index 2
                // comes before the last write.
                for (var i = 0; i < items.Count; i++)
                {
                    // this is checked inside the loop because 
                    // the user may turn off this feature while a 
                    // large number of items are in the queue
                    if (!_settingsService.GetSettings().ExportImageMetadata)
                    {
                        logger.Info("UpdateDirtyImagesMetadataJob user stopped updating metadata - CompensateForBrightness DISABLED");
                        // Leaves the remaining images as they are. The finally block still
                        // completes the task.
                        break;
                    }

                    if (token.IsCancellationRequested)
                    {
                        logger.Info("UpdateDirtyImagesMetadataJob - Execute cancelled");
                        break;
                    }

                    var item = items[i];
                    TaskReportingService.ReportOngoingEvent(taskId, string.Format(StringResources.Task_Report_DirtyImageUpdateFile, item.Name), items.Count, i, StringResources.Task_Category_Writing_Metadata);
                    try
                    {
                        // Only the image id is passed, so the writer gets none of the entity
                        // already loaded here.
                        await _nordetiaImageMetadataWriter.ConditionallyWriteImageMetadata(item.Id);
                    }
                    catch (Exception e)
                    {
                        // A cancellation that comes out of the writer ends the whole job at once,
                        // and the finally block still runs. Any other exception is logged with the
                        // image name, and the loop moves on to the next image.
                        if (e.IsTaskCancelledException())
                        {
                            return;
                        }

                        logger.Error(e, "UpdateDirtyImagesMetadataJob - error writing metadata to image {imagename}", item.Name);
                    }
                }
            }
            finally
            {
                // Runs on every exit after the task was registered: normal completion, break,
                // return, or an exception thrown while the images are being gathered.
                TaskReportingService.TaskCompleted(taskId);
            }
        }

        #endregion
    }
}
