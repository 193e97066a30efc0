/*
 * Soft-deletes each face that the face service reports as saved for later, all inside one database
 * context scope. For each face it finds, it registers the linked person once with the change
 * tracker, clears the face's person link and flags, and queues the face's external id. After the
 * loop it saves the changes in one call, tells the tracker about the faces and publishes them. It
 * then deletes the queued external ids from the face recognition service. The command cannot be
 * undone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands
{
    public class DeleteAllSavedForLaterCommand : UndoableCommand
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Person ids already registered with the change tracker during Execute, so a person shared
        /// by several faces is looked up and reported only once.
        /// </summary>
        private readonly ISet<long> _dummyPersonIds;
        /// <summary>
        /// External ids of the deleted faces, sent to the recognition service only after the local
        /// save has completed.
        /// </summary>
        private IList<string> _processedFaceExternalIds;


        private IFaceService _faceService;
        private IPeopleService _peopleService;
        private IFaceRecognitionService _faceRecognitionService;

        public DeleteAllSavedForLaterCommand(
            )
        {
            _dummyPersonIds = new HashSet<long>();
            _processedFaceExternalIds = new List<string>();
            _faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            _peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
        }


        /// <summary>
        /// Undo is never offered, which is why Undo and Redo below do nothing.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            // SaveChangesAsync on this scope is called once, after the loop, to commit the face
            // updates made inside it.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var faceIds = await _faceService.GetAllSavedForLaterFaceIds();
                foreach (var faceId in faceIds)
                {
                    var face = await _faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        Logger.Warn("Failed to find face with id {0}", faceId);
                        continue;
                    }

                    var dummyPersonId = face.PersonId;

                    if (dummyPersonId.HasValue)
                    {
                        // The person is registered here because the face's PersonId is cleared
                        // just below and the link could no longer be read afterwards.
                        await RemoveFaceFromPersonPool(entityChangeTracker, _peopleService, dummyPersonId.Value);
                    }


                    face.PersonId = null;
                    face.SuggestionCandidate = false;
                    face.Deleted = true;
                    face.SavedForLater = false;
                    await _faceService.UpdateAsync(face, false);

                    if (!string.IsNullOrEmpty(face.ExternalId))
                        _processedFaceExternalIds.Add(face.ExternalId);
                }

                // The order matters: save locally, then record and publish the changes, then
                // delete remotely. If the save throws, no external ids are deleted.
                if (faceIds.Any())
                {
                    Logger.Debug($"Changed {faceIds.Length} faces");

                    await dbContextScope.SaveChangesAsync();
                    entityChangeTracker.AddSavedForLaterFaces(faceIds);
                    await entityChangeTracker.PublishChangesToDataProvider();
                    if (_processedFaceExternalIds.Count > 0)
                    {
                        await _faceRecognitionService.DeleteFaces(_processedFaceExternalIds.ToArray());
                    }
                }
                else
                {
                    Logger.Debug("No faces to change");
                }
            }
        }

        private async Task RemoveFaceFromPersonPool(IEntityChangeTracker entityChangeTracker,
            IPeopleService peopleService, long? dummyPersonId)
        {
            // For example, with three faces linked to person 7, the first call fetches and
            // registers person 7. The other two calls find 7 in the set and do nothing.
            if (dummyPersonId.HasValue && !_dummyPersonIds.Contains(dummyPersonId.Value))
            {
                var dummyPerson = await peopleService.FindAsync(dummyPersonId.Value);

                entityChangeTracker.AddModifiedPerson(dummyPerson);
                entityChangeTracker.AddOrphanedPersonId(dummyPerson.Id);
                entityChangeTracker.AddModifiedTrackedPerson(dummyPerson);

                _dummyPersonIds.Add(dummyPersonId.Value);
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
