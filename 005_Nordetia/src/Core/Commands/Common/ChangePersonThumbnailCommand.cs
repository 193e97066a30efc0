/*
 * Changes which thumbnail a person uses, as an undoable command, and reports the affected person
 * and faces to the entity change tracker. Execute loads the person in a write scope, remembers the
 * previous thumbnail id, saves the new one, and marks the person and the faces behind the old and
 * new thumbnails as modified before publishing. Undo restores the remembered id, or clears the
 * thumbnail when none was stored, then reloads the person read-only and marks the same faces. Undo
 * depends on Execute having run, since only Execute sets the remembered id.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class ChangePersonThumbnailCommand : UndoableCommand
    {
        /// <summary>
        /// The logger is static, so it is shared by every instance and created once.
        /// </summary>
        static ChangePersonThumbnailCommand()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        private Person person;
        private long personId;
        private long newThumbnailId;
        /// <summary>
        /// Null means the person had no thumbnail before Execute, which makes Undo clear the
        /// thumbnail rather than restore one.
        /// </summary>
        private long? oldThumbnailId;

        private IFaceService faceService;
        private IPeopleService peopleService;
        private readonly IRecentlyUsedPeopleService recentlyUsedPersonService;



        private static ILogger logger;

        /// <summary>
        /// Only ids are stored, so each run looks the person up fresh instead of reusing a stale
        /// entity.
        /// </summary>
        public ChangePersonThumbnailCommand(long personId, long newThumbnailId) : base()
        {
            this.faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            this.peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            this.recentlyUsedPersonService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();

            this.personId = personId;
            this.newThumbnailId = newThumbnailId;
        }

        /// <summary>
        /// Reports undo as possible whether or not Execute has run.
        /// </summary>
        public override async Task<bool> CanUndo()
        {
            return await Task.FromResult(true);
        }

        public override async Task Execute()
        {
            logger.Debug(nameof(Execute));

            // The check skips building the interpolated string when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"New person thumbnail: {this.personId}, {this.newThumbnailId}");
            }

            IEntityChangeTracker changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (IDbContextScope scope = this.DbContextScopeFactory.Create())
            {
                // get the current person
                this.person = await this.peopleService.FindAsync(this.personId);

                // set the new thumbnail id
                this.oldThumbnailId = this.person.ThumbnailId;
                // The previous id is read before this overwrite; reversing the order would make
                // Undo restore the new id.
                this.person.ThumbnailId = this.newThumbnailId;
                await this.peopleService.UpdateAsync(this.person);
                changeTracker.AddModifiedPerson(this.person);

                // also mark the old thumbnail's face and the new thumbnail's face as modified so they're in sync
                if (this.oldThumbnailId.HasValue)
                {
                    // A face may not exist for the old thumbnail id, hence the null check.
                    Face oldFace = await this.faceService.GetFaceByThumbnail(this.oldThumbnailId.Value);
                    if (oldFace != null)
                    {
                        changeTracker.AddModifiedFace(oldFace);
                    }
                }

                Face newFace = this.faceService.GetFaceByThumbnail(this.newThumbnailId).Result;
                changeTracker.AddModifiedFace(newFace);

                // Changes are saved before publishing, so the tracker publishes only after the
                // scope has committed.
                await scope.SaveChangesAsync();
            }

            await changeTracker.PublishChangesToDataProvider();

            if (person != null)
            {
                // The person is recorded as recently used after a successful change.
                this.recentlyUsedPersonService.AddPerson(person.Id, person.Name);
            }
        }

        public override async Task Redo()
        {
            // Execute reads the current thumbnail again as the old id. Example: thumbnail 5,
            // Execute(9) stores 5, Undo restores 5, Redo stores 5 again and sets 9.
            await Execute();
        }

        public override async Task Undo()
        {
            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // restore the previous thumbnail
            if (this.oldThumbnailId.HasValue)
            {
                await this.peopleService.UpdateThumbnail(this.personId, this.oldThumbnailId.Value);
            }
            else
            {
                // With no previous thumbnail, the person's thumbnail is set to null in its own
                // write scope.
                using (IDbContextScope writeScope = this.DbContextScopeFactory.Create())
                {
                    Person current = await this.peopleService.FindAsync(this.personId);
                    current.ThumbnailId = null;
                    await this.peopleService.UpdateAsync(current);
                    await writeScope.SaveChangesAsync();
                }
            }

            // The read-only scope only reloads the restored person so the tracker publishes its
            // current state. The update itself is done above.
            using (var scope = this.DbContextScopeFactory.CreateReadOnly())
            {
                var personTask = this.peopleService.FindAsync(this.personId);
                this.person = await personTask;
                changeTracker.AddModifiedPerson(this.person);
            }

            if (this.oldThumbnailId.HasValue)
            {
                var unknownFaceTask = this.faceService.GetFaceByThumbnail(this.oldThumbnailId.Value);
                Face unknownFace = unknownFaceTask.Result;
                if (unknownFace != null)
                {
                    changeTracker.AddModifiedFace(unknownFace);
                }
            }

            // The new thumbnail's face is marked too, since it no longer backs the person's
            // thumbnail.
            var affectedFace = this.faceService.GetFaceByThumbnail(this.newThumbnailId).Result;
            changeTracker.AddModifiedFace(affectedFace);

            await changeTracker.PublishChangesToDataProvider();
        }
    }
}
