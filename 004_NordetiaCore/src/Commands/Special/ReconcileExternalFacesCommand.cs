/*
 * Removes the link between local faces and the face recognition SDK when the SDK no longer knows
 * the linked face. Execute stops the background job manager. It then pages through faces that have
 * an ExternalId and meet the minimum suggestion quality, ten at a time in Id order, and asks the
 * SDK for those ids. When the counts differ, each face the SDK did not return has its ExternalId
 * cleared and its Source set to Manual. Each batch is saved in its own scope and published before
 * the next query, and a finally block restarts the job manager whatever happens.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using Zejji.Entity;
using MvvmCross;

namespace Nordetia.Core.Commands.Special
{
    public class ReconcileExternalFacesCommand : UndoableCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        private IBackgroundJobManagerService backgroundJobManagerService
            = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
        private IFaceRecognitionApi faceRecognitionApi
            = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
        private IFaceService faceService
            = Mvx.IoCProvider.Resolve<IFaceService>();
        private ISettingsService settingsService
            = Mvx.IoCProvider.Resolve<ISettingsService>();
        /// <summary>
        /// Reconciliation cannot be reversed, so Undo and Redo do nothing.
        /// </summary>
        public override Task<bool> CanUndo() => Task.FromResult(false);

        public override async Task Execute()
        {
            logger.Trace($"Execute() Begin");

            // Stop the Background job manager
            await Task.Run(async () => { await backgroundJobManagerService.Stop(); });
            // Everything after the stop runs inside this try, so the finally restarts the job
            // manager even if resolving services or a batch throws.
            try
            {
                DbContextFactory dbContextFactory = Mvx.IoCProvider.Resolve<IDbContextFactory>() as DbContextFactory;

                try
                {
                    // Faces with a null Quality are kept, as well as those at or above this
                    // threshold.
                    float minFaceQuality = this.settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

                    int loopCounter = 0;
                    // skipCount is the query offset: the number of already checked faces that
                    // still match the filter.
                    int skipCount = 0;
                    // Batch size for each query and for each SDK lookup.
                    int numFaces = 10;
                    bool bContinue = true;

                    while (bContinue)
                    {
                        // Resolved anew on every pass; the faces modified in this batch are added
                        // to it and published only after the scope is disposed.
                        IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                        using (IDbContextScope scope = DbContextScopeFactory.Create())
                        {
                            logger.Debug($"Loop iteration: {loopCounter}");

                            // Get a list of all faces with an external ID (which should only be faces identified by the face recognition SDK)
                            var faces = await faceService.GetQueryable()
                                .Where(f => !string.IsNullOrEmpty(f.ExternalId) && (f.Quality == null || f.Quality >= minFaceQuality))
                                .OrderBy(f => f.Id)
                                .Skip(skipCount) // Exclude items already processed
                                .Take(numFaces)
                                .ToListAsync();

                            // An empty page ends the loop, but publishing still runs once more for
                            // this final pass.
                            if (!faces.Any())
                            {
                                logger.Debug($"No faces remaining. Exiting..");

                                bContinue = false; 
                            }
                            else
                            {
                                var dbFaceIds = faces.Select(f => f.ExternalId);

                                // Now fetch the corresponding faces from the sdk that match the face ids
                                var sdkFaces = await faceRecognitionApi.GetFaces(dbFaceIds.ToArray());

                                logger.Debug($"Db Face Count: {faces.Count}; sdk Face Count: {sdkFaces.Length}");

                                // Counts the faces cleared in this batch. The per-face check runs
                                // only when the SDK returned a different number of faces than were
                                // asked for, so equal counts are taken as fully consistent.
                                int resetCount = 0;

                                // Get a list of external ids that the sdk knows about
                                if (sdkFaces.Length != faces.Count)
                                {
                                    var sdkFaceIds = sdkFaces.Select(f => f.FaceId);

                                    // Identify inconsistent items and resolve them
                                    foreach (var dbFace in faces)
                                    {
                                        // A face whose ExternalId the SDK did not return is
                                        // unlinked; clearing ExternalId also drops it out of the
                                        // query filter for later batches.
                                        if (!sdkFaceIds.Contains(dbFace.ExternalId))
                                        {
                                            logger.Debug($"Resetting local face id {dbFace.Id} with external Id {dbFace.ExternalId}");

                                            dbFace.ExternalId = null;
                                            dbFace.Source = FaceSource.Manual;

                                            faceService.Update(dbFace);

                                            entityChangeTracker.AddModifiedFace(dbFace);

                                            resetCount++;
                                        }
                                    }
                                }
                                else
                                {
                                    logger.Debug($"All faces were consistent with sdk faces");
                                }

                                // Worked offset: a batch of 10 with 3 reset adds 7 to skipCount.
                                // The 3 reset faces no longer have an ExternalId, so the next
                                // query skips exactly the 7 that still match and starts at the
                                // first unseen face.
                                logger.Trace($"Loop iteration completed");

                                // Persist local face changes
                                await scope.SaveChangesAsync();

                                // Reset faces no longer match the query, so only skip the ones that still do
                                skipCount += faces.Count - resetCount;

                                loopCounter++;
                            }
                        }

                        // Notify other application parts of the modified data
                        await entityChangeTracker.PublishChangesToDataProvider();
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors end the loop and are only logged, so Execute completes normally;
                    // batches saved before the failure stay saved.
                    logger.Error(ex, "An unexpected error occurred while reconciling the sdk faces..");
                }
            }
            finally
            {
                // Start the background job manager
                this.backgroundJobManagerService.Start();
            }
        }

        public override Task Redo()
        {
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            return Task.CompletedTask;
        }
    }
}
