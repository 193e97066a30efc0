/*
 * Rebuilds the face thumbnail store from scratch. It stops background jobs, backs up the thumbnail
 * database file, deletes it and lets migrations recreate an empty one. It then regenerates a
 * scaled thumbnail for every face, in pages of 25, and points each person at the new thumbnail of
 * the face that held their old one. The person-to-face pairs are captured before regeneration,
 * because afterwards the old thumbnail ids no longer match any face. If a step throws, faces
 * already given new ids are set back through the recorded restore actions and the backup file is
 * copied back. Background jobs are restarted in the finally block on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NLog;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Special
{
	[Obsolete("No longer used. This command appears to have issues with some users reporting face/person mismatches after execution")]
	public class RebuildFaceThumbnailsCommand : UndoableCommand
	{
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Pairs a person with the face whose thumbnail id equalled the person's thumbnail id
        /// before the rebuild, so the person can later take that face's regenerated thumbnail id.
        /// </summary>
        private class PersonThumb
        {
            public long PersonId { get; set; }
            public long PrimaryFaceId { get; set; }
        }


        /// <summary>
        /// Resolved once from the MvvmCross IoC container in the constructor and used by Execute.
        /// </summary>
        private IBackgroundJobManagerService backgroundJobManagerService;
        private IFaceService faceService;
        private IPeopleService peopleService;
        private IThumbnailService thumbnailService;

        public RebuildFaceThumbnailsCommand()
        {
            backgroundJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
            faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
        }

        /// <summary>
        /// The command cannot be undone: Undo and Redo below return a completed task and do
        /// nothing.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            // Jobs are stopped before the thumbnail file is copied and deleted, and the finally
            // block starts them again.
            await Task.Run(async () =>
            {
                await backgroundJobManagerService.Stop();
            });

            try
            {
                // The cast to the concrete DbContextFactory is needed to reach DbFolderPath; for
                // any other implementation `as` yields null and the next line throws before the
                // backup starts.
                DbContextFactory dbFactory = Mvx.IoCProvider.Resolve<IDbContextFactory>() as DbContextFactory;
                string nordetiaThumbsDbFilePath = Path.Combine(dbFactory.DbFolderPath, "ttpthumbs.db");
                string backupThumbsDbFilePath = Path.Combine(dbFactory.DbFolderPath, "ttpthumbs.db.bak");
                // Keyed by face id; each action writes back the thumbnail id that face had before
                // regeneration. It is filled page by page and replayed only in the catch block.
                Dictionary<long, Action<Face>> faceRestores = new Dictionary<long, Action<Face>>();
                try
                {
                    // delete preexisting backup if one exists
                    if (File.Exists(backupThumbsDbFilePath))
                        IOUtilities.DeleteFile(backupThumbsDbFilePath);

                    // Copy thumbs db first
                    File.Copy(nordetiaThumbsDbFilePath, backupThumbsDbFilePath);

                    // If the delete fails the rebuild is abandoned: the backup copy stays on disk,
                    // and the finally block still restarts jobs.
                    if (!IOUtilities.DeleteFile(nordetiaThumbsDbFilePath))
                    {
                        logger.Warn("Unable to delete thumbs db!");
                        return;
                    }
			
                    // we need to create a new db..
                    using (IDbContextReadOnlyScope dbContextScope = DbContextScopeFactory.CreateReadOnly())
                    {
                        // Because the file was just deleted, migrations are pending here, and
                        // applying them creates the empty schema in a new file.
                        ThumbsDataContext thumbsContext = dbContextScope.DbContexts.Get<ThumbsDataContext>();
                        if (!thumbsContext.AllMigrationsApplied())
                        {
                            thumbsContext.ApplyPendingMigrations();
                        }
                    }

                    // This must run before regeneration, since the match relies on person and face
                    // still sharing the old thumbnail id.
                    List<PersonThumb> peopleThumbs = new List<PersonThumb>();
                    // Remeber thumbnail ids for our people
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        foreach (Person person in peopleService.GetQueryable())
                        {
                            if (person.ThumbnailId.HasValue)
                            {
                                // No ordering is applied, so with several matching faces whichever
                                // comes first is used. People without a thumbnail id or without a
                                // matching face are not recorded and keep their old id.
                                Face face = faceService.GetQueryable().FirstOrDefault(f => (f.PersonId == person.Id) && (f.ThumbnailId == person.ThumbnailId)); // get the first face that we come accross with the same thumbnail.
                                if (face != null)
                                {
                                    peopleThumbs.Add(new PersonThumb()
                                    {
                                        PersonId = person.Id,
                                        PrimaryFaceId = face.Id
                                    });
                                }
                            }
                        }
                    }

                    // Regenerate thumbs for faces
                    int loopCounter = 0;
                    // Page size. For example, loopCounter 2 gives Skip(50).Take(25), the 51st to
                    // 75th faces by Id. Ordering by Id keeps the pages stable, since only
                    // ThumbnailId is changed.
                    int numFaces = 25;
                    bool bContinue = true;
                    while (bContinue)
                    {
                        // Each page gets its own tracker and scope, so changes are saved and
                        // published page by page. After a failure midway the catch block sets the
                        // faces of the earlier, committed pages back.
                        IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                        using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
                        {
                            List<Face> faces = await faceService.GetQueryable()
                                .Include(f => f.NordetiaImage)
                                .ThenInclude(t => t.ImageFiles)
                                .OrderBy(f => f.Id)
                                .Skip(loopCounter * numFaces)
                                .Take(numFaces)
                                .ToListAsync();

                            // The loop ends on the first empty page; with no faces at all it exits
                            // after publishing an empty tracker.
                            if (!faces.Any())
                                bContinue = false;
                            else
                            {
                                foreach (Face face in faces)
                                {
                                    // ImageFiles.First() throws for an image with no files, which
                                    // sends the whole run to the catch block.
                                    Thumbnail thumbnail = thumbnailService.GenerateScaledFaceThumbnail(face.NordetiaImage, face.NordetiaImage.ImageFiles.First(), face);
                                    await thumbnailService.SaveThumbnail(thumbnail);

                                    // The old id is copied into a per-iteration local before it is
                                    // overwritten, so the closure restores the prior value rather
                                    // than the new one.
                                    var originalThumbnailId = face.ThumbnailId;
                                    faceRestores[face.Id] = f => f.ThumbnailId = originalThumbnailId;
                                    face.ThumbnailId = thumbnail.Id;
                                    faceService.Update(face);
                                    entityChangeTracker.AddModifiedFace(face);
                                }

                                // The page counter advances only after the page is saved, so a
                                // failed save does not skip to the next page.
                                await dbContextScope.SaveChangesAsync();
                                loopCounter++;
                            }
                        }

                        // Changes are published after the scope is disposed, once per page.
                        await entityChangeTracker.PublishChangesToDataProvider();
                    }

                    // set people with the thumbnail of their primary face
                    using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
                    {
                        // By now each face's ThumbnailId holds its regenerated id, which the
                        // person is given below.
                        IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                        foreach (PersonThumb personThumb in peopleThumbs)
                        {
                            // A person or face no longer found makes the property access throw,
                            // which goes to the catch block.
                            Person person = peopleService.Find(personThumb.PersonId);
                            Face face = faceService.Find(personThumb.PrimaryFaceId);

                            person.ThumbnailId = face.ThumbnailId;
                            entityChangeTracker.AddModifiedPerson(person);
                            peopleService.Update(person);
                        }
                        await dbContextScope.SaveChangesAsync();
                        await entityChangeTracker.PublishChangesToDataProvider();
                    }

                    // Success path: the backup is no longer needed.
                    IOUtilities.DeleteFile(backupThumbsDbFilePath);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unexpected error occurred while rebuilding the thumbnail db..");

                    // restore backup
                    try
                    {
                        // Face rows already saved with new thumbnail ids are set back to their
                        // previous ids before the thumbnail file is restored.
                        using (IDbContextScope revertScope = DbContextScopeFactory.Create())
                        {
                            IEntityChangeTracker revertTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                            // Faces whose row is no longer found are skipped; the others get their
                            // original thumbnail id back and are published as modified.
                            foreach (KeyValuePair<long, Action<Face>> restore in faceRestores)
                            {
                                Face face = faceService.Find(restore.Key);
                                if (face == null)
                                    continue;
                                restore.Value(face);
                                faceService.Update(face);
                                revertTracker.AddModifiedFace(face);
                            }
                            await revertScope.SaveChangesAsync();
                            await revertTracker.PublishChangesToDataProvider();
                        }

                        // The partly rebuilt file is replaced by the backup, and the backup is
                        // then removed.
                        IOUtilities.DeleteFile(nordetiaThumbsDbFilePath);
                        File.Copy(backupThumbsDbFilePath, nordetiaThumbsDbFilePath);
                        IOUtilities.DeleteFile(backupThumbsDbFilePath);
                    }
                    catch (Exception iex)
                    {
                        // A failure while restoring is only logged; the exception is not rethrown.
                        logger.Error(iex, "Unable to restore backup thumbs db!");
                    }
                }
            }
            finally
            {
                // Runs after the early return as well as after success or failure.
                backgroundJobManagerService.Start();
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
