/*
 * Pages through stored faces that have an external ID and either no quality score or one at least
 * the configured minimum, asks the face recognition API which of those IDs it still knows, and
 * turns faces it no longer returns into manual faces without an external ID. Execute stops
 * background jobs first and then reads faces in pages of ten ordered by Id. Each page's edits are
 * saved in their own context scope, and the modified faces are published after that scope closes.
 * Errors during the scan are logged rather than thrown, and background jobs are restarted in a
 * finally block in every case.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Special
{
    /// <summary>
    /// Not undoable: CanUndo reports false and Undo and Redo do nothing, so running it is a one-way
    /// change to face data.
    /// </summary>
    public class ReconcileExternalFacesCommand : UndoableCommand
    {
        static ILogger Logger = LogManager.GetCurrentClassLogger();

        readonly IBackgroundJobManagerService jobManagerService;
        readonly IFaceRecognitionApi faceRecognitionApi;
        readonly IFaceService faceService;
        readonly ISettingsService settingsService;

        public ReconcileExternalFacesCommand()
        {
            jobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
            faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
        }

        public override Task<bool> CanUndo() => Task.FromResult(false);

        public override async Task Execute()
        {
            Logger.Trace("Enter");

            // Background jobs are stopped before any face is read or changed, so they do not work
            // on faces while external IDs are being cleared; the outer finally restarts them even
            // if the scan throws.
            await Task.Run(StopJobs);

            try
            {
                var dbContextFactory = Mvx.IoCProvider.Resolve<IDbContextFactory>() as DbContextFactory;

                try
                {
                    // Faces with a null Quality are still checked; only faces with a known quality
                    // below this setting are left out of the scan.
                    var minimumQualityScore = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

                    const int PageSize = 10;

                    var page = 0;
                    var skip = 0;
                    var changesToMake = true;

                    // Loops until a query past the faces already checked returns nothing.
                    while (changesToMake)
                    {
                        // Faces changed in this page are recorded here and published after the
                        // scope below has saved and been disposed.
                        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

                        // Avoid wasting memory dangling handles to DBContext and any entity in its cache
                        using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                        {
                            Logger.Debug($"reading page {page}");

                            // Ordering by Id keeps Skip/Take paging stable. Skip counts only the
                            // faces already checked that are still in the filtered set.
                            var facesWithExternalId = await faceService.GetQueryable()
                                .Where(f => !string.IsNullOrEmpty(f.ExternalId) && (f.Quality == null || f.Quality >= minimumQualityScore))
                                .OrderBy(p => p.Id).Skip(skip).Take(PageSize)
                                .ToListAsync();

                            if (!facesWithExternalId.Any())
                            {
                                Logger.Debug("no more pages to look at");
                                changesToMake = false;
                            }
                            else
                            {
                                var externalIds = facesWithExternalId.Select(f => f.ExternalId);

                                var facesFromFacerec = await faceRecognitionApi.GetFaces(externalIds.ToArray());

                                Logger.Debug($"obtained {facesWithExternalId.Count} from EF, {facesFromFacerec.Length} from API");

                                // Faces are looked at one by one only when the API returned a
                                // different number of faces than were requested; an equal count is
                                // taken to mean the whole page is still known.
                                if (facesFromFacerec.Length != facesWithExternalId.Count)
                                {
                                    var faceRecIds = facesFromFacerec.Select(f => f.FaceId);

                                    foreach (var faceEntity in facesWithExternalId)
                                    {
                                        if (!faceRecIds.Contains(faceEntity.ExternalId))
                                        {
                                            Logger.Debug($"target face with id '{faceEntity.Id}' and externalId '{faceEntity.ExternalId}' not present in the api response - resetting");
                                            // Clearing ExternalId drops this face out of the
                                            // query's filter, which is why the skip count below
                                            // leaves it out.
                                            faceEntity.ExternalId = null;
                                            faceEntity.Source = FaceSource.Manual;
                                            faceService.Update(faceEntity);

                                            entityChangeTracker.AddModifiedFace(faceEntity);
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Debug("all face found in facerec, so skip this page and go to next page");
                                }

                                Logger.Trace("about to save the ef changes");

                                await dbContextScope.SaveChangesAsync();

                                // i.e. move onto the next page of results
                                page++;
                                // For example, a page of 10 where 3 faces were reset adds 7: the
                                // next query no longer matches those 3, so skipping 7 lands just
                                // after the last checked face still in the filter.
                                skip += facesWithExternalId.Count(f => !string.IsNullOrEmpty(f.ExternalId));
                            }
                        }

                        await entityChangeTracker.PublishChangesToDataProvider();
                    }
                }
                catch (Exception e)
                {
                    // Swallowed after logging, so Execute completes normally and the finally still
                    // restarts background jobs.
                    Logger.Error(e, "Can't reconcile faces");
                }
            }
            finally
            {
                jobManagerService.Start();
            }
        }

        public override Task Redo() => Task.CompletedTask;
        public override Task Undo() => Task.CompletedTask;

        async Task StopJobs()
        {
            await jobManagerService.Stop();
        }
    }
}
