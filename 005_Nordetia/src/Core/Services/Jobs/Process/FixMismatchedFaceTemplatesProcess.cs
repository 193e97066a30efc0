/*
 * Moves stored face templates onto one template version. Execute reads the per-version face counts
 * from the face recognition API and takes a target version, either the one passed in or one picked
 * by DetermineTargetTemplateVersion (a version holding more than 75% of faces, else 24). It
 * gathers the external ids of faces on other versions and logs them through VerifyDistribution. It
 * then makes the Face Locate SDK low-level config and the settings carry the target; if the config
 * must change, services are shut down, the file is written, and services are restarted. Only after
 * that does ReconcileFaces handle each queued face. For each face it either deletes the faces of
 * an image that cannot be found, or bumps the image's Version and runs detection and image
 * processing again.
 */
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs.Process
{
    public class FixMismatchedFaceTemplatesProcess
    {
        /// <summary>
        /// Static so that both static DetermineTargetTemplateVersion overloads can log through the
        /// same logger as the instance methods.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly ITaskReportingService _taskReportingService;
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly IFaceDetectionService _faceDetectionService;
        private readonly IFaceRecognitionApi _faceRecognitionApi;
        private readonly IFaceLocateSdkManager _faceLocateSdkManager;

        private readonly ISdkConfigHandlerService _sdkConfigHandlerService;
        private readonly IFaceService _faceService;
        private readonly INordetiaImageService _nordetiaImageService;
        private readonly INordetiaImageFileProcessor _nordetiaImageFileProcessor;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Every dependency is resolved from the MvvmCross IoC container here, so all these
        /// interfaces must be registered before the class is constructed.
        /// </summary>
        public FixMismatchedFaceTemplatesProcess()
        {
            _taskReportingService = Mvx.IoCProvider.Resolve<ITaskReportingService>();
            _dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            _faceLocateSdkManager = Mvx.IoCProvider.Resolve<IFaceLocateSdkManager>();
            _faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();

            _sdkConfigHandlerService = Mvx.IoCProvider.Resolve<ISdkConfigHandlerService>();
            _faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            _nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            _nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
        }

        /// <summary>
        /// A negative targetTemplateVersion means the target is chosen from the current
        /// distribution; any other value is used as given.
        /// </summary>
        public async Task Execute(int taskId, int targetTemplateVersion)
        {
            _taskReportingService.ReportTextEvent(taskId, StringResources.Task_Report_GettingFaceTemplateDistribution, StringResources.Task_Category_Maintenance);
            var expectedDistributionResponse = await _faceRecognitionApi.GetTemplateDistribution();
            var expectedDistribution = expectedDistributionResponse.GetFaceTemplateDistributions();

            // Determine the target template version, if we are not told what to use
            if (targetTemplateVersion < 0)
            {
                targetTemplateVersion = DetermineTargetTemplateVersion(expectedDistribution);
            }

            // Find all of the other versions, other the target version
            var otherVersions = expectedDistribution.Where(d => d.TemplateVersion != targetTemplateVersion).ToList();
            var facesToProcess = new List<string>();
            foreach (var otherVersion in otherVersions)
            {
                _logger.Info($"The database contains {otherVersion.Count} faces that will require versions to be regenerated - current template version: {otherVersion.TemplateVersion}, desired template version: {targetTemplateVersion}");
                // This overload takes a version and returns the faces on it; their external ids
                // are added to the single queue that ReconcileFaces will work through.
                var faces = await _faceRecognitionApi.GetTemplateDistribution(otherVersion.TemplateVersion);
                facesToProcess.AddRange(faces.Faces);
            }

            // Called before anything is changed, so these log lines list the faces still on
            // non-target versions at this point.
            await VerifyDistribution(targetTemplateVersion);

            _taskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_CheckingSettingsAndConfigFile, StringResources.Task_Category_Maintenance);
            // The same user low-level config path is read here and written at the WriteFile call
            // below, so changes go back into the file they came from.
            var config = _sdkConfigHandlerService.ReadFile(_sdkConfigHandlerService.PathToUserLowLevelConfig);
            _logger.Info($"Found version '{config.Detection.DefaultTemplateVersion}' in the Face Locate SDK low-level config, desired version: {targetTemplateVersion}");
            if (config.Detection.DefaultTemplateVersion != targetTemplateVersion)
            {
                _taskReportingService.ReportTextEvent(taskId, StringResources.Task_Report_ShuttingDownServices, StringResources.Task_Category_Maintenance);
                
                // Stop all of the services before modifying the SDK config on disk
                await Task.Run(() =>
                {
                    _logger.Debug("Shutting down Face Locate SDK services");
                    _faceLocateSdkManager.ShutdownServices();
                });

                // Change the default template version used by Face Locate SDK
                config.Detection.DefaultTemplateVersion = targetTemplateVersion;
                _sdkConfigHandlerService.WriteFile(config, _sdkConfigHandlerService.PathToUserLowLevelConfig);

                // Services are restarted only in this branch, because only here were they shut
                // down.
                RestartServices(taskId);
            }

            // After the branch above the config holds the target, so settings follow it. For
            // example, config 20 and target 24 rewrites the config to 24, and settings still at 20
            // are then saved as 24.
            var settings = _settingsService.GetSettings(true);
            _logger.Info($"Checking settings - SDK template version: '{config.Detection.DefaultTemplateVersion}', settings template version: {settings.FaceTemplateVersion}");
            if (config.Detection.DefaultTemplateVersion != settings.FaceTemplateVersion)
            {
                _logger.Info($"Updating in-memory settings to match - template version: '{config.Detection.DefaultTemplateVersion}'");
                settings.FaceTemplateVersion = config.Detection.DefaultTemplateVersion;
                await _settingsService.UpdateSettings(settings);
            }

            // otherVersions and facesToProcess are empty together, so in that case there is
            // nothing to reconcile.
            if (otherVersions.Count == 0)
            {
                _logger.Info($"No faces found in the database with versions equal to '{expectedDistributionResponse.Distribution.FirstOrDefault()?.FirstOrDefault()}' - nothing to see here!");
            }
            else
            {
                _logger.Info("Detected versions that don't match desired version, reconciling faces");
                await ReconcileFaces(taskId, facesToProcess);
                _logger.Debug($"Verifying database matches expected testtrackr distribution after syncing faces");
            }
        }

        /// <summary>
        /// Determine the target template version
        /// </summary>
        public static int DetermineTargetTemplateVersion(List<FaceTemplateVersionDistribution> distributions)
        {
            var totalFaceCount = distributions.Sum(d => d.Count);

            // Each version gets its share of the total as a double. If the total is 0, every share
            // is NaN, no share passes the check below, and the method falls through to 24. The
            // query is deferred and runs once for each foreach.
            var orderedDistributions = distributions.Select(d => (TemplateVersion: d.TemplateVersion, Count: d.Count, Percentage: (double)d.Count / (double)totalFaceCount)).OrderBy(d => d.TemplateVersion);

            foreach (var distribution in orderedDistributions)
            {
                _logger.Info($"Version {distribution.TemplateVersion} represents {distribution.Percentage * 100}% of the total");
            }

            // Try to find a version that represents > 75% of the total
            foreach (var distribution in orderedDistributions)
            {
                // The test is strict, so exactly 75% does not qualify. At most one version can be
                // above 75%, so the ascending order changes only the order of the log lines.
                // Example: counts 80 for version 20 and 20 for version 24 give 0.8 and 0.2, so 20
                // is returned.
                if (distribution.Percentage > 0.75)
                {
                    _logger.Info($"Auto-selecting version '{distribution.TemplateVersion}' as the target version because it represents >75% of total template count");
                    return distribution.TemplateVersion;
                }
            }

            // Couldn't find a value, use the latest
            _logger.Info($"Unable to find a common version (all up to >75%), setting target version to the latest version, '24'");
            return 24;
        }

        /// <summary>
        /// Static overload for callers without an instance. It resolves the API itself and returns
        /// 24 when the distribution has no entries, without computing any shares.
        /// </summary>
        public static async Task<int> DetermineTargetTemplateVersion()
        {
            var _faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            var distributionResponse = await _faceRecognitionApi.GetTemplateDistribution();
            
            // Handle the 'no faces in database' case
            if (distributionResponse.Distribution.Count() == 0)
            {
                return 24;
            }

            var distributions = distributionResponse.GetFaceTemplateDistributions();
            return DetermineTargetTemplateVersion(distributions);
        }

        /// <summary>
        /// Starts the services first and only then turns on monitoring; it is called only after
        /// ShutdownServices in Execute.
        /// </summary>
        private void RestartServices(int taskId)
        {
            _logger.Debug("Restarting required services");
            _taskReportingService.ReportTextEvent(taskId, StringResources.Task_Report_RestartingRequiredServices, StringResources.Task_Category_Maintenance);
            _faceLocateSdkManager.StartServices();
            _faceLocateSdkManager.StartMonitoringServices();
        }


        /// <summary>
        /// Re-sync Faces
        /// </summary>
        private async Task ReconcileFaces(int taskId, List<string> facesToProcess)
        {
            // Count is read again on every pass because the list shrinks inside the loop. The
            // progress report therefore uses the current count, which can drop as sibling faces
            // are removed.
            for (var i = 0; i < facesToProcess.Count; i++)
            {
                _logger.Debug($"Reconciling faces - index: {i}, face count: {facesToProcess.Count}");
                _taskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_ReconcilingFaces, facesToProcess.Count, i + 1, StringResources.Task_Category_Maintenance);

                var faceExternalId = facesToProcess[i];
                var face = default(Face);
                var nordetiaImage = default(NordetiaImage);
                var nordetiaImageFile = default(ImageFile);
                var checkAllImageFiles = false;
                try
                {
                    // One scope covers the lookups and the deletions or version bump of one image,
                    // all saved together by the SaveChangesAsync call at the end of the block.
                    // Detection runs after the scope is disposed, using the image and file loaded
                    // inside it.
                    using (var dbContextScope = _dbContextScopeFactory.Create())
                    {
                        // Attempt to resolve the face
                        // This may return NULL if the Face has already been deleted from the prior processing we are doing in this loop
                        face = await _faceService.GetFaceWithExternalIdAsync(faceExternalId);
                        if (face is null)
                        {
                            _logger.Warn($"Unable to reconcile faceExternalId: {faceExternalId} because it could not be found in the database. This is most likely because it really never existed or because it has been cleaned up by auto-sync already.");
                            // The id was never queued for removal by a sibling face, so dropping
                            // it here shifts the rest of the list down by one; i steps back so
                            // the face that moves into slot i is still handled.
                            facesToProcess.Remove(faceExternalId);
                            // Together with the loop's i++, this makes the next pass read slot i
                            // again, which now holds the next id.
                            i--;
                            continue;
                        }

                        // BUG WORKAROUND: If a face Image File thumbnail failed to delete, then a 'clean up' later on in the processing 
                        // in this class will cause the face's NordetiaImageId to have a wire pointing to a face that no longer exists
                        if(face.NordetiaImageId is null)
                        {
                            _logger.Warn($"Unable to reconcile face (face external id = {faceExternalId}) because its NordetiaImageId is NULL. This means the face has a broken wire. Deleting it under assumption DB was corrupted.");
                            _faceService.Delete(face);
                            await dbContextScope.SaveChangesAsync();
                            // Same removal and index step-back as the not-found case: after the
                            // broken face is deleted and saved, the loop moves on to the id that
                            // shifts into slot i.
                            facesToProcess.Remove(faceExternalId);
                            i--;
                            continue;
                        }

                        var faces = await _faceService.GetFacesByNordetiaImage(face.NordetiaImageId.Value);
                        // Faces without an ExternalId are left out here, so they never affect the
                        // queue, but they are still in faces and are deleted by the branches
                        // below.
                        var externalIds = faces.Where(f => f.ExternalId != null).Select(f => f.ExternalId).ToArray();

                        _logger.Debug($"Found nordetia image that references face (face external id= {faceExternalId}) - NORDETIA image id = {face.NordetiaImageId.Value} - number of faces on image: {externalIds.Length}");

                        // Each face on the same image is handled through this one image, so its id
                        // is taken out of the queue. The index step-back keeps the loop from
                        // skipping an entry. Example: queue [a,b,c,d] with i=1 on b and siblings b
                        // and d. b sits at index 1, which is not past i, so i becomes 0 and the
                        // queue becomes [a,c,d]. d sits at index 2, so i stays 0 and the queue
                        // becomes [a,c]. The loop's i++ then lands on c.
                        foreach (var externalId in externalIds)
                        {
                            var removedIndex = facesToProcess.IndexOf(externalId);
                            if (removedIndex >= 0 && removedIndex <= i)
                            {
                                i--;
                            }
                            facesToProcess.Remove(externalId);
                        }

                        nordetiaImage = await _nordetiaImageService.GetNordetiaImageFiles(face.NordetiaImageId.Value);

                        // Bug workaround - nordetiaImage is null when the image file is no long on the file system (but why?)
                        if (nordetiaImage is null || !nordetiaImage.ImageFiles.Any())
                        {
                            _logger.Warn($"Unable to find NORDETIA image file associated with either face external id = {faceExternalId} or NORDETIA image id = {face.NordetiaImageId}. Deleting all faces that had referenced this image.");
                            // Deletes every face that references the image, including those
                            // without an ExternalId; the deletions are saved by the
                            // SaveChangesAsync call at the end of the scope.
                            foreach (var faceToDelete in faces)
                            {
                                _faceService.Delete(faceToDelete);
                            }
                        }
                        else
                        {
                            // Uses the first image file whose absolute path exists on disk and
                            // ignores the rest.
                            foreach (var nordetiaImageFile1 in nordetiaImage.ImageFiles)
                            {
                                if (File.Exists(nordetiaImageFile1.GetAbsoluteFilePath()))
                                {
                                    nordetiaImageFile = nordetiaImageFile1;
                                    break;
                                }
                            }

                            if (nordetiaImageFile is null)
                            {
                                _logger.Warn($"Unable to find image file on file system - NORDETIA image id = {nordetiaImage.Id}, nordetiaImage name = {nordetiaImage.Name}, faces.Count = {faces.Count}. Deleting all faces from the DB!");
                                foreach (var faceToDelete in faces)
                                {
                                    _faceService.Delete(faceToDelete);
                                }
                            }
                            else
                            {
                                _logger.Debug($"Found image on file system: {nordetiaImageFile.GetAbsoluteFilePath()} - re-initing version to blank version and re-processing!");
                                // Set the version to something that will fail so that the images will get re-detected for faces
                                nordetiaImage.Version = nordetiaImage.Version + 1;
                                checkAllImageFiles = true;
                            }
                        }

                        await dbContextScope.SaveChangesAsync();
                    }

                    if (checkAllImageFiles)
                    {
                        // Detection runs on the single file found on disk, and its result is
                        // passed with a Changed/Hash operation record to the image file processor.
                        var result = await _faceDetectionService.DetectFacesInImage(nordetiaImage, nordetiaImageFile);
                        var operationResult = new ImageFileOperationResult
                        {
                            NordetiaImage = nordetiaImage,
                            ImageFile = nordetiaImageFile,
                            OperationType = ImageFileOperationType.Changed,
                            ModificationType = ImageFileModificationType.Hash,
                        };
                        await _nordetiaImageFileProcessor.ProcessNordetiaImage(operationResult, result, false);
                    }
                }
                catch(Exception x)
                {
                    // A failure on one face is logged and the loop goes on to the next index.
                    // Changes not yet saved in that scope are not written, and any sibling ids
                    // already taken out of the queue stay out.
                    _logger.Error(x, $"An error occurred reconciling a Face (types: regeneration or deletion) - check logs for details!");
                }
            }
        }

        /// <summary>
        /// Queries the distribution again and logs the external ids of faces on each non-target
        /// version; nothing is returned or changed.
        /// </summary>
        private async Task VerifyDistribution(int targetVersion)
        {
            var templateDistribution = await _faceRecognitionApi.GetTemplateDistribution();
            var versionsToVerify = templateDistribution.GetFaceTemplateDistributions().Where(a => a.TemplateVersion != targetVersion).ToList();

            // NOTE: This loop is only for logging
            foreach (var versionToVerify in versionsToVerify)
            {
                var response = await _faceRecognitionApi.GetTemplateDistribution(versionToVerify.TemplateVersion);
                var externalIds = string.Join(",", response.Faces);
                _logger.Info($"After syncing faces, the following face external ids were detected as version '{versionToVerify.TemplateVersion}': {externalIds}");
            }
        }
    }
}
