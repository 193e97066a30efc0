/*
 * Regenerates every face thumbnail into a fresh thumbnail database and then points people at the
 * new thumbnails. Execute stops background jobs and copies the thumbs database to a backup path.
 * It then deletes the live file, applies migrations and records which face each person's thumbnail
 * came from. Next it pages through all faces, regenerating and saving thumbnails, and finally
 * copies each matched face's new thumbnail id onto its person. On failure it replays the recorded
 * per-face restores and copies the backup file back, and the finally block restarts jobs once the
 * outer try is entered.
 */
using EntityFrameworkCore.DbContextScope;

using Microsoft.EntityFrameworkCore;

using NLog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository;
using Nordetia.Repository.Models;


namespace Nordetia.Core.Commands.Special {
    [Obsolete("No longer used. This command appears to have issues with some users reporting face/person mismatches after execution")]
    public class RebuildFaceThumbnailsCommand : UndoableCommand {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once from the MvvmCross container in the constructor; jobsService is stopped
        /// before the rebuild and started again after it.
        /// </summary>
        private IBackgroundJobManagerService jobsService;
        private IFaceService faceService;
        private IPeopleService peopleService;
        private IThumbnailService thumbnailService;


        public RebuildFaceThumbnailsCommand() : base() {
            jobsService = MvvmCross.Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
            faceService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceService>();
            peopleService = MvvmCross.Mvx.IoCProvider.Resolve<IPeopleService>();
            thumbnailService = MvvmCross.Mvx.IoCProvider.Resolve<IThumbnailService>();
        }



        /// <summary>
        /// Undo is not offered, so Undo and Redo below do nothing.
        /// </summary>
        public override Task<bool> CanUndo() {
            return Task.FromResult(false);
        }

