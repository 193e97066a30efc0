/*
 * Brings the face templates on the face recognition service to one version and repairs the local
 * data around that change. Execute reads per-version face counts from IFaceRecognitionApi, picks
 * or accepts a target version, and collects the external ids of faces on every other version. It
 * then makes the user low level config and the settings db agree with the target, shutting the SDK
 * services down around a config rewrite. Finally it hands the collected ids to
 * ReconcileFaceTemplateVersions, which re-detects faces image by image. Dependencies are resolved
 * from the MvvmCross container at construction, so the container must be set up before an instance
 * is made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs.Process
{
    public class FixMismatchedFaceTemplatesProcess
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private readonly ITaskReportingService taskReportingService;
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IFaceDetectionService faceDetectionService;

        private readonly IFaceRecognitionApi faceRecognitionApi;
        private readonly IFaceLocateSdkManager faceLocateSdkManager;
        private readonly ISdkConfigHandlerService sdkConfigHandlerService;
        private readonly IFaceService faceService;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly INordetiaImageFileProcessor nordetiaImageFileProcessor;
        private readonly ISettingsService settingsService;

        public FixMismatchedFaceTemplatesProcess()
        {
            taskReportingService = Mvx.IoCProvider.Resolve<ITaskReportingService>();
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            faceLocateSdkManager = Mvx.IoCProvider.Resolve<IFaceLocateSdkManager>();
            faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();
            sdkConfigHandlerService = Mvx.IoCProvider.Resolve<ISdkConfigHandlerService>();
            faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
        }

        /// <summary>
        /// A negative targetTemplateVersion asks for the target to be chosen from the current
        /// distribution; any other value is used as given, even if no face has that version yet.
        /// </summary>
        public async Task Execute(int taskId, int targetTemplateVersion)
        {
            //STEP 1:: Determine the target template version
            taskReportingService.ReportTextEvent(taskId, Strings.Task_Report_GettingFaceTemplateDistribution, Strings.Task_Category_Other);
            
            
            // Without a version argument the call returns counts for every version; with one, as
            // in the loop below, the response is read for the face ids on that version.
            FaceTemplateDistributionResponse templateDistribution = await faceRecognitionApi.GetTemplateDistribution();

            List<FaceTemplateVersionDistribution> allDistributions = templateDistribution.GetFaceTemplateDistributions();
            
            //Determine target template if not specified
            if (targetTemplateVersion < 0)
            {
                // Picks the version held by more than 75% of faces, or 24 when none is; see
                // DetermineTargetTemplateVersion.
                targetTemplateVersion = DetermineTargetTemplateVersion(allDistributions);
            }
            
            //Get all distributions that do not match the target
            List<FaceTemplateVersionDistribution> distributionsToProcess = allDistributions
                .Where(x => x.TemplateVersion != targetTemplateVersion)
                .ToList();
            
            //Get the external_ids that need to be processed
            var facesToConvert = new List<string>();
            // Each non-target version needs its own request to list its faces, and the ids from
            // all of them go into one list in distribution order.
            foreach (var distribution in distributionsToProcess)
            {
                logger.Info($"Execute:: TemplateV: {distribution.TemplateVersion} has {distribution.Count} faces to convert from v{distribution.TemplateVersion} to v{targetTemplateVersion}");
                FaceTemplateDistributionResponse selectedTemplate = await faceRecognitionApi.GetTemplateDistribution(distribution.TemplateVersion);
                facesToConvert.AddRange(selectedTemplate.Faces);
            }
            
            
            
            // Only logs the ids still off target; it changes nothing, and later steps do not use
            // its result.
            await CheckTemplateDistribution(targetTemplateVersion);
            
            
            
            //STEP 2:: Update settings db to reflect target template version
            taskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_CheckingSettingsAndConfigFile, Strings.Task_Category_Other);
            
            // The config is read from the user low level config path and, when changed, written
            // back to that same path.
            LowLevelConfigModel lowLevelConfig = sdkConfigHandlerService.ReadFile(sdkConfigHandlerService
                .PathToUserLowLevelConfig);

            logger.Info($"Execute::Low_Level_Config Template Version: {lowLevelConfig.Detection.DefaultTemplateVersion}; Target Version: {targetTemplateVersion}. Updating low_level_config to match.");
            
            //Update low_level config if the loaded template version does not match the target version
            if (lowLevelConfig.Detection.DefaultTemplateVersion != targetTemplateVersion)
            {
                taskReportingService.ReportTextEvent(taskId, Strings.Task_Report_ShuttingDownServices, Strings.Task_Category_Other);
                // The SDK services are stopped on a pool thread and awaited, so the config file is
                // rewritten only once they are down; RestartRequiredServices then brings them back
                // and starts monitoring.
                await Task.Run(() =>
                {
                    logger.Debug("Execute:: Stopping required services");
                    faceLocateSdkManager.ShutdownServices();
                });

                lowLevelConfig.Detection.DefaultTemplateVersion = targetTemplateVersion;
                sdkConfigHandlerService.WriteFile(lowLevelConfig, sdkConfigHandlerService.PathToUserLowLevelConfig);

                RestartRequiredServices(taskId);
            }

            //STEP 3:: Update the settings db template version
            Repository.Models.Settings settings = settingsService.GetSettings();
            
            logger.Info($"Execute::Low_Level_Config Template Version: {lowLevelConfig.Detection.DefaultTemplateVersion}; Settings Template Version: {settings.FaceTemplateVersion}");
            
            // The settings db copies the config value rather than targetTemplateVersion; after the
            // block above the two are equal.
            if (lowLevelConfig.Detection.DefaultTemplateVersion != settings.FaceTemplateVersion)
            {
                logger.Info($"Updating Settings db Template Version to {lowLevelConfig.Detection.DefaultTemplateVersion}");
                settings.FaceTemplateVersion = lowLevelConfig.Detection.DefaultTemplateVersion;
                await settingsService.UpdateSettings(settings);
            }
            

            // distributionsToProcess is empty when every face is already on the target or the
            // service reports no faces, so only the config and settings were touched.
            if (distributionsToProcess.Count == 0)
            {
                logger.Info($"Execute::There is only one distribution: v{targetTemplateVersion}. Nothing else to do");
            }
            else
            {
                logger.Info($"Execute::Multiple distributionsToProcess detected. Reconciliation is required..");

                // facesToConvert holds the ids gathered before the config change; reconciliation
                // consumes the list, removing ids as it goes.
                await ReconcileFaceTemplateVersions(taskId, facesToConvert);
                

                logger.Debug($"Fix mismatched face template process completed.");
            }
        }

        /// <summary>
        /// Works on the head of the list: faceListIndex stays at zero, so each pass handles
        /// facesToProcess[0] and removes ids, and the loop stops when the list is empty. The do
        /// body reads an element before the condition is tested, so the list must hold at least one
        /// id. Progress reports give the remaining count and the index plus one.
        /// </summary>
        private async Task ReconcileFaceTemplateVersions(int taskId, List<string> facesToProcess)
        {
            int faceListIndex = 0;
            do
            {
                logger.Debug($"ReconcileFaceTemplateVersions:: Index: {faceListIndex}; Faces Remaining: {facesToProcess.Count}");
                
                taskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_ReconcilingFaces, facesToProcess.Count, (faceListIndex + 1), Strings.Task_Category_Other);
                var faceId = facesToProcess[faceListIndex];
                bool bProcessImage = false;
                Repository.Models.NordetiaImage nordetiaImage = null;
                Repository.Models.ImageFile imageFile = null;
                
                try
                {
                    // The scope covers only the db reads, deletes and version bump; detection
                    // below runs after it is disposed, using the entities loaded here.
                    using (var dbContextScope = dbContextScopeFactory.Create())
                    {
                        Repository.Models.Face dbFace = await faceService.GetFaceWithExternalIdAsync(faceId);
                        // An id the service knows but the local db does not is dropped without
                        // further work.
                        if (dbFace == null)
                        {
                            logger.Warn($"ReconcileFaceTemplateVersions:: Face with external Id '{faceId}' was not found in local db");
                            facesToProcess.Remove(faceId);
                        }
                        else if (!dbFace.NordetiaImageId.HasValue)
                        {
                            // A face with no image cannot be re-detected, so its local row is
                            // deleted and saved at once.
                            logger.Warn($"ReconcileFaceTemplateVersions:: Face with external Id '{faceId}' did not have any image association");
                            faceService.Delete(dbFace);
                            await dbContextScope.SaveChangesAsync();
                            facesToProcess.Remove(faceId);
                        }
                        else
                        {
                            //Lets get all faces from image and remove them from the list
                            ICollection<Repository.Models.Face> facesInImage = await faceService.GetFacesByNordetiaImage(dbFace.NordetiaImageId.Value);
                            // Faces without an external id are skipped because they cannot be in
                            // the list. Every id found here is removed, so an image with several
                            // queued faces is processed once, and the current id goes with them
                            // when it is among the image's faces.
                            string[] apiFaceIdsInImage = facesInImage.Where(x => x.ExternalId != null).Select(x => x.ExternalId).ToArray();
                            
                            logger.Debug($"ReconcileFaceTemplateVersions:: faceId {faceId} was associated with imageId {dbFace.NordetiaImageId.Value}. There are {apiFaceIdsInImage.Length} additional SDK faces in that image");
                            
                            //Remove the faces from the list
                            foreach (var apiFaceId in apiFaceIdsInImage)
                            {
                                facesToProcess.Remove(apiFaceId);
                            }
                            
                            
                            nordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(dbFace.NordetiaImageId.Value);
                            // With no image or no file rows the faces are deleted; nordetiaImage
                            // may stay null, which the loop and null checks below allow for.
                            if (nordetiaImage is null || !nordetiaImage.ImageFiles.Any())
                            {
                                logger.Warn($"ReconcileFaceTemplateVersions::nordetiaImage with Id {dbFace.NordetiaImageId} was not found in db! Deleting faces..");
                                foreach (var face in facesInImage)
                                {
                                    faceService.Delete(face);
                                }
                            }
                            
                            //Get The first accessible File from the NordetiaImage
                            foreach (var imgf in nordetiaImage?.ImageFiles ?? Enumerable.Empty<Repository.Models.ImageFile>())
                            {
                                // The first file present on disk is used, in the order ImageFiles
                                // yields them.
                                if (File.Exists(imgf.GetAbsoluteFilePath()))
                                {
                                    imageFile = imgf;
                                    break;
                                }
                            }

                            // Files are recorded but none exists on disk, so the image's faces are
                            // deleted rather than kept on the old template.
                            if (imageFile is null && nordetiaImage != null && nordetiaImage.ImageFiles.Any())
                            {
                                logger.Warn($"Unable to find any accessible image files for nordetia image id:{nordetiaImage.Id}; Name:'{nordetiaImage.Name}'. {facesInImage.Count} faces from image will be deleted");
                                foreach (var face in facesInImage)
                                {
                                    faceService.Delete(face);
                                }
                            }
                            else if (imageFile != null)
                            {
                                logger.Debug($"Processing faces for file '{imageFile.GetAbsoluteFilePath()}'");

                                // Version is raised here and saved with the scope below, before
                                // detection runs.
                                nordetiaImage.Version++;
                                bProcessImage = true;
                            }
                        }

                        // One save commits whatever deletes or version change the branch above
                        // made.
                        await dbContextScope.SaveChangesAsync();
                    } //Using -- we just wanted to do some operations with DB and get the imagefile

                    if (bProcessImage)
                    {
                        //Detect image faces and add them
                        ImageFaceDetectionResult imageDetectionResult = await faceDetectionService.DetectFacesInImage(nordetiaImage, imageFile);
                        
                        
                        // The re-detection is passed to the file processor as a hash change to an
                        // existing file, together with the image, the chosen file and the new
                        // detection result.
                        ImageFileOperationResult imageFileOperationResult = new ImageFileOperationResult
                        {
                            NordetiaImage = nordetiaImage,
                            ImageFile = imageFile,
                            OperationType = ImageFileOperationType.Changed,
                            ModificationType = ImageFileModificationType.Hash
                        };
                        await nordetiaImageFileProcessor.ProcessNordetiaImage(imageFileOperationResult, imageDetectionResult);
                    }
                    
                } //Try
                catch (Exception ex)
                {
                    // A failure on one image is logged, its id is dropped and the loop goes on.
                    logger.Error(ex, "Unexpected error processing image");
                    // Because the index never moves, leaving the id in would make the next pass
                    // pick the same id again.
                    facesToProcess.Remove(faceId);
                }
                nordetiaImage = null;
                imageFile = null;
            } //Do
            while (faceListIndex < facesToProcess.Count);
        }


        /// <summary>
        /// Starts the SDK services and then their monitoring, in that order; Execute calls it only
        /// after rewriting the config file.
        /// </summary>
        private void RestartRequiredServices(int taskId)
        {
            logger.Debug($"Execute:: Restarting required services");
            taskReportingService.ReportTextEvent(taskId, Strings.Task_Report_RestartingRequiredServices, Strings.Task_Category_Other);
            faceLocateSdkManager.StartServices();
            faceLocateSdkManager.StartMonitoringServices();
        }

        /// <summary>
        /// Determines the most common Template Version used by all faces
        /// </summary>
        public static int DetermineTargetTemplateVersion(List<FaceTemplateVersionDistribution> distributions)
        {
            // Each share is a version's count over the total. Only one version can exceed 0.75
            // because shares sum to 1, so the version ordering only affects the log. Example:
            // counts v22:10 and v24:90 give 0.10 and 0.90, returning 24; counts 60 and 40 give no
            // share over 0.75, so the fallback 24 is returned. An empty list also returns 24.
            int totalFaces = distributions.Sum(x => x.Count);
            var selectedDistributions = distributions
                .Select(x => new
                {
                    x.TemplateVersion,
                    x.Count,
                    Percentage = (double)x.Count / totalFaces
                })
                .OrderBy(x => x.TemplateVersion);
            // The query is lazy and runs twice, once for this log and once for the choice below.
            foreach (var i in selectedDistributions)
            {
                logger.Info($"DetermineTargetTemplateVersion::{i.TemplateVersion}:{i.Percentage * 100d}%");
            }
            
            foreach (var i in selectedDistributions)
            {
                if (i.Percentage > 0.75)
                {
                    logger.Info($"Target Template Version: v{i.TemplateVersion}");
                    return i.TemplateVersion;
                }
            }

            logger.Info($"DetermineTargetTemplateVersion:: returning v24");
            return 24;
        }

        /// <summary>
        /// Entry point for callers without an instance; it resolves the API itself and returns 24
        /// when the service reports no distribution entries, before any share is computed.
        /// </summary>
        public static async Task<int> DetermineTargetTemplateVersion()
        {
            IFaceRecognitionApi faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            
            FaceTemplateDistributionResponse templateDistribution = await faceRecognitionApi.GetTemplateDistribution();

            if (templateDistribution.Distribution.Count() == 0)
            {
                return 24;
            }
            
            List<FaceTemplateVersionDistribution> distributions = templateDistribution.GetFaceTemplateDistributions();

            return DetermineTargetTemplateVersion(distributions);
        }

        /// <summary>
        /// Re-reads the distribution and logs each off-target version's face ids as one
        /// comma-joined line; nothing is returned or changed.
        /// </summary>
        private async Task CheckTemplateDistribution(int targetVersion)
        {
            FaceTemplateDistributionResponse templateDistribution = await faceRecognitionApi.GetTemplateDistribution();

            List<FaceTemplateVersionDistribution> distributions = templateDistribution.GetFaceTemplateDistributions()
                .Where(x => x.TemplateVersion != targetVersion).ToList();
            foreach (FaceTemplateVersionDistribution d in distributions)
            {
                FaceTemplateDistributionResponse selectedTemplate = await faceRecognitionApi.GetTemplateDistribution(d.TemplateVersion);
                string faces = string.Join(",", selectedTemplate.Faces);
                logger.Info($"CheckTemplateDistribution::Faces from Template v{d.TemplateVersion}: {faces}");
            }
        }
    }
}
