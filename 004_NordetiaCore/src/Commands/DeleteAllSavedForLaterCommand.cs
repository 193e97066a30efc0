/*
 * Marks every face flagged as saved-for-later as deleted in the local store, detaches it from its
 * person, then publishes the change and removes the matching faces from the remote recognition
 * service. Execute makes all local edits inside one database scope and saves once, registering
 * each linked person with the change tracker through ClearExistingPerson. Publishing and remote
 * deletion run only after that scope is disposed, and only when any ids were found. The command
 * cannot be undone, so Undo and Redo do nothing.
 */
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;

namespace Nordetia.Core.Commands
{
    public class DeleteAllSavedForLaterCommand : UndoableCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Person ids already handed to the change tracker, so a person shared by several faces is
        /// registered only once per command instance.
        /// </summary>
        private readonly ISet<long> clearedPeople = new HashSet<long>();
        private IFaceService faceService;
        private IPeopleService peopleService;
        private IFaceRecognitionService faceRecognitionService;
        /// <summary>
        /// External ids gathered during the loop and sent to the recognition service in one call at
        /// the end.
        /// </summary>
        private IList<string> externalFacesToDelete = new List<string>();

        public DeleteAllSavedForLaterCommand()
        {
            faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var savedForLaterFaces = Array.Empty<long>();
            
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // A listed id whose face is missing is logged and skipped, but it still counts in
                // the logged total and in the ids given to the tracker.
                savedForLaterFaces = await faceService.GetAllSavedForLaterFaceIds();

                foreach (var faceId in savedForLaterFaces)
                {
                    var face = await faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        logger.Warn("!! Warning !! FaceId: {0} was requested for deletion but was not found in the local db", faceId);
                        continue;
                    }

                    if (face.PersonId.HasValue)
                        await ClearExistingPerson(entityChangeTracker, peopleService, face.PersonId.Value);

                    // The person link is cleared only after ClearExistingPerson has used it;
                    // swapping the order would lose the id.
                    face.PersonId = null;
                    face.SuggestionCandidate = false;
                    face.Deleted = true;
                    face.SavedForLater = false;
                    await faceService.UpdateAsync(face, false);

                    if (!string.IsNullOrEmpty(face.ExternalId))
                        externalFacesToDelete.Add(face.ExternalId);
                }

                if (savedForLaterFaces.Any())
                {
                    logger.Debug($"Updated all {savedForLaterFaces.Length} Saved For Later faces as Deleted...");
                    // A single save commits every face update together; with no ids, nothing is
                    // saved or tracked.
                    await dbContextScope.SaveChangesAsync();
                    entityChangeTracker.AddSavedForLaterFaces(savedForLaterFaces);
                }
                else
                {
                    logger.Debug("There was no Saved For Later faces to delete...");
                }
            }

            // Example: three saved faces, two with external ids, give one save, one publish and
            // one DeleteFaces call with two ids.
            if (savedForLaterFaces.Any())
            {
                await entityChangeTracker.PublishChangesToDataProvider();
                if (externalFacesToDelete.Count > 0)
                    await faceRecognitionService.DeleteFaces(externalFacesToDelete.ToArray());
            }
        }

        private async Task ClearExistingPerson(
            IEntityChangeTracker entityChangeTracker, 
            IPeopleService peopleService, 
            long? dummyPersonId)
        {
            // Execute passes only present values, so in practice only the duplicate check decides.
            if (dummyPersonId is not null && !clearedPeople.Contains(dummyPersonId.Value))
            {
                // find again incase versions are out of sync...
                var dummyPerson = await peopleService.FindAsync(dummyPersonId.Value);
                // The person is reloaded by id and registered as modified, orphaned and
                // tracked-modified.
                entityChangeTracker.AddModifiedPerson(dummyPerson);
                entityChangeTracker.AddOrphanedPersonId(dummyPerson.Id);
                entityChangeTracker.AddModifiedTrackedPerson(dummyPerson);

                clearedPeople.Add(dummyPersonId.Value);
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
