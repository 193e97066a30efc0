/*
 * Marks every face that the face service reports as unknown as saved for later, inside one
 * database scope. Each face loses its suggestion flag and any person link, and the former person
 * is reported to the change tracker as modified and orphaned. The scope is saved, and the ids
 * recorded as saved-for-later faces, only when at least one unknown id came back; publishing
 * happens after the scope closes, and the external ids of updated faces are then deleted from the
 * face recognition service. CanUndo reports false, and Undo and Redo do nothing.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Linq;
using Nordetia.Core.Services.Entities;
using Zejji.Entity;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Api;
using System.Collections.Generic;

namespace Nordetia.Core.Commands
{
    public class SaveAllUnknownForLaterCommand : UndoableCommand
    {
        static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        IFaceService faceService;
        IPeopleService peopleService;

        public SaveAllUnknownForLaterCommand() : base()
        {
            faceService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceService>();
            peopleService = MvvmCross.Mvx.IoCProvider.Resolve<IPeopleService>();
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            IEntityChangeTracker entityChangeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var faceRecognitionService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            long[] unknownFaces = Array.Empty<long>();
            var externalFaceIds = new List<string>();

            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                unknownFaces = await faceService.GetAllUnknownFaceIds();

                foreach (var faceId in unknownFaces)
                {
                    Repository.Models.Face? face = await faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        logger.Warn("!! Warning !! FaceId: {0} was requested for saving for later but was not found in the local db", faceId);
                        continue;
                    }

                    face.SavedForLater = true;
                    face.SuggestionCandidate = false;
                    if (face.PersonId != null)
                    {
                        // A person id with no matching person is not reported, but the link is
                        // still cleared.
                        Repository.Models.Person? person = peopleService.Find(face.PersonId);
                        if (person != null)
                        {
                            entityChangeTracker.AddModifiedPerson(person);
                            entityChangeTracker.AddOrphanedPersonId(person.Id);
                        }
                        face.PersonId = null;
                    }

                    await faceService.UpdateAsync(face, false);

                    entityChangeTracker.AddModifiedFace(face);
                    if (!string.IsNullOrEmpty(face.ExternalId))
                    {
                        externalFaceIds.Add(face.ExternalId);
                    }
                }

                // Saving and tracking depend on how many ids were returned, not how many faces
                // were found, so ids that were not found still reach AddSavedForLaterFaces.
                if (unknownFaces.Any())
                {
                    logger.Debug($"Updated all {unknownFaces.Length} Unknown faces as Saved For Later...");
                    await dbContextScope.SaveChangesAsync();
                    entityChangeTracker.AddSavedForLaterFaces(unknownFaces);
                }
                else
                {
                    logger.Debug("There was no Unknown face to update as Saved For Later...");
                }
            }

            if (unknownFaces.Any())
            {
                await entityChangeTracker.PublishChangesToDataProvider();
            }

            if (externalFaceIds.Any())
            {
                // Distinct drops repeated external ids before the single delete call.
                await faceRecognitionService.DeleteFaces(externalFaceIds.Distinct().ToArray());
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