        public override async Task Execute() {
            // Stop all the background jobs so they do not interfere with this command
            await Task.Run(async () => {
                await StopJobs();
            });

            // The outer try exists so the finally restarts jobs whether the rebuild succeeds,
            // returns early or throws; an exception from StopJobs happens before it and leaves
            // jobs stopped.
            try {
                // The cast to the concrete DbContextFactory gives access to DbFolderPath and the
                // file name constants; if another factory type is registered the result is null
                // and the next line throws into the finally.
                DbContextFactory dbContextFactory = MvvmCross.Mvx.IoCProvider.Resolve<IDbContextFactory>() as DbContextFactory;
                // dbLocation is the live thumbs database, and dbLocationOriginal is the backup
                // copy taken before the live file is deleted and restored from on failure.
                var dbLocation = Path.Combine(dbContextFactory.DbFolderPath, DbContextFactory.ThumbsDatabaseFilenameHack);
                var dbLocationOriginal = Path.Combine(dbContextFactory.DbFolderPath, DbContextFactory.ThumbsDatabaseFilename);
                // Puts each processed face back on the thumbnail id it had before regeneration.
                List<Action<IEntityChangeTracker>> faceThumbnailRestores = new List<Action<IEntityChangeTracker>>();

                try {
                    // A leftover backup is removed first because File.Copy without overwrite
                    // throws when the target already exists.
                    if (File.Exists(dbLocationOriginal)) {
                        IOUtilities.DeleteFile(dbLocationOriginal, 5);
                    }

                    File.Copy(dbLocation, dbLocationOriginal);
                    // If the live file cannot be deleted the rebuild is abandoned; the backup copy
                    // stays on disk and the finally still restarts jobs.
                    if (!IOUtilities.DeleteFile(dbLocation, 5)) {
                        logger.Warn("Unable to delete thumbs database while attempting to reset it before rebuilding face thumbnails");
                        return;
                    }

                    using (var scope = DbContextScopeFactory.CreateReadOnly()) {
                        var ctx = scope.DbContexts.Get<ThumbsDataContext>();

                        // Runs before any thumbnail is saved so the new file has the current
                        // schema.
                        if (!ctx.AllMigrationsApplied()) {
                            ctx.ApplyPendingMigrations();
                        }
                    }

                    // Built before faces are regenerated, because afterwards a person's old
                    // ThumbnailId no longer matches any face; a person gets a pair only if one of
                    // their faces shares that id, and the first such face is used.
                    List<PersonFacePair> personThumbnails = new List<PersonFacePair>();

                    using (var scope = DbContextScopeFactory.CreateReadOnly()) {
                        foreach (var person in peopleService.GetQueryable()) {
                            if (person.ThumbnailId != null) {
                                var face = faceService.GetQueryable().FirstOrDefault(x => x.PersonId == person.Id && x.ThumbnailId == person.ThumbnailId);

                                if (face != null) {
                                    var pair = new PersonFacePair() { PersonId = person.Id };
                                    pair.SetFaceId(face.Id);
                                    personThumbnails.Add(pair);
                                }
                            }
                        }
                    }

                    // Pages of 25 ordered by Id, so page index 2 skips 50 faces and takes faces 51
                    // to 75. The loop changes ThumbnailId but adds or removes no faces, so Id
                    // order keeps the pages stable.
                    var index = 0;
                    var batchSize = 25;
                    var moreFacesToLoad = true;

                    while (moreFacesToLoad) {
                        // A fresh tracker for each batch, published only after the scope has saved
                        // so the changes it reports are already stored.
                        IEntityChangeTracker changeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

                        using (var scope = DbContextScopeFactory.Create()) {
                            // The image and its files are included because generation reads the
                            // first image file; a face whose image has no files makes First()
                            // throw and sends control to the catch.
                            var faces = await faceService.GetQueryable().Include(x => x.NordetiaImage).ThenInclude(x => x.ImageFiles).OrderBy(x => x.Id).Skip(index * batchSize).Take(batchSize).ToListAsync();

                            if (!faces.Any()) {
                                moreFacesToLoad = false;
                            } else {
                                foreach (var face in faces) {
                                    Thumbnail thumbnail = thumbnailService.GenerateScaledFaceThumbnail(face.NordetiaImage, face.NordetiaImage.ImageFiles.First(), face);
                                    // The closure captures the face id and its thumbnail id from
                                    // before regeneration. It is added before the new thumbnail is
                                    // saved, so the catch can reset this face even if a later step
                                    // of the batch fails.
                                    var restoreFaceId = face.Id;
                                    var originalThumbnailId = face.ThumbnailId;
                                    faceThumbnailRestores.Add(tracker => {
                                        var restoreFace = faceService.Find(restoreFaceId);
                                        restoreFace.ThumbnailId = originalThumbnailId;
                                        faceService.Update(restoreFace);
                                        tracker.AddModifiedFace(restoreFace);
                                    });
                                    await thumbnailService.SaveThumbnail(thumbnail);

                                    face.ThumbnailId = thumbnail.Id;
                                    faceService.Update(face);
                                    changeTracker.AddModifiedFace(face);
                                }

                                await scope.SaveChangesAsync();

                                // The index advances only after a non-empty page is saved; an
                                // empty page ends the loop.
                                index++;
                            }
                        }

                        await changeTracker.PublishChangesToDataProvider();
                    }

                    // Each recorded person takes the new thumbnail id of the face that matched
                    // their old one, in a single scope and save.
                    using (var scope = DbContextScopeFactory.Create()) {
                        IEntityChangeTracker changeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

                        foreach (var thumbnail in personThumbnails) {
                            var person = peopleService.Find(thumbnail.PersonId);
                            var face = faceService.Find(thumbnail.GetFaceId());

                            person.ThumbnailId = face.ThumbnailId;

                            changeTracker.AddModifiedPerson(person);
                            peopleService.Update(person);
                        }

                        await scope.SaveChangesAsync();
                        await changeTracker.PublishChangesToDataProvider();
                    }

                    // Clean up
                    IOUtilities.DeleteFile(dbLocationOriginal, 5);
                } catch (Exception ex) {
                    logger.Error(ex, "Error while rebuilding face thumbnails");

                    // Faces saved in earlier batches point at ids from the discarded store
                    try {
                        // All restores share one scope and one save; if they fail, the error is
                        // logged and the file copy below is still attempted.
                        IEntityChangeTracker restoreTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

                        using (var scope = DbContextScopeFactory.Create()) {
                            foreach (var restore in faceThumbnailRestores) {
                                restore(restoreTracker);
                            }

                            await scope.SaveChangesAsync();
                        }

                        await restoreTracker.PublishChangesToDataProvider();
                    } catch (Exception ex3) {
                        logger.Error(ex3, "Error while restoring face thumbnail ids");
                    }

                    // Copy the un-modified db if there is an issue
                    try {
                        // Deletes the partly rebuilt file, puts the backup back under the live
                        // name, then removes the backup.
                        IOUtilities.DeleteFile(dbLocation, 5);
                        File.Copy(dbLocationOriginal, dbLocation);
                        IOUtilities.DeleteFile(dbLocationOriginal, 5);
                    } catch (Exception ex2) {
                        logger.Error(ex2, "Error while cleaning up the working copy of the thumbs DB");
                    }
                }
            } finally {
                // Restart the background jobs
                jobsService.Start();
            }
        }

        public override Task Redo() {
            return Task.CompletedTask;
        }

        public override Task Undo() {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Links a person to the face whose thumbnail they used, carried from the read-only scan to
        /// the final update of people.
        /// </summary>
        private class PersonFacePair {
            private long faceId;

            public long PersonId { get; set; }

            public long GetFaceId() {
                return faceId;
            }

            public void SetFaceId(long value) {
                faceId = value;
            }
        }

        /// <summary>
        /// Awaited through Task.Run in Execute, so jobs have stopped before any database file is
        /// touched.
        /// </summary>
        private async Task StopJobs() {
            await jobsService.Stop();
        }
    }
}
