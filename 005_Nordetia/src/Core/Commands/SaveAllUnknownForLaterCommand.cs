/*
 * Marks each unknown face that still loads from the database as saved for later. It clears the
 * face's suggestion flag and unlinks any person. All of this happens in one database scope, and
 * the changed faces and persons are then reported through the entity change tracker. Finally, the
 * faces' external ids are sent to the face recognition service for deletion. The command cannot be
 * undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands
{
    public class SaveAllUnknownForLaterCommand : UndoableCommand
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFaceService faceService;
        private readonly IPeopleService peopleService;

        public SaveAllUnknownForLaterCommand()
        {
            faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
        }

        /// <summary>
        /// Always reports false, so the Undo and Redo overrides below do nothing.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();

            var externalIds = new List<String>();

            // Every update in the loop shares this scope and reaches the database only through
            // SaveChangesAsync below.
            using (var scope = DbContextScopeFactory.Create())
            {
                var faceIds = await faceService.GetAllUnknownFaceIds();
                foreach (var id in faceIds)
                {
                    var face = await faceService.FindAsync(id);
                    // Ids whose face no longer loads are logged and skipped, yet they stay in
                    // faceIds and still reach AddSavedForLaterFaces.
                    if (face == null)
                    {
                        _logger.Warn("Skipping save-for-later for face {Id} that is missing from the db.", id);
                        continue;
                    }
                    face.SavedForLater = true;
                    face.SuggestionCandidate = false;

                    // The linked person is recorded as modified and as a possible orphan. The link
                    // is cleared even when the person lookup returns null.
                    if (face.PersonId != null)
                    {
                        var person = peopleService.Find(face.PersonId);
                        if (person != null)
                        {
                            changeTracker.AddModifiedPerson(person);
                            changeTracker.AddOrphanedPersonId(person.Id);
                        }
                        face.PersonId = null;
                    }

                    await faceService.UpdateAsync(face);
                    changeTracker.AddModifiedFace(face);
                    // Faces with an empty or null external id are not sent for deletion.
                    if (!String.IsNullOrEmpty(face.ExternalId))
                    {
                        externalIds.Add(face.ExternalId);
                    }
                }

                // With no ids, nothing is committed or published.
                if (faceIds.Any())
                {
                    _logger.Debug($"Marking {faceIds.Length} faces as saved_for_later...");
                    await scope.SaveChangesAsync();
                    changeTracker.AddSavedForLaterFaces(faceIds);
                    await changeTracker.PublishChangesToDataProvider();
                }
                else
                {
                    _logger.Debug("No faces left to mark as saved_for_later");
                }

                if (externalIds.Any())
                {
                    // Distinct drops repeated ids. This runs after the commit, still inside the
                    // scope.
                    await faceRecognitionService.DeleteFaces(externalIds.Distinct().ToArray());
                }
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
